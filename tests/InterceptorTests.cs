/*
 * Tests that send calls through a proxied repository built by Caller and judge each answer by the
 * repository's Calls counts and the ChangeTracker's contents. Each interceptor class gets its own
 * test: the entity, cacheable DTO, list and dictionary interceptors. Further tests cover
 * InterceptorSelector's choice for a method and its refusal of a marked method that no interceptor
 * fits. CacheInterceptorTests drives the older CacheInterceptor through LegacyOrderRepository,
 * whose methods mix CacheableMethod with the obsolete HashSetCacheMethod.
 */
using Autofac;
using Castle.DynamicProxy;
using Wildcat.Cache.Attributes;
using Wildcat.Cache.Interceptors;
using Xunit;

namespace Wildcat.Cache.Tests;

public class InterceptorTests
{
    [Fact]
    public async Task EntityInterceptor_AnswersFromChangeTrackerThenCacheThenRepository()
    {
        using var container = Caller.Build();
        var tracker = container.Resolve<ChangeTracker>();
        var repository = new OrderRepository(tracker);
        var orders = container.Proxy<IOrderRepository>(repository);

        // Order of answers: the first call reaches the repository (Calls becomes 1), the second is
        // read from the cache and the built entity is tracked, and the third is answered from the
        // tracker with that same instance.
        var fromRepository = await orders.GetOrderAsync(7);
        var fromCache = await orders.GetOrderAsync(7);
        var fromTracker = await orders.GetOrderAsync(7);

        Assert.Equal(1, repository.Calls["GetOrderAsync"]);
        Assert.Equal((7, "ann"), (fromRepository!.Id, fromRepository.Customer));
        Assert.Equal((7, "ann"), (fromCache!.Id, fromCache.Customer));
        Assert.Same(fromCache, Assert.Single(tracker.Tracked));
        Assert.Same(fromCache, fromTracker);
    }

    [Fact]
    public async Task CacheableDtoInterceptor_CachesPerArguments_AsKeyOrHashField()
    {
        using var container = Caller.Build();
        var repository = new OrderRepository(new ChangeTracker());
        var orders = container.Proxy<IOrderRepository>(repository);

        // Ids 1 and 2 each reach the repository once, so the count is 2; the repeated call for id
        // 1 and the second field call are cache hits.
        Assert.Equal(1, (await orders.GetOrderDtoAsync(1))!.Id);
        Assert.Equal(1, (await orders.GetOrderDtoAsync(1))!.Id);
        Assert.Equal(2, (await orders.GetOrderDtoAsync(2))!.Id);
        Assert.Equal(1, (await orders.GetOrderDtoFieldAsync(1))!.Id);
        Assert.Equal(new OrderDto { Id = 1, Customer = "ann" }, await orders.GetOrderDtoFieldAsync(1));

        Assert.Equal(2, repository.Calls["GetOrderDtoAsync"]);
        Assert.Equal(1, repository.Calls["GetOrderDtoFieldAsync"]);
    }

    [Fact]
    public async Task ListInterceptor_KeepsDtoAndEntityLists_AsRedisListOrHashField()
    {
        using var container = Caller.Build();
        var tracker = container.Resolve<ChangeTracker>();
        var repository = new OrderRepository(tracker);
        var orders = container.Proxy<IOrderRepository>(repository);

        for (var i = 0; i < 3; i++)
        {
            Assert.Equal([1, 2], (await orders.GetOrderDtosAsync("ann"))!.Select(o => o.Id));
            Assert.Equal([1, 2], (await orders.GetOrderDtoFieldsAsync("ann"))!.Select(o => o.Id));
            Assert.Equal(["bob", "bob"], (await orders.GetOrdersAsync("bob"))!.Select(o => o.Customer));
            Assert.Equal(["eve", "eve"], (await orders.GetOrderFieldsAsync("eve"))!.Select(o => o.Customer));
        }

        // Each of the four methods reached the repository once in three rounds.
        Assert.Equal(4, repository.Calls.Count);
        Assert.All(repository.Calls.Values, calls => Assert.Equal(1, calls));
        // Entities built from the cache are handed to the change tracker, which answers the third call.
        Assert.Equal(4, tracker.Tracked.Count);
    }

