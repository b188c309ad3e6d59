/*
 * Serves proxied method calls from a cache of versionable DTOs, falling back to the real method on
 * a miss. Intercept picks up any cancellation token argument and checks that the attribute's
 * cached type implements IVersionableDto. It then starts the async routine under the base class's
 * error handling. That routine builds a key from the attribute key and call arguments and returns
 * a cached hit, converted to the output type if needed. On a miss it proceeds to the real method,
 * caches a non-null result and logs timing tagged with the source.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Weltetor.Wildcat.Domain.Abstractions.Dtos;
using Weltetor.Wildcat.Domain.Abstractions.Services.Cache;
using Weltetor.Wildcat.Domain.Abstractions.Services.Cache.CacheDatabase;
using Castle.DynamicProxy;
using Serilog;
using Wildcat.Cache.Attributes;
using Wildcat.Cache.Exceptions;

namespace Wildcat.Cache.Interceptors;

public class VersionableDtoInterceptor : BaseInterceptor, IInterceptor
{
    private readonly ICacheKeyService _cacheKeyService;

    public VersionableDtoInterceptor(ILogger logger, ICacheDatabase cacheDatabase, ICacheKeyService cacheKeyService) :
        base(logger, cacheDatabase)
    {
        _cacheKeyService = cacheKeyService;
    }

    public void Intercept(IInvocation invocation)
    {
        ExecuteWithErrorHandling(() =>
            {
                // The first CancellationToken argument wins; with none, CancellationToken.None is
                // passed down.
                object? cancellationTokenObject =
                    invocation.Arguments.FirstOrDefault(a => a is CancellationToken);
                CancellationToken cancellationToken = CancellationToken.None;
                if (cancellationTokenObject is CancellationToken token)
                    cancellationToken = token;

                CacheMethodAttribute cacheAttribute = GetCacheMethodAttribute(invocation);

                // GetInterfaces includes inherited interfaces, so a base class implementing
                // IVersionableDto also passes.
                if (!cacheAttribute.CachedType.GetInterfaces().Contains(typeof(IVersionableDto)))
                {
                    throw new CacheException(
                        $"Cached type {cacheAttribute.CachedType.Name} must implement " +
                        $"{nameof(IVersionableDto)} for {nameof(VersionableDtoInterceptor)}.");
                }

                // The instance is cast to dynamic so TOutput binds at runtime to the real output
                // type; nonpublic constructors are allowed.
                object outputItem = Activator.CreateInstance(cacheAttribute.OutputType, true)!;

                // Call async method.
                return InterceptMethod(invocation, (dynamic)outputItem, cacheAttribute, cancellationToken);
            }, invocation
        );
    }

    private async Task<TOutput?> InterceptMethod<TOutput>(IInvocation invocation, TOutput? outputItem,
        CacheMethodAttribute cacheAttribute,
        CancellationToken cancellationToken) where TOutput : class
    {
        var requestedType = cacheAttribute.OutputType;
        // Proceed info is captured before the first await, because the invocation is resumed after
        // the synchronous Intercept call has returned.
        IInvocationProceedInfo invocationInfo = invocation.CaptureProceedInfo();

        string cacheKey =
            await _cacheKeyService.GenerateKey(cacheAttribute.Key, invocation.Arguments, invocation.TargetType,
                cancellationToken);

        // Try reading from cache.
        dynamic cachedDto = Activator.CreateInstance(cacheAttribute.CachedType, true)!;
        dynamic cacheValue = await GetFromCache(cacheKey, cacheAttribute, cachedDto, cancellationToken);
        if (cacheValue != null)
        {
            // When the types differ, the output type must have a constructor taking the cached
            // value, since that hit is wrapped by construction rather than cast.
            if (requestedType == cacheAttribute.CachedType)
                outputItem = cacheValue as TOutput;
            else
                outputItem = (TOutput)Activator.CreateInstance(cacheAttribute.OutputType, cacheValue)!;

            LogTimer(invocation, SourceType.Cache);
            return outputItem;
        }

        // Try reading from database.
        outputItem = await GetFromDatabase<TOutput>(invocationInfo, invocation);
        // A null result is not cached, so the next call goes to the database again.
        if (outputItem == null) return null;

        // Save to cache; an output of another type than the cached one is cached as the DTO it
        // creates, so that reads find the cached type.
        var itemToCache = requestedType == cacheAttribute.CachedType
            ? (IVersionableDto)outputItem
            : (IVersionableDto)((dynamic)outputItem).CreateDto();
        await AddToCache(itemToCache, cacheKey, cacheAttribute, cancellationToken);

        LogTimer(invocation, SourceType.Database);
        return outputItem;
    }
}
