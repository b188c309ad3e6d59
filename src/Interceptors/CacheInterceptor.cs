/*
 * Wraps proxied methods that carry a cacheable or hash-set cache attribute in a read-through cache
 * backed by ICacheDatabase. Intercept reads both attributes and picks one of four async helpers,
 * depending on the attribute kind and on whether the cached type is a List<>. It creates sample
 * instances by reflection and uses dynamic dispatch, so the helpers' generic arguments are
 * inferred at runtime, then returns the helper's task as the call's result. Each helper first asks
 * the change tracker for entity outputs, then looks in the cache under a generated key, and only
 * on a miss runs the real method and writes its result back as DTOs. Timing uses an AsyncLocal
 * stopwatch that Intercept starts and the helpers stop when they log where the result came from.
 */
using Weltetor.Wildcat.Domain.Abstractions;
using Weltetor.Wildcat.Domain.Abstractions.Databases;
using Weltetor.Wildcat.Domain.Abstractions.Dtos;
using Weltetor.Wildcat.Domain.Abstractions.Extensions;
using Weltetor.Wildcat.Domain.Abstractions.Models;
using Weltetor.Wildcat.Domain.Abstractions.Models.Empty;
using Weltetor.Wildcat.Domain.Abstractions.Services.Cache;
using Weltetor.Wildcat.Domain.Abstractions.Services.Cache.CacheDatabase;
using Castle.DynamicProxy;
using Serilog;
using System.Collections;
using System.Diagnostics;
using Wildcat.Cache.Attributes;
using Wildcat.Cache.Exceptions;

namespace Wildcat.Cache.Interceptors;

/// <summary>
/// Methods that carry neither cache attribute run unchanged, so only attributed methods go through
/// reflection, key generation and cache access.
/// </summary>
[Obsolete("Split in to separate interceptors by type")]
public class CacheInterceptor : IInterceptor
{
    private readonly ICacheDatabase _cacheDatabase;
    private readonly ICacheKeyService _cacheKeyService;
    private readonly IContextChangeTracker _changeTracker;
    private readonly ILogger _logger;
    /// <summary>
    /// AsyncLocal gives each async flow its own stopwatch, because one interceptor instance serves
    /// concurrent calls. The value set in Intercept flows into the helper's continuations, where
    /// LogTimer reads it.
    /// </summary>
    private readonly AsyncLocal<Stopwatch> _stopwatch = new();


    public CacheInterceptor(ICacheDatabase cacheDatabase, ICacheKeyService cacheKeyService,IContextChangeTracker changeTracker, ILogger logger)
    {
        _cacheDatabase = cacheDatabase;
        _cacheKeyService = cacheKeyService;
        _changeTracker = changeTracker;
        _logger = logger;
    }
    
