/*
 * Serves proxied methods whose cached result is a single entity: each call is answered from the
 * change tracker first, then from the cache, and only then by the real method. Intercept checks
 * the CacheableMethodAttribute types, including that the cached DTO type has a Redis database
 * attribute, and reads any CancellationToken argument. It then passes the async work to the base
 * class error handling. A cache hit is turned into an entity through a constructor that takes the
 * cached DTO and is registered with the change tracker. A database result that is not null is
 * written to the cache under the generated key.
 */
using Weltetor.Wildcat.Domain.Abstractions;
using Weltetor.Wildcat.Domain.Abstractions.Databases;
using Weltetor.Wildcat.Domain.Abstractions.Dtos;
using Weltetor.Wildcat.Domain.Abstractions.Extensions;
using Weltetor.Wildcat.Domain.Abstractions.Models;
using Weltetor.Wildcat.Domain.Abstractions.Services.Cache;
using Weltetor.Wildcat.Domain.Abstractions.Services.Cache.CacheDatabase;
using Castle.DynamicProxy;
using Serilog;
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Wildcat.Cache.Attributes;
using Wildcat.Cache.Exceptions;

namespace Wildcat.Cache.Interceptors;

public class EntityInterceptor : BaseInterceptor, IInterceptor
{
    private readonly IContextChangeTracker _changeTracker;
    private readonly ICacheKeyService _cacheKeyService;

    public EntityInterceptor(
        ICacheDatabase cacheDatabase, 
        IContextChangeTracker changeTracker, 
        ICacheKeyService cacheKeyService, 
        ILogger logger)
        : base(logger, cacheDatabase)
    {
        _changeTracker = changeTracker;
        _cacheKeyService = cacheKeyService;
    }

    /// <summary>
    /// All type checks throw CacheException inside the handled delegate, before any cache or
    /// database access takes place.
    /// </summary>
    public void Intercept(IInvocation invocation)
    {
        ExecuteWithErrorHandling(() =>
        {
            // Check for CancellationToken in method arguments
            var cancellationToken = invocation.Arguments
                .FirstOrDefault(a => a is CancellationToken) is CancellationToken token ? token : CancellationToken.None;

            var cacheAttribute = GetCacheMethodAttribute(invocation);

            if (!cacheAttribute.OutputType.GetInterfaces().Contains(typeof(IEntity)))
            {
                throw new CacheException($"Output type {cacheAttribute.OutputType.Name} must implement {nameof(IEntity)} for {nameof(EntityInterceptor)}.");
            }

            if (!cacheAttribute.CachedType.GetInterfaces().Contains(typeof(ICacheableDto)))
            {
                throw new CacheException($"Cached type {cacheAttribute.CachedType.Name} must implement {nameof(ICacheableDto)} for {nameof(EntityInterceptor)}.");
            }

            // This lookup is repeated in InterceptMethod; doing it here makes a missing attribute
            // fail before any async work starts.
            var databaseModelPropertiesAttribute = cacheAttribute.CachedType.GetDatabaseAttributeByType(DatabaseType.Redis);

            if (databaseModelPropertiesAttribute == null)
            {
                throw new CacheException($"Cached type {cacheAttribute.CachedType.Name} must have a {nameof(DatabaseModelPropertiesAttribute)} with {nameof(DatabaseType.Redis)} for {nameof(EntityInterceptor)}.");
            }

            // These instances are only placeholders: passing them as dynamic arguments makes the
            // runtime binder infer TOutput and TCached from their actual types. The true flag also
            // accepts non-public parameterless constructors.
            dynamic outputItem = Activator.CreateInstance(cacheAttribute.OutputType, true);
            dynamic cachedItem = Activator.CreateInstance(cacheAttribute.CachedType, true);

            return InterceptMethod(invocation, outputItem, cachedItem, cacheAttribute, cancellationToken);
        }, invocation);
    }

    /// <summary>
    /// Each source returns early, so a later source is reached only when every earlier one yields
    /// null; the database is hit only after both the change tracker and the cache miss.
    /// </summary>
    private async Task<TOutput> InterceptMethod<TOutput, TCached>(IInvocation invocation, TOutput outputItem, TCached cachedItem, CacheableMethodAttribute cacheAttribute, CancellationToken cancellationToken)
        where TOutput : class, IEntity
        where TCached : ICacheableDto
    {
        var type = cacheAttribute.OutputType;

        var databaseModelPropertiesAttribute = cacheAttribute.CachedType
            .GetDatabaseAttributeByType(DatabaseType.Redis);

        // The proceed info must be captured before the first await; after it, Proceed would
        // re-enter this interceptor instead of reaching the repository.
        var info = invocation.CaptureProceedInfo();

        // Ensure to retrieve from ChangeTracker if the output is IEntity 
        if (type.GetInterfaces().Contains(typeof(IEntity)))
        {
            // A tracked entity also skips key generation, so the cache service is not called at
            // all on this path.
            outputItem = await GetFromChangeTracker<TOutput>(invocation);

            if (outputItem != null)
            {
                LogTimer(invocation, SourceType.ChangeTracker);

                return outputItem;
            }
        }

        // 1) Prepare data for get possible data from the Cache, based on the CacheAttribute
        var key = await _cacheKeyService.GenerateKeyAsync(cacheAttribute.Key, invocation.Arguments, typeof(TCached), cancellationToken);

        // 2) Try to get the Entity from the Cache
        cachedItem = await GetFromCache<TCached>(key, cacheAttribute, databaseModelPropertiesAttribute, cancellationToken);

        if (cachedItem != null)
        {
            // OutputType must have a constructor taking the cached DTO type, or CreateInstance
            // throws.
            outputItem = (TOutput) Activator.CreateInstance(cacheAttribute.OutputType, [cachedItem]);

            // Tracking the rebuilt entity lets the next call for it return at the change tracker
            // step.
            _changeTracker.Track(outputItem);

            LogTimer(invocation, SourceType.Cache);

            return outputItem;
        }

        // 3) Get Entity by DB if no data at Cache
        outputItem = await GetFromDatabase<TOutput>(info, invocation);

        // Return null if outputItem is null!
        if (outputItem == null)
        {
            // A null result is not cached, so every repeat call for a missing entity reaches the
            // database again.
            return null;
        }

        // 4) Cache the value; the write is awaited, so a failing write surfaces through the error
        // handling instead of being lost.
        await AddToCache((dynamic)outputItem, key, cacheAttribute, databaseModelPropertiesAttribute, cancellationToken);

        // The log is written only after the cache write completes, so a failed write produces no
        // database log entry.
        LogTimer(invocation, SourceType.Database);

        return outputItem;
    }
}
