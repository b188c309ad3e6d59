/*
 * Tests that MediatR requests marked for caching reach their handler once per cache key while the
 * entry lives, that unmarked requests always reach it, and that saving an attached entity evicts
 * the cached result. One handler serves all three request types and counts its calls, so each
 * assertion on Calls counts cache misses. Each test builds its own container, whose environment
 * gets a fresh group name.
 */
using Autofac;
using MediatR;
using Weltetor.Wildcat.Domain.Abstractions.Events.DatabaseEvents;
using Wildcat.Cache.Attributes;
using Wildcat.Cache.RequestCache;
using Xunit;

namespace Wildcat.Cache.Tests;

public record OrderSummary(int Id, string Text);

[RequestCache(60)]
[AttachedCacheEntity(typeof(Order))]
public record GetOrderSummary(int Id) : IRequest<OrderSummary>;

public record GetLiveOrderSummary(int Id) : IRequest<OrderSummary>;

[RequestCache(60)]
public record GetOrderSummaryByKey(int Id, string CacheKey) : IRequest<OrderSummary>, ICacheableKeyRequest;

public class OrderSummaryHandler : IRequestHandler<GetOrderSummary, OrderSummary>,
    IRequestHandler<GetLiveOrderSummary, OrderSummary>, IRequestHandler<GetOrderSummaryByKey, OrderSummary>
{
    public int Calls { get; private set; }

    public Task<OrderSummary> Handle(GetOrderSummary request, CancellationToken cancellationToken) => Summary(request.Id);
    public Task<OrderSummary> Handle(GetLiveOrderSummary request, CancellationToken cancellationToken) => Summary(request.Id);
    public Task<OrderSummary> Handle(GetOrderSummaryByKey request, CancellationToken cancellationToken) => Summary(request.Id);

    private Task<OrderSummary> Summary(int id)
    {
        Calls++;
        return Task.FromResult(new OrderSummary(id, $"order {id}"));
    }
}

public class RequestCacheTests
{
    /// <summary>
    /// Handlers are registered SingleInstance, so the handler resolved through this one interface
    /// is the same instance the mediator uses for all three request types.
    /// </summary>
    private static (IMediator, OrderSummaryHandler) Mediator(IContainer container) =>
        (container.Resolve<IMediator>(),
            (OrderSummaryHandler)container.Resolve<IRequestHandler<GetOrderSummary, OrderSummary>>());

    [Fact]
    public async Task CachedRequest_ReachesItsHandlerOnce_UntilAnAttachedEntityIsSaved()
    {
        using var container = Caller.Build();
        var (mediator, handler) = Mediator(container);

        Assert.Equal(new OrderSummary(1, "order 1"), await mediator.Send(new GetOrderSummary(1)));
        Assert.Equal(new OrderSummary(1, "order 1"), await mediator.Send(new GetOrderSummary(1)));
        Assert.Equal(1, handler.Calls);

        await mediator.Send(new GetLiveOrderSummary(1));
        await mediator.Send(new GetLiveOrderSummary(1));
        // The uncached request misses on both sends: 1 + 2 = 3.
        Assert.Equal(3, handler.Calls);

        // Running the after-save handlers for an Order evicts results attached to Order, so the
        // next send misses: 3 + 1 = 4.
        await container.SaveAsync(EntityChangeType.Modified, new Order(1, "ann"));
        await mediator.Send(new GetOrderSummary(1));
        Assert.Equal(4, handler.Calls);
    }

    [Fact]
    public async Task CachedRequests_AreKeyedByContent_OrByTheirOwnKey_ForTheirTtl()
    {
        using var container = Caller.Build();
        var (mediator, handler) = Mediator(container);

        await mediator.Send(new GetOrderSummary(1));
        Assert.Equal(2, (await mediator.Send(new GetOrderSummary(2))).Id);
        Assert.Equal(2, handler.Calls);

        await mediator.Send(new GetOrderSummaryByKey(1, "first"));
        // Both requests carry the key "first", so the second gets the cached summary for Id 1 and
        // Calls stays at 3.
        Assert.Equal(1, (await mediator.Send(new GetOrderSummaryByKey(2, "first"))).Id);
        Assert.Equal(3, handler.Calls);

        // The key joins the root key, the request type's full name and the request's own key.
        var key = $"{container.RootKey()}RequestCache:Request:{typeof(GetOrderSummaryByKey).FullName}:first";
        // The TTL starts at the attribute's 60 seconds and allows for time spent in the test.
        Assert.InRange((await Caller.Redis.KeyTimeToLiveAsync(key))!.Value.TotalSeconds, 50, 60);
    }
}