    public void Intercept(IInvocation invocation)
    {
        // Either attribute, or both, may be present. Each one present assigns
        // invocation.ReturnValue, and the hash-set branch runs second.
        var cacheAttribute = GetCacheMethodAttribute(invocation);
        var hashSetCacheAttribute = GetHashSetCacheMethodAttribute(invocation);

        if (cacheAttribute == null && hashSetCacheAttribute == null)
        {
            invocation.Proceed();
            return;
        }
    
        try
        {
            _stopwatch.Value = new Stopwatch();
            _stopwatch.Value.Start();
            
            // Get the cancellation token if it exists
            var cancellationToken = CancellationToken.None;
            // Only the first CancellationToken argument is used. If there is none,
            // CancellationToken.None is passed on.
            if (invocation.Arguments
                    .FirstOrDefault(a => a is CancellationToken) is CancellationToken ct)
            {
                cancellationToken = ct;
            }

            if (cacheAttribute != null)
            {
                // For a List<> cached type the element types are instantiated instead. For
                // example, CachedType List<FooDto> with OutputType List<Foo> creates a FooDto and
                // a Foo and routes the call to the list helper, which returns Task<List<Foo>>.
                if (cacheAttribute.CachedType.IsGenericType &&
                    cacheAttribute.CachedType.GetGenericTypeDefinition() == typeof(List<>))
                {
                    // The second argument, true, allows non-public parameterless constructors. The
                    // instances fix the generic types and feed the IEntity check, and
                    // GetDtoVersion is read from the cached one.
                    var output = Activator.CreateInstance(cacheAttribute.OutputType.GenericTypeArguments[0], true);
                    var cached = Activator.CreateInstance(cacheAttribute.CachedType.GenericTypeArguments[0], true);
                    // If the output type fails IsDtoableOutputType, an EmptyEntity is passed for
                    // the IDtoable<TDto> parameter, and TDto is inferred from that object instead.
                    var dtoable = IsDtoableOutputType(cacheAttribute.OutputType)
                        ? output
                        : new EmptyEntity();
                    
                    // The dynamic casts defer generic inference to runtime, so TCached, TOutput
                    // and TDto follow the instances' runtime types. The resulting Task becomes the
                    // proxied method's return value, so the method's declared return type must
                    // accept it.
                    invocation.ReturnValue =
                        InterceptListWithCacheAsync(invocation, cacheAttribute, (dynamic)cached, (dynamic)output, (dynamic)dtoable,
                            cancellationToken);
                }
                else
                {
                    var output = Activator.CreateInstance(cacheAttribute.OutputType, true);
                    var cached = Activator.CreateInstance(cacheAttribute.CachedType, true);
                    var dtoable = IsDtoableOutputType(cacheAttribute.OutputType)
                        ? output
                        : new EmptyEntity();
                
                    invocation.ReturnValue =
                        InterceptWithCacheAsync(invocation, cacheAttribute, (dynamic)cached, (dynamic)output, (dynamic)dtoable, cancellationToken);
                }
            }

            if (hashSetCacheAttribute != null)
            {
                if (hashSetCacheAttribute.CachedType.IsGenericType &&
                    hashSetCacheAttribute.CachedType.GetGenericTypeDefinition() == typeof(List<>))
                {
                    var output = Activator.CreateInstance(hashSetCacheAttribute.OutputType.GenericTypeArguments[0],
                        true);
                    var cached = Activator.CreateInstance(hashSetCacheAttribute.CachedType.GenericTypeArguments[0],
                        true);
                    var dtoable = IsDtoableOutputType(hashSetCacheAttribute.OutputType)
                        ? output
                        : new EmptyEntity();

                    invocation.ReturnValue =
                        InterceptListWithHashSetCacheAsync(invocation, hashSetCacheAttribute, (dynamic)cached, (dynamic)output,
                            (dynamic)dtoable, cancellationToken);
                }
                else
                {
                    var output = Activator.CreateInstance(hashSetCacheAttribute.OutputType, true);
                    var cached = Activator.CreateInstance(hashSetCacheAttribute.CachedType, true);
                    var dtoable = IsDtoableOutputType(hashSetCacheAttribute.OutputType)
                        ? output
                        : new EmptyEntity();
                
                    invocation.ReturnValue =
                        InterceptWithHashSetCacheAsync(invocation, hashSetCacheAttribute, (dynamic)cached, (dynamic)output, (dynamic)dtoable, cancellationToken);
                }
            }
        }
        catch (Exception exception)
        {
            // Only synchronous failures in Intercept itself land here, such as reflection or
            // runtime binding errors. The async helpers report their exceptions through the
            // returned task instead. After logging, the call proceeds uncached.
            _logger
                .Debug("CacheInterceptor: {Namespace}.{Method} failed",
                    invocation.TargetType.FullName, invocation.Method.Name);
            _logger.Error(exception, "Cache interceptor threw an error.");
            invocation.Proceed();
        }
    }

