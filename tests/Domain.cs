/*
 * Fixtures for the cache tests: entities, their DTOs, a key fetcher and repositories whose methods
 * carry CacheableMethod attributes, so that a proxy can place interceptors in front of them. Each
 * repository counts, per method, the calls that actually reach it, and the tests read those counts
 * to tell a repository answer from a cached one. Calls with useLocal go through LocalAsync instead
 * and answer only from the shared ChangeTracker, so answers served from tracked entities never add
 * to the counts.
 */
using System.Runtime.CompilerServices;
using Weltetor.Wildcat.Domain.Abstractions.Databases;
using Weltetor.Wildcat.Domain.Abstractions.Dtos;
using Weltetor.Wildcat.Domain.Abstractions.Extensions;
using Weltetor.Wildcat.Domain.Abstractions.Models;
using Weltetor.Wildcat.Domain.Abstractions.Services;
using Wildcat.Cache.Attributes;

namespace Wildcat.Cache.Tests;

// The caller's part: entities, their DTOs, repositories and key fetchers.

[DatabaseModelProperties(DatabaseType.Cache, Version = "2.0", CollectionName = "orders", TimeToLiveSeconds = 300)]
// Entries are stored under the Redis version, which readers compare, not the lower Cassandra one.
[DatabaseModelProperties(DatabaseType.Cassandra)]
public class OrderDto : Dto<OrderDto>, ICacheableDto
{
    public int Id { get; set; }
    public string Customer { get; set; } = "";

    /// <summary>
    /// Returns the highest version among the class's DatabaseModelProperties attributes, so adding
    /// an attribute with a higher Version changes the version every cached OrderDto is written and
    /// compared under.
    /// </summary>
    public Version GetDtoVersion() => GetType().GetHighestDatabaseVersion();
    /// <summary>
    /// Copies both properties; a new property must be added here and in GetEqualityComponents, or
    /// copies and equality will ignore it.
    /// </summary>
    public override OrderDto CopyOf() => new() { Id = Id, Customer = Customer };

    /// <summary>
    /// Equality is by Id and Customer, which lets a test compare a DTO read from the cache with a
    /// freshly built one using Assert.Equal.
    /// </summary>
    protected override IEnumerable<object> GetEqualityComponents()
    {
        yield return Id;
        yield return Customer;
    }
}

public class Order : IEntity, IDtoable<OrderDto>
{
    private Order() { }
    public Order(int id, string customer) => (Id, Customer) = (id, customer);
    /// <summary>
    /// Takes the same two fields that CreateDto writes, so an order comes back unchanged from a DTO
    /// round trip.
    /// </summary>
    public Order(OrderDto dto) : this(dto.Id, dto.Customer) { }

    /// <summary>
    /// Both properties are get-only, so an Order keeps the values it was built with.
    /// </summary>
    public int Id { get; }
    public string Customer { get; } = "";

    public OrderDto CreateDto() => new() { Id = Id, Customer = Customer };
}

/// <summary>
/// A DTO with no attribute for Redis, which the interceptors refuse to cache.
/// </summary>
[DatabaseModelProperties(DatabaseType.Cassandra)]
public class ArchivedOrderDto : ICacheableDto
{
    /// <summary>
    /// Returns a fixed 1.0 rather than reading the attributes.
    /// </summary>
    public Version GetDtoVersion() => new(1, 0);
}

public class OrderKeyFetcher : ICacheKeyFetcher
{
    public IEnumerable<Type> GetEntityTypes() => [typeof(Order)];
    /// <summary>
    /// Produces keys in the same "order:{id}" form as the key format of GetOrderAsync and
    /// GetOrderDtoAsync; saving Order 1 names "order:1". The cast is only valid for Order, the sole
    /// type GetEntityTypes declares.
    /// </summary>
    public IEnumerable<string> GetKeysForType(IEntity entity) => [$"order:{((Order)entity).Id}"];
}

/// <summary>
/// Counts the calls that reach it; with useLocal it answers only from the change tracker, after a
/// real await as a data layer's lookup does.
/// </summary>
public abstract class Repository(ChangeTracker changeTracker)
{
    /// <summary>
    /// Counts LocalAsync calls over the instance's lifetime across all methods, and is never reset.
    /// </summary>
    private int _lookups;

