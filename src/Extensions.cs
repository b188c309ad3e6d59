/*
 * Provides a key-sanitising helper, a reflection helper for the cacheable-method attribute, and
 * the Autofac registrations for the cache layer. RegisterCacheServices wires up the cache Redis
 * connection factory, the interceptors and the singleton type and matrix services. It also
 * registers the save-change event handlers and every ICacheKeyFetcher class it finds. The MediatR
 * response-cache behavior and the attached-entity invalidation handler are added only when
 * enableMediatRRequestCaching is true.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using Weltetor.Wildcat.Domain.Abstractions.Databases.Redis;
using Weltetor.Wildcat.Domain.Abstractions.Events.DatabaseEvents;
using Weltetor.Wildcat.Domain.Abstractions.Services;
using Weltetor.Wildcat.Domain.Abstractions.Services.Cache;
using Autofac;
using JetBrains.Annotations;
using MediatR;
using Wildcat.Cache.Attributes;
using Wildcat.Cache.EntityCache.Handlers.DatabaseEventHandlers;
using Wildcat.Cache.Interceptors;
using Wildcat.Cache.RequestCache.Handlers.BehaviorHandlers;
using Wildcat.Cache.RequestCache.Handlers.DatabaseEventHandlers;
using Wildcat.Cache.Redis;
using Wildcat.Cache.Services;

namespace Wildcat.Cache;

public static class Extensions
{
    public static string SanitizeCacheKey(this string value)
    {
        // Each run of one or more characters other than letters, digits, underscore or hyphen
        // becomes a single underscore, so "Order/Item  5" becomes "Order_Item_5".
        return Regex.Replace(value, @"[^0-9a-zA-Z_-]+", "_");
    }

    [UsedImplicitly]
    public static CacheableMethodAttribute? GetCacheableMethodAttribute(this MethodInfo methodInfo)
    {
        // Returns null when the method has no CacheableMethodAttribute; callers such as
        // CacheMatrixService use this as the filter for cacheable methods.
        return methodInfo
            .GetCustomAttribute<CacheableMethodAttribute>();
    }

    internal static ContainerBuilder RegisterCacheServices(this ContainerBuilder builder,
        bool enableMediatRRequestCaching)
    {
        // Cache RedisConnectionFactory
        builder.RegisterType<RedisConnectionFactory>()
            .Keyed<IRedisConnectionFactory>(RedisConnectionType.Cache).SingleInstance();

        // Cache Interceptors
        builder.RegisterAssemblyTypes(typeof(EntityInterceptor).GetTypeInfo().Assembly)
            .AssignableTo<Castle.DynamicProxy.IInterceptor>().InstancePerLifetimeScope();

        // Cache Services
        builder.RegisterType<CacheTypeService>()
            .As<ICacheTypeService>().SingleInstance();
        builder.RegisterType<TypeService>()
            .As<ITypeService>().SingleInstance();
        // AutoActivate makes the container build this singleton when the container is built, so
        // its reflection scan of all assemblies runs at startup instead of on first resolve.
        builder.RegisterType<CacheMatrixService>()
            .As<ICacheMatrixService>().SingleInstance().AutoActivate();

        // Entity cache event handlers
        builder.RegisterAssemblyTypes(typeof(AfterSaveMasterCacheEventHandler).GetTypeInfo().Assembly)
            .AssignableTo<IAfterSaveChangesEvent>()
            .Where(type => type != typeof(AttachedEntityRequestCacheInvalidateEventHandler))
            .As<IAfterSaveChangesEvent>().AsSelf();

        // KeyFetchers
        var keyFetcherClasses = AppDomain.CurrentDomain.GetAssemblies()
            .SelectMany(assembly => assembly.GetTypes())
            .Where(type => typeof(ICacheKeyFetcher).IsAssignableFrom(type)
                           && type is { IsClass: true, IsAbstract: false })
            .ToArray();

        // All fetchers reach CacheMatrixService as one IEnumerable<ICacheKeyFetcher>, which
        // indexes them by entity type.
        builder.RegisterTypes(keyFetcherClasses).As<ICacheKeyFetcher>().SingleInstance();

        if (enableMediatRRequestCaching)
        {
            // The open generic registration puts the behavior into the pipeline of every MediatR
            // request and response pair.
            builder.RegisterGeneric(typeof(HandlerResponseCacheBehavior<,>))
                .As(typeof(IPipelineBehavior<,>))
                .InstancePerLifetimeScope();

            builder.RegisterType<AttachedEntityRequestCacheInvalidateEventHandler>()
                .As<IAfterSaveChangesEvent>()
                .AsSelf().InstancePerLifetimeScope();
        }

        return builder;
    }
}