    private async Task<TOutput> InterceptWithCacheAsync<TCached, TOutput, TDto>(IInvocation invocation, CacheableMethodAttribute cacheAttribute, TCached cachedItem, TOutput outputItem, IDtoable<TDto> dtoableItem, CancellationToken cancellationToken)
        where TCached : ICacheableDto
        where TOutput : class
        where TDto : Dto<TDto>, ICacheableDto
    {
        // The proceed info must be captured before the first await, because after Intercept has
        // returned the invocation can only be continued through this object.
        var proceed = invocation.CaptureProceedInfo();

        // If output type is an entity attempt to get from change tracker
        if (outputItem is IEntity)
        {
            // For entity outputs, GetFromChangeTracker re-runs the target with useLocal forced on.
            // A null result from that task falls through to the cache lookup.
            var changeTrackerResult = await GetFromChangeTracker(invocation, outputItem);
            if (changeTrackerResult != null)
            {
                LogTimer(invocation, SourceType.ChangeTracker);
                return changeTrackerResult;
            }
        }

        // The key is built from the attribute's key template, the call's arguments and the
        // attribute's CachedType, and the same key is used for reading and for writing below.
        var key = await _cacheKeyService.GenerateKeyAsync(cacheAttribute.Key, invocation.Arguments,
            cacheAttribute.CachedType, cancellationToken);
        var searchResult = await _cacheDatabase.GetDtoAsync<TCached>(key, cachedItem.GetDtoVersion(DatabaseType.Redis),
            cancellationToken);
        if (searchResult != null)
        {
            if (cacheAttribute.CachedType == cacheAttribute.OutputType) // avoid extra object creation
            {
                outputItem = searchResult as TOutput;
            }
            else
            {
                // When the types differ, OutputType needs a constructor that takes the cached DTO.
                // If it has none, the returned task faults. Each built object is registered with
                // the change tracker.
                outputItem = (TOutput)Activator.CreateInstance(cacheAttribute.OutputType, searchResult);
                _changeTracker.Track(outputItem);
            }

            // A cache hit is logged with the default source, SourceType.Cache.
            LogTimer(invocation);
            return outputItem;
        }

        // Execute the method and get the result
        proceed.Invoke();
        // ReturnValue now holds the target method's task. Awaiting it through dynamic unwraps the
        // result whatever its concrete Task type is.
        outputItem = await (dynamic)invocation.ReturnValue;

        // Null results are not written to the cache, so the next call with the same key runs the
        // method again.
        if (outputItem == null)
        {
            return default;
        }

        // CreateDto is preferred. An output that is neither dtoable nor an ICacheableDto throws
        // here after the method has already run, and the returned task faults.
        var outputItemDto = outputItem is IDtoable<TDto> dtoable
            ? (ICacheableDto)dtoable.CreateDto()
            : outputItem as ICacheableDto ??
              throw new ArgumentException(nameof(outputItem));

        // The time to live comes from the Redis database attribute on CachedType.
        var dbAttr = cacheAttribute.CachedType.GetDatabaseAttributeByType(DatabaseType.Redis);
        await _cacheDatabase.SetDtoAsync(key, outputItemDto,
            dbAttr.GetTimeToLive(), true, cancellationToken);

        LogTimer(invocation, SourceType.Database);
        return outputItem;
    }

