/*
 * Lets a request supply its own cache key string.
 */
namespace Wildcat.Cache.RequestCache
{
    public interface ICacheableKeyRequest
    {
        string CacheKey { get; }
    }
}
