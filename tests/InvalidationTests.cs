/*
 * Tests of cache invalidation after a save through container.SaveAsync, with the change type of
 * the save deciding the effect. A save can delete the keys an entity's key fetcher names or rotate
 * the master key of attached cached types. The last test checks how the cache matrix service links
 * entity types to cached types, master-key types and key fetchers.
 */
using Autofac;
using Weltetor.Wildcat.Domain.Abstractions.Databases;
using Weltetor.Wildcat.Domain.Abstractions.Dtos;
using Weltetor.Wildcat.Domain.Abstractions.Events.DatabaseEvents;
using Weltetor.Wildcat.Domain.Abstractions.Extensions;
using Weltetor.Wildcat.Domain.Abstractions.Models;
using Weltetor.Wildcat.Domain.Abstractions.Services.Cache.CacheDatabase;
using Wildcat.Cache.Attributes;
using Wildcat.Cache.Services;
using Xunit;

namespace Wildcat.Cache.Tests;

public class Product : IEntity;

public class Supplier : IEntity;

/// <summary>
/// The master key puts SupplierDto into the master key links, while OrderDto, which has none, stays
/// out of them.
/// </summary>
[DatabaseModelProperties(DatabaseType.Cache, MasterKey = "Suppliers")]
public class SupplierDto : ICacheableDto
{
    public Version GetDtoVersion() => GetType().GetHighestDatabaseVersion();
}

public interface IProductRepository
{
    Task<ProductDto?> GetProductAsync(int id);
    Task<SupplierDto?> GetSupplierAsync(int id);
    Task<OrderDto?> GetProductOrderAsync(int id);
}

// Products and suppliers are attached to each other: the master key walk meets a cycle.
public class ProductRepository(ChangeTracker changeTracker) : Repository(changeTracker), IProductRepository
{
    /// <summary>
    /// Product's method attaches Supplier and Supplier's method attaches Product, forming the
    /// cycle.
    /// </summary>
    [CacheableMethod(false, "product:{0}", typeof(ProductDto), typeof(ProductDto), typeof(Product), typeof(Supplier))]
    public Task<ProductDto?> GetProductAsync(int id) => Task.FromResult(Hit<ProductDto?>(new ProductDto { Id = id }));

    [CacheableMethod(false, "supplier:{0}", typeof(SupplierDto), typeof(SupplierDto), typeof(Supplier), typeof(Product))]
    public Task<SupplierDto?> GetSupplierAsync(int id) => Task.FromResult(Hit<SupplierDto?>(new SupplierDto()));

    // Another cached type of Product, with no master key: a save of a supplier passes over it.
    [CacheableMethod(false, "product-order:{0}", typeof(OrderDto), typeof(OrderDto), typeof(Product))]
    public Task<OrderDto?> GetProductOrderAsync(int id) => Task.FromResult(Hit<OrderDto?>(new OrderDto { Id = id }));
}

public class InvalidationTests
{
    [Fact]
    public async Task SavingAnEntity_DeletesTheKeysItsKeyFetcherNames_UnlessItWasAdded()
    {
        using var container = Caller.Build();
        var repository = new OrderRepository(new ChangeTracker());
        var orders = container.Proxy<IOrderRepository>(repository);
        await orders.GetOrderDtoAsync(1);
        await orders.GetOrderDtoAsync(2);

        // An Added save deletes nothing, so id 1 is still cached and the count stays at 2.
        await container.SaveAsync(EntityChangeType.Added, new Order(1, "ann"));
        await orders.GetOrderDtoAsync(1);
        Assert.Equal(2, repository.Calls["GetOrderDtoAsync"]);

        // Modifying order 1 deletes "order:1": id 1 is fetched again (count 3) while id 2 is still
        // read from the cache.
        await container.SaveAsync(EntityChangeType.Modified, new Order(1, "ann"));
        await orders.GetOrderDtoAsync(1);
        await orders.GetOrderDtoAsync(2);
        Assert.Equal(3, repository.Calls["GetOrderDtoAsync"]);

        // Deleting order 2 removes its key, so the next read reaches the repository (count 4).
        await container.SaveAsync(EntityChangeType.Deleted, new Order(2, "ann"));
        await orders.GetOrderDtoAsync(2);
        Assert.Equal(4, repository.Calls["GetOrderDtoAsync"]);
    }

    [Fact]
    public async Task SavingAnAttachedEntity_RotatesTheMasterKey_SoOldEntriesAreNotRead()
    {
        using var container = Caller.Build();
        var repository = new ProductRepository(new ChangeTracker());
        var products = container.Proxy<IProductRepository>(repository);
        await products.GetProductAsync(1);
        // Records the product's key before any save, to check later that the entry stored under it
        // outlives the rotation.
        var oldKey = await container.Resolve<ICacheKeyService>().GenerateKeyAsync("product:1", typeof(ProductDto), default);

        // Adding a supplier does not rotate, so the product is still read from the cache.
        await container.SaveAsync(EntityChangeType.Added, new Supplier());
        await products.GetProductAsync(1);
        Assert.Equal(1, repository.Calls["GetProductAsync"]);

        // Modifying a supplier rotates the key: the next read misses (count 2) and the one after
        // it hits under the new key.
        await container.SaveAsync(EntityChangeType.Modified, new Supplier());
        await products.GetProductAsync(1);
        await products.GetProductAsync(1);
        Assert.Equal(2, repository.Calls["GetProductAsync"]);
        // The old entry is not deleted; it is only no longer read.
        Assert.True(await Caller.Redis.KeyExistsAsync(container.RootKey() + oldKey));
    }

    [Fact]
    public void CacheMatrix_KeepsListsAsElementTypes_AndLinksOnlyTypesWithMasterKeys()
    {
        using var container = Caller.Build();
        var matrix = container.Resolve<ICacheMatrixService>();

        // Order's cached types hold OrderDto but not List<OrderDto>, so a list method's entries
        // come under the element type.
        Assert.Contains(typeof(OrderDto), matrix.CacheMatrix[typeof(Order)]);
        Assert.DoesNotContain(typeof(List<OrderDto>), matrix.CacheMatrix[typeof(Order)]);
        // Supplier links only to Product, though GetOrderDtosAsync attaches Supplier to Order,
        // because OrderDto has no master key.
        Assert.Equal([typeof(Product)], matrix.MasterCacheMatrix[typeof(Supplier)]);
        Assert.Equal([typeof(Supplier)], matrix.MasterCacheMatrix[typeof(Product)]);
        // OrderKeyFetcher is the only fetcher registered for Order.
        Assert.IsType<OrderKeyFetcher>(Assert.Single(matrix.KeyFetcherMatrix[typeof(Order)]));
    }
}