    private async Task<List<TOutput>> InterceptListWithCacheAsync<TCached, TOutput, TDto>(IInvocation invocation,
        CacheableMethodAttribute cacheAttribute, TCached cachedItem, TOutput outputItem, IDtoable<TDto> dtoableItem, CancellationToken cancellationToken)
        where TCached : ICacheableDto
        where TOutput : class
        where TDto : Dto<TDto>, ICacheableDto
    {
        List<TOutput>? output = null;
        var proceed = invocation.CaptureProceedInfo();
        
        // If output type is an entity attempt to get from change tracker
        if (outputItem is IEntity)
        {
            // output is still null at this point. It only fixes the generic type as List<TOutput>
            // for the reflected call.
            output = await GetFromChangeTracker(invocation, output);
            if (output != null)
            {
                LogTimer(invocation, SourceType.ChangeTracker);
                return output;
            }
        }

        // The key uses typeof(TCached), the element type, whereas the single-item helper passes
        // the attribute's CachedType.
        var key = await _cacheKeyService.GenerateKeyAsync(cacheAttribute.Key, invocation.Arguments,
            typeof(TCached), cancellationToken);
        var dbAttr = typeof(TCached).GetDatabaseAttributeByType(DatabaseType.Redis);
        var searchResultList =
            await _cacheDatabase.DtoListAsync<TCached>(key, dbAttr.GetTimeToLive(), cancellationToken);

        // A zero-length list counts as a miss. An empty result is never served from the cache, and
        // the method runs on every such call.
        if (await searchResultList.GetLengthAsync(cancellationToken) > 0)
        {
            // Return from cache if we have a result
            var searchResult = (await searchResultList.GetAllAsync(cancellationToken)).ToList();
            if (cacheAttribute.CachedType == cacheAttribute.OutputType) // avoid extra object creation
            {
                // Equal attribute types mean TCached and TOutput are the same element type, so the
                // `as` cast keeps the list.
                output = searchResult as List<TOutput>;
            }
            else
            {
                // Each cached element is wrapped through TOutput's constructor that takes the DTO,
                // and each wrapper is tracked.
                output = searchResult.Select(ci => (TOutput)Activator.CreateInstance(typeof(TOutput), ci)).ToList();
                output.ForEach(oi => _changeTracker.Track(oi));
            }
            

            LogTimer(invocation, SourceType.Cache);
            return output;
        }
        
        // Return from method if we don't have a result - possibly a method that doesn't deliver a dtoable result
        proceed.Invoke();
        List<TOutput> returnValue = await (dynamic)invocation.ReturnValue;

        // For example, three results that all implement IDtoable<TDto> become three DTOs cast to
        // TCached. With zero results, or any item that is not dtoable, the list is reused through
        // as List<TCached>, which yields null unless its element type is TCached.
        var cachedOutput = returnValue.Count > 0 && returnValue.All(oi => oi is IDtoable<TDto>)
            ? returnValue.Select(oi => (TCached)(ICacheableDto)((IDtoable<TDto>)oi).CreateDto()).ToList()
            : returnValue as List<TCached>;

        // Set method results in cache
        await searchResultList.ClearAsync(cancellationToken);
        // ClearAsync runs first so that the stored list holds only this call's results rather than
        // adding to older entries.
        await searchResultList.AddAsync(cachedOutput, cancellationToken);

        LogTimer(invocation, SourceType.Database);
        return returnValue;
    }

    private async Task<TOutput> InterceptWithHashSetCacheAsync<TCached, TOutput, TDto>(IInvocation invocation, HashSetCacheMethodAttribute hashSetCacheAttribute, TCached cachedItem, TOutput outputItem, IDtoable<TDto> dtoableItem, CancellationToken cancellationToken)
        where TCached : ICacheableDto
        where TOutput : class
        where TDto : Dto<TDto>, ICacheableDto
    {
        var proceed = invocation.CaptureProceedInfo();

        // If output type is an entity attempt to get from change tracker
        if (outputItem is IEntity)
        {
            var changeTrackerResult = await GetFromChangeTracker(invocation, outputItem);
            if (changeTrackerResult != null)
            {
                LogTimer(invocation, SourceType.ChangeTracker);
                return changeTrackerResult;
            }
        }

        // The hash key comes from HashsetKey and the call's arguments. DtoKey names the field
        // inside that hash, and the hash handle is opened with the attribute's Ttl.
        var key = await _cacheKeyService.GenerateKeyAsync(hashSetCacheAttribute.HashsetKey, invocation.Arguments,
            hashSetCacheAttribute.CachedType, cancellationToken);
        var dtoKey = hashSetCacheAttribute.DtoKey;
        var hashSet = await _cacheDatabase.HashSetAsync(key, hashSetCacheAttribute.Ttl, cancellationToken);
        var searchResult = await hashSet.GetDtoAsync<TCached>(dtoKey,
            cachedItem.GetDtoVersion(DatabaseType.Redis), cancellationToken);

        // Return from cache if we have a result
        if (searchResult != null)
        {
            if (hashSetCacheAttribute.CachedType == hashSetCacheAttribute.OutputType) // avoid extra object creation
            {
                outputItem = searchResult as TOutput;
            }
            else
            {
                outputItem = (TOutput)Activator.CreateInstance(hashSetCacheAttribute.OutputType, searchResult);
                _changeTracker.Track(outputItem);
            }
            

            // Hits from the hash set are logged as SourceType.Cache, the same as the plain cache
            // path.
            LogTimer(invocation, SourceType.Cache);
            return outputItem;
        }

        // Reaching this line means no DTO was read. If the field still exists, for example because
        // a null was written for an earlier null result, the warning below is logged.
        var defaultValueResult = await hashSet.IsExistAsync(dtoKey, cancellationToken);

        // An error may have occurred for these methods as entities are forcefully stored.
        // They may need deletion while we work out what throws the error.
        if (defaultValueResult)
        {
            _logger.Warning("An error may have occurred when retrieving {Dtokey} from Cache", dtoKey);
        }

        proceed.Invoke();
        TOutput returnValue = await (dynamic)invocation.ReturnValue;

        // Set default value if required for null
        if (returnValue == null)
        {
            // The null result is written into the field. If a later lookup then yields no DTO,
            // that call logs the warning and runs the method again.
            await hashSet.SetAsync(dtoKey, null, true, cancellationToken);
            LogTimer(invocation, SourceType.Database);
            return default(TOutput);
        }

        var outputItemDto = returnValue is IDtoable<TDto> dtoable
            ? (ICacheableDto)dtoable.CreateDto()
            : returnValue as ICacheableDto ??
              throw new ArgumentException(nameof(outputItem));

        // No time to live is passed here. Expiry relies on the Ttl given when the hash handle was
        // opened.
        await hashSet.SetDtoAsync(dtoKey, outputItemDto, cancellationToken);

        LogTimer(invocation, SourceType.Database);
        return returnValue;
    }

