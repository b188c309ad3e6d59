/*
 * Intercepts proxied methods that return lists. It answers each call from the change tracker, then
 * the cache, and otherwise from the real method. Intercept checks the element types named by the
 * method's cache attribute and reads their Redis properties. It then dispatches through dynamic to
 * the generic InterceptMethod. A cache key is built from the call's arguments. Results from the
 * real method are written back under that key, either as a hash set field named by DtoKey or as a
 * cleared-and-refilled list. The choice depends on IsHashset, with time to live and version taken
 * from the Redis attribute.
 */
using Weltetor.Wildcat.Domain.Abstractions;
using Weltetor.Wildcat.Domain.Abstractions.Databases;
using Weltetor.Wildcat.Domain.Abstractions.Dtos;
using Weltetor.Wildcat.Domain.Abstractions.Extensions;
using Weltetor.Wildcat.Domain.Abstractions.Models;
using Weltetor.Wildcat.Domain.Abstractions.Services.Cache;
using Weltetor.Wildcat.Domain.Abstractions.Services.Cache.CacheDatabase;
using Castle.DynamicProxy;
using Wildcat.Cache.Attributes;
using Wildcat.Cache.Exceptions;
using Serilog;

namespace Wildcat.Cache.Interceptors;

public class ListInterceptor : BaseInterceptor, IInterceptor
{
    private readonly ICacheKeyService _cacheKeyService;
    private readonly IContextChangeTracker _changeTracker;

    public ListInterceptor(ICacheDatabase cacheDatabase,
        ICacheKeyService cacheKeyService,
        IContextChangeTracker changeTracker,
        ILogger logger) : base(logger, cacheDatabase)
    {
        _cacheKeyService = cacheKeyService;
        _changeTracker = changeTracker;
    }
    
    public void Intercept(IInvocation invocation)
    {
        ExecuteWithErrorHandling(() =>
        {
            // The first argument that is a CancellationToken is passed to every async cache call;
            // with none present, CancellationToken.None is used.
            var cancellationToken = CancellationToken.None;
            if (invocation.Arguments.FirstOrDefault(a => a is CancellationToken) is CancellationToken token)
                cancellationToken = token;
            var cacheAttribute = GetCacheMethodAttribute(invocation);
            // GenericTypeArguments[0] takes the element type of the declared output and cached
            // list types, so both must be generic types. Passing true lets non-public
            // parameterless constructors be used. These instances only drive the type checks below
            // and the dynamic dispatch.
            var outputItem = Activator.CreateInstance(cacheAttribute.OutputType.GenericTypeArguments[0], true);
            var cachedItem = Activator.CreateInstance(cacheAttribute.CachedType.GenericTypeArguments[0], true);
            
            if (outputItem is IEntity && cachedItem is not ICacheableDto)
                throw new CacheException($"Cached type {cacheAttribute.CachedType.Name} must implement " +
                    $"{nameof(ICacheableDto)} for an output list of {nameof(IEntity)} for " +
                    $"{nameof(ListInterceptor)}");

            if (cachedItem is not ICacheableDto)
                throw new CacheException($"Cached type {cacheAttribute.CachedType.Name} must implement " +
                    $"{nameof(ICacheableDto)} for {nameof(ListInterceptor)}.");
                
            // The time to live and version used for every cache read and write come from this
            // Redis attribute on the cached element type.
            var databaseModelProperties = cacheAttribute.CachedType
                .GenericTypeArguments[0].GetDatabaseAttributeByType(DatabaseType.Redis);
            
            if (databaseModelProperties == null)
                throw new CacheException($"Cached type {cachedItem.GetType().Name} must have a " +
                    $"{nameof(DatabaseModelPropertiesAttribute)} with {nameof(DatabaseType.Redis)} for {nameof(ListInterceptor)}.");
            
            // The dynamic casts make the runtime bind TCached and TOutput to the actual element
            // types. The returned Task is what ExecuteWithErrorHandling receives for this
            // invocation.
            return InterceptMethod(invocation, (dynamic)cachedItem, (dynamic)outputItem, cacheAttribute, 
                databaseModelProperties, cancellationToken);
        }, invocation);
    }