    [Fact]
    public async Task DictionaryInterceptor_CachesEachId_AndAsksAgainWhenOneIsMissing()
    {
        using var container = Caller.Build();
        var repository = new OrderRepository(new ChangeTracker());
        var orders = container.Proxy<IOrderRepository>(repository);

        // Caches ids 1 and 2; the reordered request [2, 1] is then served entirely from the cache.
        await orders.GetOrderDtosByIdAsync([1, 2]);
        Assert.Equal([1, 2], (await orders.GetOrderDtosByIdAsync([2, 1]))!.Keys.Order());
        Assert.Equal(1, repository.Calls["GetOrderDtosByIdAsync"]);

        // Id 3 is not cached, so the whole call goes to the repository again and the count becomes
        // 2.
        Assert.Equal([1, 2, 3], (await orders.GetOrderDtosByIdAsync([1, 2, 3]))!.Keys.Order());
        Assert.Equal(2, repository.Calls["GetOrderDtosByIdAsync"]);

        // The dictionary's entries are the single DTO's entries.
        Assert.Equal(3, (await orders.GetOrderDtoAsync(3))!.Id);
        // Id 3 was stored by the dictionary call, so GetOrderDtoAsync never reaches the
        // repository.
        Assert.False(repository.Calls.ContainsKey("GetOrderDtoAsync"));

        // Keyed by name, holding entities: each entity is cached as its DTO and built again from it.
        await orders.GetOrdersByCustomerAsync(["ann", "bob"]);
        // "bob" was cached by the first call, so the count stays at 1.
        Assert.Equal("bob", (await orders.GetOrdersByCustomerAsync(["bob"]))!["bob"].Customer);
        Assert.Equal(1, repository.Calls["GetOrdersByCustomerAsync"]);
    }

    [Fact]
    public async Task NullResults_AndMisconfiguredAttributes_AlwaysReachTheRepository()
    {
        using var container = Caller.Build();
        var repository = new OrderRepository(new ChangeTracker());
        var orders = container.Proxy<IOrderRepository>(repository);

        // Two rounds; since none of these four methods is ever cached, each one reaches the
        // repository twice.
        for (var i = 0; i < 2; i++)
        {
            Assert.Null(await orders.GetOrderAsync(404));
            Assert.Null(await orders.GetOrderDtoAsync(404));
            Assert.Equal(5, (await orders.GetOrderWithoutCacheableDtoAsync(5))!.Id);
            Assert.NotNull(await orders.GetArchivedOrderAsync(5));
        }

        Assert.Equal(4, repository.Calls.Count);
        Assert.All(repository.Calls.Values, calls => Assert.Equal(2, calls));
    }

    [Theory]
    [InlineData(nameof(OrderRepository.GetOrderAsync), typeof(EntityInterceptor))]
    [InlineData(nameof(OrderRepository.GetOrderDtoAsync), typeof(CacheableDtoInterceptor))]
    [InlineData(nameof(OrderRepository.GetOrdersAsync), typeof(ListInterceptor))]
    [InlineData(nameof(OrderRepository.GetOrderDtosByIdAsync), typeof(DictionaryInterceptor))]
    [InlineData(nameof(Repository.GetHashCode), null)]
    public void InterceptorSelector_ChoosesByOutputAndCachedType(string method, Type? expected)
    {
        using var container = Caller.Build();
        IInterceptor[] interceptors =
        [
            container.Resolve<DictionaryInterceptor>(), container.Resolve<ListInterceptor>(),
            container.Resolve<CacheableDtoInterceptor>(), container.Resolve<EntityInterceptor>()
        ];

        var chosen = new InterceptorSelector().SelectInterceptors(typeof(OrderRepository),
            typeof(OrderRepository).GetMethod(method)!, interceptors);

        // An empty expectation means no interceptor at all, not a default one.
        Assert.Equal(expected is null ? [] : [expected], chosen.Select(i => i.GetType()));
    }

    [Fact]
    public void InterceptorSelector_RefusesAMarkedMethodThatNoInterceptorFits()
    {
        // GetNameAsync is marked but outputs a plain string, which no interceptor caches; the
        // selector throws even when given an empty interceptor array.
        var method = typeof(OrderRepository).GetMethod(nameof(OrderRepository.GetNameAsync))!;

        Assert.Throws<InvalidOperationException>(() =>
            new InterceptorSelector().SelectInterceptors(typeof(OrderRepository), method, []));
    }
}