    private async Task<List<TOutput>> InterceptListWithHashSetCacheAsync<TCached, TOutput, TDto>(IInvocation invocation, HashSetCacheMethodAttribute hashSetCacheAttribute, TCached cachedItem, TOutput outputItem, IDtoable<TDto> dtoableItem, CancellationToken cancellationToken)
        where TCached : ICacheableDto
        where TOutput : class
        where TDto : Dto<TDto>, ICacheableDto
    {
        List<TOutput>? output = null;
        var proceed = invocation.CaptureProceedInfo();
        // If output type is an entity attempt to get from change tracker
        if (outputItem is IEntity)
        {
            output = await GetFromChangeTracker(invocation, output);
            if (output != null)
            {
                LogTimer(invocation, SourceType.ChangeTracker);
                return output;
            }
        }

        // The key uses the runtime type of the cached sample, which is the list's element type.
        var key = await _cacheKeyService.GenerateKeyAsync(hashSetCacheAttribute.HashsetKey, invocation.Arguments,
            cachedItem.GetType(), cancellationToken);
        var dtoKey = hashSetCacheAttribute.DtoKey;
        var hashSet = await _cacheDatabase.HashSetAsync(key, hashSetCacheAttribute.Ttl, cancellationToken);
        var searchResult = (await hashSet.GetDtoListAsync<TCached>(dtoKey,
            cachedItem.GetDtoVersion(DatabaseType.Redis), cancellationToken))?.ToList();

        // Return from cache if we have a result
        if (searchResult != null && searchResult.Count > 0)
        {
            if (hashSetCacheAttribute.CachedType == hashSetCacheAttribute.OutputType) // avoid extra object creation
            {
                output = searchResult as List<TOutput>;
            }
            else
            {
                output = searchResult.Select(ci => (TOutput)Activator.CreateInstance(typeof(TOutput), ci)).ToList();
                output.ForEach(oi => _changeTracker.Track(oi));
            }
            

            LogTimer(invocation, SourceType.Cache);
            return output;
        }

        proceed.Invoke();
        List<TOutput> returnValue = await (dynamic)invocation.ReturnValue;

        // This uses the same conversion rule as the non-hash list helper: items are converted only
        // when all of them are dtoable and at least one exists.
        var cachedOutput = returnValue.Count > 0 && returnValue.All(oi => oi is IDtoable<TDto>)
            ? returnValue.Select(oi => (TCached)(ICacheableDto)((IDtoable<TDto>)oi).CreateDto()).ToList()
            : returnValue as List<TCached>;

        // The field is overwritten with this call's list. The hash handle's Ttl governs expiry.
        await hashSet.SetDtoListAsync(dtoKey, cachedOutput, cancellationToken);

        LogTimer(invocation, SourceType.Database);
        return returnValue;
    }

