/*
 * A request exposes a single cache key through a read-only property.
 */
namespace Wildcat.Cache.Models;

public interface ICacheableKeyRequest {
    string CacheKey { get; }
}