public interface ILegacyOrderRepository
{
    Task<Order?> GetOrderAsync(int id, bool useLocal = false);
    Task<List<Order>?> GetOrdersAsync(string customer, bool useLocal = false);
    Task<Order?> GetOrderFieldAsync(int id, bool useLocal = false);
    Task<List<Order>?> GetOrderFieldsAsync(string customer, bool useLocal = false);
    Task<string> GetNameAsync(int id);
}

#pragma warning disable CS0618 // HashSetCacheMethod is kept for existing callers.
public class LegacyOrderRepository(ChangeTracker changeTracker) : Repository(changeTracker), ILegacyOrderRepository
{
    [CacheableMethod(false, "legacy-order:{0}", typeof(OrderDto), typeof(Order), typeof(Order))]
    public Task<Order?> GetOrderAsync(int id, bool useLocal = false) =>
        useLocal ? LocalAsync(() => Local(id)) : Task.FromResult(Hit<Order?>(new Order(id, "ann")));

    [CacheableMethod(false, "legacy-orders-of:{0}", typeof(List<OrderDto>), typeof(List<Order>), typeof(Order))]
    public Task<List<Order>?> GetOrdersAsync(string customer, bool useLocal = false) =>
        useLocal ? LocalAsync(() => Local(customer)) : Task.FromResult(Hit<List<Order>?>(OrdersOf(customer)));

    /// <summary>
    /// A legacy attribute that the older interceptor must still handle next to CacheableMethod.
    /// </summary>
    [HashSetCacheMethod("legacy-order-fields:{0}", "order", 5, typeof(OrderDto), typeof(Order))]
    public Task<Order?> GetOrderFieldAsync(int id, bool useLocal = false) =>
        useLocal ? LocalAsync(() => Local(id)) : Task.FromResult(Hit<Order?>(new Order(id, "ann")));

    [HashSetCacheMethod("legacy-order-fields-of:{0}", "orders", 5, typeof(List<OrderDto>), typeof(List<Order>))]
    public Task<List<Order>?> GetOrderFieldsAsync(string customer, bool useLocal = false) =>
        useLocal ? LocalAsync(() => Local(customer)) : Task.FromResult(Hit<List<Order>?>(OrdersOf(customer)));

    /// <summary>
    /// Carries no attribute, so every call passes through to the repository.
    /// </summary>
    public Task<string> GetNameAsync(int id) => Task.FromResult(Hit("ann"));
}
#pragma warning restore CS0618

public class CacheInterceptorTests
{
    [Fact]
    public async Task CacheInterceptor_CachesMarkedMethods_AndPassesOthersThrough()
    {
        using var container = Caller.Build();
        var tracker = container.Resolve<ChangeTracker>();
        var repository = new LegacyOrderRepository(tracker);
        var orders = container.ProxyWithCacheInterceptor<ILegacyOrderRepository>(repository);

        for (var i = 0; i < 2; i++)
        {
            Assert.Equal(3, (await orders.GetOrderAsync(3))!.Id);
            Assert.Equal(["bob", "bob"], (await orders.GetOrdersAsync("bob"))!.Select(o => o.Customer));
            Assert.Equal(4, (await orders.GetOrderFieldAsync(4))!.Id);
            Assert.Equal(["eve", "eve"], (await orders.GetOrderFieldsAsync("eve"))!.Select(o => o.Customer));
            Assert.Equal("ann", await orders.GetNameAsync(1));
        }

        // GetNameAsync ran twice because it is never cached; removing it leaves the four cached
        // methods, each called once.
        Assert.Equal(2, repository.Calls["GetNameAsync"]);
        repository.Calls.Remove("GetNameAsync");
        Assert.Equal(4, repository.Calls.Count);
        Assert.All(repository.Calls.Values, calls => Assert.Equal(1, calls));
        // Six tracked entities: 1 from GetOrderAsync, 2 for "bob", 1 from GetOrderFieldAsync and 2
        // for "eve".
        Assert.Equal(6, tracker.Tracked.Count);
        // A list is kept under its element type's collection, where entity invalidation looks.
        Assert.True(await Caller.Redis.KeyExistsAsync(container.RootKey() + "orders:legacy-orders-of:bob"));
    }
}