    public Dictionary<string, int> Calls { get; } = [];

    /// <summary>
    /// A proxy that re-enters itself instead of reaching the repository looks without end: stop it.
    /// </summary>
    protected async Task<T> LocalAsync<T>(Func<T> lookup)
    {
        // Pre-increment, so the 51st lookup throws.
        if (++_lookups > 50)
            throw new InvalidOperationException("The change tracker was asked again and again.");
        // Forces the lookup to complete after a real asynchronous continuation, not synchronously.
        await Task.Delay(10);
        return lookup();
    }

    protected T Hit<T>(T result, [CallerMemberName] string method = "")
    {
        // The key is the calling method's name through CallerMemberName, such as "GetOrderAsync";
        // GetValueOrDefault starts a new name at 0, so the first call stores 1.
        Calls[method] = Calls.GetValueOrDefault(method) + 1;
        return result;
    }

    /// <summary>
    /// Returns the first tracked Order with this id, or null.
    /// </summary>
    protected Order? Local(int id) => changeTracker.Tracked.OfType<Order>().FirstOrDefault(o => o.Id == id);

    /// <summary>
    /// Returns null rather than an empty list when the tracker holds no order for the customer, so
    /// a miss looks the same as for a single order.
    /// </summary>
    protected List<Order>? Local(string customer) =>
        changeTracker.Tracked.OfType<Order>().Where(o => o.Customer == customer).ToList() is { Count: > 0 } orders
            ? orders
            : null;

    /// <summary>
    /// Always two orders, with ids 1 and 2, both for the given customer; the tests expect exactly
    /// [1, 2].
    /// </summary>
    protected static List<Order> OrdersOf(string customer) => [new(1, customer), new(2, customer)];
}

public interface IOrderRepository
{
    Task<Order?> GetOrderAsync(int id, bool useLocal = false);
    Task<OrderDto?> GetOrderDtoAsync(int id);
    Task<OrderDto?> GetOrderDtoFieldAsync(int id);
    Task<List<OrderDto>?> GetOrderDtosAsync(string customer);
    Task<List<OrderDto>?> GetOrderDtoFieldsAsync(string customer);
    Task<List<Order>?> GetOrdersAsync(string customer, bool useLocal = false);
    Task<List<Order>?> GetOrderFieldsAsync(string customer, bool useLocal = false);
    Task<Dictionary<int, OrderDto>?> GetOrderDtosByIdAsync(List<int> ids);
    Task<Dictionary<string, Order>?> GetOrdersByCustomerAsync(List<string> customers);
    Task<Order?> GetOrderWithoutCacheableDtoAsync(int id, bool useLocal = false);
    Task<ArchivedOrderDto?> GetArchivedOrderAsync(int id);
}

/// <summary>
/// Ids below 100 yield an order for "ann", and higher ids yield null. The methods whose first
/// attribute argument is true are the "Field" methods that the test names describe as cached as
/// hash fields.
/// </summary>
public class OrderRepository(ChangeTracker changeTracker) : Repository(changeTracker), IOrderRepository
{
    // Ids from 100 on have no order.
    [CacheableMethod(false, "order:{0}", typeof(OrderDto), typeof(Order), typeof(Order))]
    public Task<Order?> GetOrderAsync(int id, bool useLocal = false) =>
        useLocal ? LocalAsync(() => Local(id)) : Task.FromResult(Hit(id < 100 ? new Order(id, "ann") : null));

    [CacheableMethod(false, "order:{0}", typeof(OrderDto), typeof(OrderDto), typeof(Order))]
    public Task<OrderDto?> GetOrderDtoAsync(int id) =>
        Task.FromResult(Hit(id < 100 ? new OrderDto { Id = id, Customer = "ann" } : null));

    /// <summary>
    /// Unlike GetOrderDtoAsync, this never returns null, whatever the id.
    /// </summary>
    [CacheableMethod(true, "order-fields:{0}", typeof(OrderDto), typeof(OrderDto), typeof(Order))]
    public Task<OrderDto?> GetOrderDtoFieldAsync(int id) =>
        Task.FromResult(Hit<OrderDto?>(new OrderDto { Id = id, Customer = "ann" }));

