using Weltetor.Wildcat.Domain.Abstractions.Databases;
using Weltetor.Wildcat.Domain.Abstractions.Dtos;
using Weltetor.Wildcat.Domain.Abstractions.Extensions;
using Weltetor.Wildcat.Domain.Abstractions.Services.Cache;
using Weltetor.Wildcat.Domain.Abstractions.Services.Cache.CacheDatabase;
using Castle.DynamicProxy;
using Serilog;
using Wildcat.Cache.Attributes;
using Wildcat.Cache.Exceptions;

namespace Wildcat.Cache.Interceptors;

/// <summary>
/// Caches methods whose first argument is a collection of ids and whose result is a dictionary
/// keyed by id. Each entry is cached under its own key.
/// </summary>
public class DictionaryInterceptor(
    ILogger logger,
    ICacheDatabase cacheDatabase,
    ICacheKeyService cacheKeyService
    ) : BaseInterceptor(logger, cacheDatabase), IInterceptor
{
    private readonly ICacheKeyService _cacheKeyService = cacheKeyService;

    public void Intercept(IInvocation invocation)
    {
        ExecuteWithErrorHandling(() =>
        {
            // The token is found by type, not position, and falls back to None when the method
            // takes none.
            var cancellationToken = invocation.Arguments.FirstOrDefault(a => a is CancellationToken) is CancellationToken t ? t : CancellationToken.None;

            var cacheAttribute = GetCacheMethodAttribute(invocation);

            // These checks run on every call before any cache access, so a misconfigured attribute
            // fails fast.
            if (!cacheAttribute.CachedType.GetInterfaces().Contains(typeof(ICacheableDto)))
            {
                throw new CacheException($"Cached type {cacheAttribute.CachedType.Name} " +
                    $"must implement {nameof(ICacheableDto)} for {nameof(DictionaryInterceptor)}.");
            }

            if (cacheAttribute.CachedType.GetDatabaseAttributeByType(DatabaseType.Redis) is null)
            {
                throw new CacheException($"Cached type {cacheAttribute.CachedType.Name} " +
                    $"must have a {nameof(DatabaseModelPropertiesAttribute)} with {nameof(DatabaseType.Redis)} for {nameof(DictionaryInterceptor)}.");
            }

            var listType = invocation.Arguments.FirstOrDefault()?.GetType();
            if (listType != null && listType.IsGenericType && listType.GetGenericTypeDefinition() == typeof(IEnumerable<>))
            {
                throw new CacheException($"First argument of method {invocation.Method.Name} must be a list for {nameof(DictionaryInterceptor)}.");
            }

            // These instances exist only so the dynamic call below binds InterceptMethod's TKey,
            // TValue and TCached at runtime; their values are never read. Each type but a string
            // key needs a parameterless constructor, private allowed, or activation throws.
            var keyType = cacheAttribute.OutputType.GenericTypeArguments[0];
            dynamic outputKeyItem = keyType == typeof(string) ? string.Empty : Activator.CreateInstance(keyType, true)!;
            dynamic outputValueItem = Activator.CreateInstance(cacheAttribute.OutputType.GenericTypeArguments[1], true)!;
            dynamic cachedItem = Activator.CreateInstance(cacheAttribute.CachedType, true)!;

            return InterceptMethod(invocation, outputKeyItem, outputValueItem, cachedItem, cacheAttribute, cancellationToken);
        }, invocation);
    }

    private async Task<Dictionary<TKey, TValue>?> InterceptMethod<TKey, TValue, TCached>(IInvocation invocation,
        TKey outputKeyItem, TValue outputValueItem, TCached cachedItem,
        CacheableMethodAttribute cacheAttribute,
        CancellationToken cancellationToken)
        where TValue : class
        where TCached : class, ICacheableDto
    {
        var outputType = cacheAttribute.OutputType;

        var databaseModelProperties = cacheAttribute.CachedType.GetDatabaseAttributeByType(DatabaseType.Redis)!;

        // Proceed info is captured before the first await, because Castle only lets the underlying
        // call run after an await through this captured handle.
        var proceed = invocation.CaptureProceedInfo();

        // We need to convert the first argument to be an array
        var listType = invocation.Arguments.FirstOrDefault()?.GetType();
        object[] firstArgumentList;

        if (listType != null && typeof(System.Collections.IEnumerable).IsAssignableFrom(listType))
        {
            firstArgumentList = ((System.Collections.IEnumerable)invocation.Arguments[0])
                .Cast<object>()
                .ToArray();
        }
        else
        {
            throw new CacheException("First argument must be an enumerable collection.");
        }

        // We first generate the cache keys
        Dictionary<TKey, string> cacheKeys = await _cacheKeyService
            .GenerateKeysAsync<TKey>(cacheAttribute.Key, invocation.Arguments, typeof(TCached), cancellationToken);

        // We then try to access it from cache. If every id has a cached item, that means we have a full hit
        Dictionary<TKey, TCached> cachedItems = await GetFromCache<TKey, TCached>(cacheKeys, cacheAttribute, databaseModelProperties, cancellationToken);

        Dictionary<TKey, TValue> outputItems;

        // If all keys are cached, we don't need to query the database
        if (cachedItems.Count == firstArgumentList.Length)
        {
            // If both types are equal, we can cast them
            if (typeof(TCached) == typeof(TValue))
            {
                outputItems = cachedItems.ToDictionary(c => c.Key, c => c.Value as TValue)!;
            }
            // When types are different, we try activating the type on the constructor 
            else
            {
                // TValue must have a public constructor that takes the cached type, or activation
                // fails for every entry.
                outputItems = cachedItems.ToDictionary(c => c.Key, c => (TValue)Activator.CreateInstance(typeof(TValue),
                    c.Value)!);
            }

            // Timing is logged with the source only after the result is fully built.
            LogTimer(invocation, SourceType.Cache);

            return outputItems;
        }

        // If we can't find all the keys, we execute the method to query it from the database and then cache it
        outputItems = await GetFromDatabase<Dictionary<TKey, TValue>>(proceed, invocation);

        // A null result is passed through and nothing is cached.
        if (outputItems == null)
        {
            return null;
        }

        // Every returned item is cached, generating its key when it wasn't generated before
        foreach (var outputItem in outputItems)
        {
            // Keys the service did not generate up front are built from the returned key followed
            // by every argument after the first.
            if (!cacheKeys.TryGetValue(outputItem.Key, out var cacheKey))
            {
                cacheKey = await _cacheKeyService
                    .GenerateKeyAsync(cacheAttribute.Key, [outputItem.Key, invocation.Arguments[1..]], typeof(TCached), cancellationToken);
            }

            // A value of another type than the cached one is cached as the DTO it creates, so TValue
            // must then implement IDtoable<TCached>.
            var itemToCache = typeof(TCached) == typeof(TValue)
                ? (ICacheableDto)outputItem.Value
                : ((IDtoable<TCached>)outputItem.Value).CreateDto();
            await AddToCache(itemToCache, cacheKey, cacheAttribute, databaseModelProperties, cancellationToken);
        }

        LogTimer(invocation, SourceType.Database);

        return outputItems;
    }

    private async Task<Dictionary<TKey, TCached>> GetFromCache<TKey, TCached>(Dictionary<TKey, string> cacheKeys,
        CacheableMethodAttribute cacheAttribute,
        DatabaseModelPropertiesAttribute databaseModelProperties,
        CancellationToken cancellationToken)
        where TCached : ICacheableDto
    {
        var cachedItems = new Dictionary<TKey, TCached>();
        foreach (var cacheKey in cacheKeys)
        {
            // Misses are skipped, so the result may hold fewer entries than cacheKeys.
            var cachedItem = await GetFromCache<TCached>(cacheKey.Value, cacheAttribute, databaseModelProperties, cancellationToken);
            if (cachedItem is not null)
            {
                cachedItems.Add(cacheKey.Key, cachedItem);
            }
        }
        return cachedItems;
    }
}