    private Task<TOutput> GetFromChangeTracker<TOutput>(IInvocation invocation, TOutput? outputItem)
    {
        // Check useLocal parameter has been set
        int useLocalIndex = Array.FindIndex(invocation.MethodInvocationTarget.GetParameters(),
            p => p.Name == "useLocal");
        // Any intercepted method with an entity output must declare a parameter named useLocal.
        // Without it, the helper's task faults with CacheException before the cache is consulted.
        if (useLocalIndex == -1)
        {
            throw new CacheException("useLocal parameter required for repository methods.");
        }

        // Check if the useLocal parameter is set to true, if not make it so and trigger re-query
        var arguments = (object[])invocation.Arguments.Clone();
        // The arguments are cloned so that forcing useLocal does not change invocation.Arguments,
        // which key generation and proceed use later. For example, useLocal false becomes true in
        // the copy, while a true or non-bool value stays unchanged.
        if (arguments[useLocalIndex] is bool useLocal && !useLocal)
        {
            arguments[useLocalIndex] = true;
        }

        // invocation.Method is called by reflection on InvocationTarget with the modified copy,
        // and the result is cast to Task<TOutput>. The cast throws if the method returns a
        // different task type.
        return (Task<TOutput>)invocation.Method
            .Invoke(invocation.InvocationTarget, arguments);
    }

    private CacheableMethodAttribute? GetCacheMethodAttribute(IInvocation invocation)
    {
        // MethodInvocationTarget is preferred so that attributes on the implementing method are
        // found. When it is null, the proxied Method is used. The inherit flag also picks up
        // attributes from overridden base methods.
        var methodInfo = invocation.MethodInvocationTarget;
        if (methodInfo == null)
        {
            methodInfo = invocation.Method;
        }
        return Attribute.GetCustomAttribute(methodInfo, typeof(CacheableMethodAttribute), true) as CacheableMethodAttribute;
    }
    
    private HashSetCacheMethodAttribute? GetHashSetCacheMethodAttribute(IInvocation invocation)
    {
        // This follows the same lookup order as GetCacheMethodAttribute, but for
        // HashSetCacheMethodAttribute.
        var methodInfo = invocation.MethodInvocationTarget;
        if (methodInfo == null)
        {
            methodInfo = invocation.Method;
        }
        return Attribute.GetCustomAttribute(methodInfo, typeof(HashSetCacheMethodAttribute), true) as HashSetCacheMethodAttribute;
    }
    
    /// <summary>
    /// The stopwatch is started in Intercept and flows with that call. The logged time covers
    /// everything from interception to the point of logging.
    /// </summary>
    private void LogTimer(IInvocation invocation, SourceType sourceType = SourceType.Cache)
    {
        // The null-forgiving operator relies on Intercept having set the stopwatch in this flow.
        // Stopping it fixes the reported figure at the first LogTimer call of the interception.
        _stopwatch.Value!.Stop();
        // The source enum's display name is what appears in the log line, alongside the target
        // type's full name and the method name.
        var displayName = sourceType.GetDisplayName();
        _logger.Debug("CacheInterceptor: {Namespace}.{Method} {Source} took {TotalMilliseconds} ms.",
            invocation.TargetType.FullName, invocation.Method.Name,
            displayName, _stopwatch.Value.ElapsedMilliseconds);
    }

    private bool IsDtoableOutputType(Type type)
    {
        // For collection types the first generic argument is examined instead. For example,
        // List<Foo> is checked as Foo.
        if (typeof(IEnumerable).IsAssignableFrom(type))
        {
            type = type.GetGenericArguments().First();
        }

        // Interfaces count if they are IDtoable<> or IEntity, and the result is true only for
        // exactly two. For example, Foo implementing IDtoable<FooDto> and IEntity gives 2, so
        // true, while Foo implementing only IDtoable<FooDto> gives 1, so false.
        return type.GetInterfaces().Count(i =>
        {
            return i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IDtoable<>) ||
                   i.UnderlyingSystemType == typeof(IEntity);
        }) == 2;
    }
}