    /// <summary>
    /// Lookup order is change tracker, then cache, then the real method. Only a null from the
    /// tracker or the cache falls through to the next source.
    /// </summary>
    private async Task<List<TOutput>?> InterceptMethod<TCached, TOutput>(IInvocation invocation, TCached cachedItem,
        TOutput outputItem, CacheableMethodAttribute cacheAttribute,
        DatabaseModelPropertiesAttribute databaseModelProperties,
        CancellationToken cancellationToken)
        where TCached : ICacheableDto
        where TOutput : class
    {
        // Capture the proceed information before any async operations
        var proceed = invocation.CaptureProceedInfo();

        // The change tracker is only consulted for a list of entities.
        if (outputItem is IEntity)
        {
            //First try to get from tracker
            if (await GetListFromChangeTracker<TOutput>(invocation) is {} trackedItems)
            {
                // The source that answered is passed to LogTimer so each call's timing is logged
                // with it.
                LogTimer(invocation, SourceType.ChangeTracker);
                return trackedItems;
            }
        }
        
        // The key combines the attribute's key template, the call's arguments and the cached DTO
        // type, so calls with different arguments are cached separately.
        var cacheKey = await _cacheKeyService.GenerateKeyAsync(cacheAttribute.Key, invocation.Arguments, 
            typeof(TCached), cancellationToken);
        
        if (await GetListFromCache<TCached>(cacheKey, cacheAttribute, databaseModelProperties, cancellationToken) 
            is {} cachedItems)
        {
            //Get from cache and convert to output type
            List<TOutput>? outputItems = null;

            if (outputItem is IEntity)
            {
                // Each cached DTO is handed to a TOutput constructor that takes it. The new
                // entities are tracked so a later identical call can be answered by the tracker.
                outputItems = cachedItems.Select(ci => (TOutput)Activator.CreateInstance(typeof(TOutput), ci))
                    .ToList();
                
                outputItems.ForEach(oi => _changeTracker.Track(oi));
            }
            else
            {
                // With non-entity output the cached list is returned as is; if TCached and TOutput
                // differ, this cast yields null.
                outputItems = cachedItems as List<TOutput>;
            }

            LogTimer(invocation, SourceType.Cache);
            
            return outputItems;
        }

        //Get from database and save to cache
        var items = await GetListFromDatabase<TOutput>(proceed, invocation);
        
        // The dynamic cast lets the runtime infer TDto from the items' IDtoable<TDto> interface
        // when converting entities to DTOs.
        if (outputItem is IEntity)
        {
            await AddEntitiesToCache((dynamic)items, cacheKey, cacheAttribute, databaseModelProperties, 
                cancellationToken);
        }
        else
        {
            // Non-entity results are stored directly, so their list type must match List<TCached>
            // for the cast to succeed.
            await AddToCache<TCached>(items as List<TCached>, cacheKey, cacheAttribute, databaseModelProperties, cancellationToken);
        }
        
        LogTimer(invocation, SourceType.Database);
        
        return items;
    }

    /// <summary>
    /// Returns null on a miss. For plain lists, a stored list of length zero also counts as a miss,
    /// so an empty result is fetched from the method again on each call.
    /// </summary>
    private async Task<List<TCached>?> GetListFromCache<TCached>(string cacheKey, CacheableMethodAttribute cacheAttribute,
        DatabaseModelPropertiesAttribute databaseModelProperties, CancellationToken cancellationToken)
        where TCached : ICacheableDto
    {
        List<TCached>? cachedItems = null;
        
        //Get from cache
        if (cacheAttribute.IsHashset)
        {
            var cacheHashSet = await CacheDatabase.HashSetAsync(cacheKey, 
                databaseModelProperties.GetTimeToLive(), cancellationToken);

            // The version from the Redis attribute is passed with the DtoKey field when reading
            // the hash set.
            cachedItems = (await cacheHashSet.GetDtoListAsync<TCached>(cacheAttribute.DtoKey, 
                databaseModelProperties.GetVersion(), cancellationToken))?.ToList();
        }
        else
        {
            var cacheList = await CacheDatabase.DtoListAsync<TCached>(cacheKey, databaseModelProperties.GetTimeToLive(), 
                cancellationToken);
            
            if (await cacheList.GetLengthAsync(cancellationToken) != 0)
            {
                cachedItems = (await cacheList.GetAllAsync(cancellationToken)).ToList();
            }
        }

        return cachedItems;
    }
    
    /// <summary>
    /// Calls the real method through the proceed info captured before any await, then awaits the
    /// Task it left in ReturnValue. This assumes the method returns
    /// Task&lt;List&lt;TOutput&gt;?&gt;.
    /// </summary>
    private async Task<List<TOutput>?> GetListFromDatabase<TOutput>(IInvocationProceedInfo proceed, IInvocation invocation)
    {
        proceed.Invoke();
        return await ((Task<List<TOutput>?>) invocation.ReturnValue);
    }

    private async Task AddEntitiesToCache<TDto>(IEnumerable<IDtoable<TDto>> dtoableItems, string cacheKey, 
        CacheableMethodAttribute cacheAttribute, DatabaseModelPropertiesAttribute databaseModelProperties, CancellationToken cancellationToken) 
        where TDto : Dto<TDto>, ICacheableDto
    {
        // Each entity creates its own DTO, and the DTOs are stored as ICacheableDto.
        var dtos = dtoableItems.Select(oi =>(ICacheableDto) oi.CreateDto()).ToList();
        await AddToCache(dtos, cacheKey, cacheAttribute, databaseModelProperties, cancellationToken);
    }

    private async Task AddToCache<TCached>(List<TCached> itemsToCache, string cacheKey,
        CacheableMethodAttribute cacheAttribute, DatabaseModelPropertiesAttribute databaseModelProperties, CancellationToken cancellationToken) 
        where TCached : ICacheableDto
    {
        //Add to cache

        if (cacheAttribute.IsHashset)
        {
            var cacheHashSet = await CacheDatabase.HashSetAsync(cacheKey, 
                databaseModelProperties.GetTimeToLive(), cancellationToken);
            
            await cacheHashSet.SetDtoListAsync(cacheAttribute.DtoKey, itemsToCache, 
                cancellationToken);
        }
        else
        {
            var cacheList = await CacheDatabase.DtoListAsync<TCached>(cacheKey, databaseModelProperties.GetTimeToLive(), 
                cancellationToken);

            // Clearing first makes the list hold only this result, rather than appending to
            // entries already under the key.
            await cacheList.ClearAsync(cancellationToken);
            await cacheList.AddAsync(itemsToCache, cancellationToken);
        }
    }
}