    // Supplier is attached here, but no cached type of Order has a master key to rotate.
    [CacheableMethod(false, "order-dtos-of:{0}", typeof(List<OrderDto>), typeof(List<OrderDto>), typeof(Order),
        typeof(Supplier))]
    public Task<List<OrderDto>?> GetOrderDtosAsync(string customer) =>
        Task.FromResult(Hit<List<OrderDto>?>(OrdersOf(customer).Select(o => o.CreateDto()).ToList()));

    [CacheableMethod(true, "order-dto-fields-of:{0}", typeof(List<OrderDto>), typeof(List<OrderDto>), typeof(Order))]
    public Task<List<OrderDto>?> GetOrderDtoFieldsAsync(string customer) =>
        Task.FromResult(Hit<List<OrderDto>?>(OrdersOf(customer).Select(o => o.CreateDto()).ToList()));

    /// <summary>
    /// Returns entities, while the cached type is the DTO list.
    /// </summary>
    [CacheableMethod(false, "orders-of:{0}", typeof(List<OrderDto>), typeof(List<Order>), typeof(Order))]
    public Task<List<Order>?> GetOrdersAsync(string customer, bool useLocal = false) =>
        useLocal ? LocalAsync(() => Local(customer)) : Task.FromResult(Hit<List<Order>?>(OrdersOf(customer)));

    [CacheableMethod(true, "order-fields-of:{0}", typeof(List<OrderDto>), typeof(List<Order>), typeof(Order))]
    public Task<List<Order>?> GetOrderFieldsAsync(string customer, bool useLocal = false) =>
        useLocal ? LocalAsync(() => Local(customer)) : Task.FromResult(Hit<List<Order>?>(OrdersOf(customer)));

    /// <summary>
    /// Uses the same "order:{0}" format as GetOrderDtoAsync, which the tests rely on to read one of
    /// these entries back as a single DTO. Customer stays "" on every DTO here, and a duplicate id
    /// makes ToDictionary throw.
    /// </summary>
    [CacheableMethod(false, "order:{0}", typeof(OrderDto), typeof(Dictionary<int, OrderDto>), typeof(Order))]
    public Task<Dictionary<int, OrderDto>?> GetOrderDtosByIdAsync(List<int> ids) =>
        Task.FromResult(Hit<Dictionary<int, OrderDto>?>(ids.ToDictionary(id => id, id => new OrderDto { Id = id })));

    /// <summary>
    /// Every customer maps to an Order with Id 1, whatever the name.
    /// </summary>
    [CacheableMethod(false, "first-order-of:{0}", typeof(OrderDto), typeof(Dictionary<string, Order>), typeof(Order))]
    public Task<Dictionary<string, Order>?> GetOrdersByCustomerAsync(List<string> customers) =>
        Task.FromResult(Hit<Dictionary<string, Order>?>(customers.ToDictionary(c => c, c => new Order(1, c))));

    // Misconfigured: the cached type is no cacheable DTO.
    [CacheableMethod(false, "raw-order:{0}", typeof(Order), typeof(Order), typeof(Order))]
    public Task<Order?> GetOrderWithoutCacheableDtoAsync(int id, bool useLocal = false) =>
        Task.FromResult(useLocal ? null : Hit<Order?>(new Order(id, "ann")));

    // Misconfigured: the cached type has no attribute for Redis.
    [CacheableMethod(false, "archived-order:{0}", typeof(ArchivedOrderDto), typeof(ArchivedOrderDto), typeof(Order))]
    public Task<ArchivedOrderDto?> GetArchivedOrderAsync(int id) => Task.FromResult(Hit<ArchivedOrderDto?>(new()));

    // No interceptor caches a plain string.
    [CacheableMethod(false, "name:{0}", typeof(string), typeof(string), typeof(Order))]
    public Task<string> GetNameAsync(int id) => Task.FromResult(Hit("ann"));
}

/// <summary>
/// Sets a MasterKey but no Version.
/// </summary>
[DatabaseModelProperties(DatabaseType.Cache, CollectionName = "products", MasterKey = "Products")]
public class ProductDto : Dto<ProductDto>, ICacheableDto
{
    public int Id { get; set; }

    public Version GetDtoVersion() => GetType().GetHighestDatabaseVersion();
    public override ProductDto CopyOf() => new() { Id = Id };

    protected override IEnumerable<object> GetEqualityComponents()
    {
        yield return Id;
    }
}
