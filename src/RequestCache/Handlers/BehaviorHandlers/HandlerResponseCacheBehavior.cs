using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Weltetor.Wildcat.Domain.Abstractions.Services.Cache.CacheDatabase;
using MediatR;
using Newtonsoft.Json;
using Wildcat.Cache.Attributes;
using Wildcat.Cache.Redis.EndpointCache;
using static Wildcat.Cache.Constants;

namespace Wildcat.Cache.RequestCache.Handlers.BehaviorHandlers;

/// <summary>
/// Answers a request whose type has [RequestCache] from the cache, keeping the handler's response for
/// the attribute's time-to-live; other requests pass straight through.
/// </summary>
public class HandlerResponseCacheBehavior<TRequest, TResponse> : IPipelineBehavior<TRequest, TResponse>
    where TRequest : notnull
{
    private readonly ICacheDatabase _cacheDatabase;

    public HandlerResponseCacheBehavior(ICacheDatabase cacheDatabase)
    {
        _cacheDatabase = cacheDatabase;
    }

    public async Task<TResponse> Handle(TRequest request, RequestHandlerDelegate<TResponse> next,
        CancellationToken cancellationToken)
    {
        var requestCacheAttribute = typeof(TRequest).GetCustomAttribute<RequestCacheAttribute>();
        if (requestCacheAttribute is null)
        {
            return await next();
        }

        // Every entry of a request type starts with the same prefix, which the attached entity
        // handler deletes; a request without its own key is told apart by a hash of its content.
        var part = request is ICacheableKeyRequest cacheableKeyRequest
            ? cacheableKeyRequest.CacheKey
            : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(request))));
        var key = string.Format(RequestCacheTemplate, $"{typeof(TRequest).FullName}:{part}");

        var cacheEntry = await _cacheDatabase.GetDtoAsync<RedisEndpointCacheEntry>(key,
            RedisEndpointCacheEntry.RedisEndpointCacheVersion, cancellationToken);
        if (cacheEntry is not null)
        {
            return cacheEntry.GetData<TResponse>()!;
        }

        var response = await next();
        if (response is not null)
        {
            await _cacheDatabase.SetDtoAsync(key, new RedisEndpointCacheEntry(response), requestCacheAttribute.Ttl,
                true, cancellationToken);
        }

        return response;
    }
}
