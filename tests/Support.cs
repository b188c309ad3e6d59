using Autofac;
using Castle.DynamicProxy;
using MediatR;
using Microsoft.Extensions.Options;
using Serilog;
using StackExchange.Redis;
using Weltetor.Wildcat.Domain.Abstractions;
using Weltetor.Wildcat.Domain.Abstractions.Events.DatabaseEvents;
using Weltetor.Wildcat.Domain.Abstractions.Models;
using Weltetor.Wildcat.Domain.Abstractions.Services;
using Wildcat.Cache.Interceptors;
using Wildcat.Cache.Redis;

namespace Wildcat.Cache.Tests;

public sealed class TestEnvironment(string environmentName) : IEnvironmentService
{
    public string EnvironmentName => environmentName;

    // A group of its own keeps each test's keys apart from every other test's.
    public string ServiceGroupName { get; } = "tests-" + Guid.NewGuid().ToString("N");
}

/// <summary>
/// The caller's data layer: entities it holds in this context.
/// </summary>
public sealed class ChangeTracker : IContextChangeTracker
{
    public List<object> Tracked { get; } = [];

    public void Track(object entity) => Tracked.Add(entity);
}

public sealed record EntityChange(EntityChangeType Type, IEntity Entity) : IEntityChange;

/// <summary>
/// Builds what a caller builds: a container with AddRedisCache and the caller's own services.
/// </summary>
public static class Caller
{
    private static readonly ProxyGenerator Generator = new();

    public static string RedisAddress => Environment.GetEnvironmentVariable("REDIS_ADDRESS") ?? "127.0.0.1:6379";

    /// <summary>
    /// Keys as the server holds them.
    /// </summary>
    public static IDatabase Redis { get; } = ConnectionMultiplexer.Connect(RedisAddress).GetDatabase();

    public static IContainer Build(string environmentName = "Test")
    {
        var builder = new ContainerBuilder();
        builder.RegisterInstance<ILogger>(new LoggerConfiguration().CreateLogger());
        builder.RegisterInstance<IEnvironmentService>(new TestEnvironment(environmentName));
        builder.RegisterInstance(Options.Create(new CacheRedisConnectionOptions { Address = RedisAddress }));
        builder.RegisterType<ChangeTracker>().As<IContextChangeTracker>().AsSelf().SingleInstance();
        builder.Register(c => new Mediator((IServiceProvider)c.Resolve<ILifetimeScope>())).As<IMediator>();
        builder.RegisterAssemblyTypes(typeof(Caller).Assembly).AsClosedTypesOf(typeof(IRequestHandler<,>))
            .SingleInstance();
        builder.AddRedisCache(enableMediatRRequestCaching: true);
        return builder.Build();
    }

    public static string RootKey(this IContainer container) =>
        ((RedisCacheDatabase)container.Resolve<Weltetor.Wildcat.Domain.Abstractions.Services.Cache.CacheDatabase.ICacheDatabase>()).RootKey;

    /// <summary>
    /// Proxies a repository with the selector and the interceptors that the container hands out.
    /// </summary>
    public static T Proxy<T>(this IContainer container, T repository) where T : class =>
        Generator.CreateInterfaceProxyWithTarget(repository,
            new ProxyGenerationOptions { Selector = new InterceptorSelector() },
            container.Resolve<EntityInterceptor>(), container.Resolve<CacheableDtoInterceptor>(),
            container.Resolve<ListInterceptor>(), container.Resolve<DictionaryInterceptor>());

#pragma warning disable CS0618 // CacheInterceptor is kept for existing callers.
    public static T ProxyWithCacheInterceptor<T>(this IContainer container, T repository) where T : class =>
        Generator.CreateInterfaceProxyWithTarget(repository, container.Resolve<CacheInterceptor>());
#pragma warning restore CS0618

    /// <summary>
    /// Runs every after-save handler the container hands out, as a data layer does after a save.
    /// </summary>
    public static async Task SaveAsync(this IContainer container, EntityChangeType type, params IEntity[] entities)
    {
        var changes = entities.Select(entity => (IEntityChange)new EntityChange(type, entity)).ToList();
        foreach (var handler in container.Resolve<IEnumerable<IAfterSaveChangesEvent>>().OrderBy(h => h.Order))
            await handler.HandleAsync(changes, CancellationToken.None);
    }
}
