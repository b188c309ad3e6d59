/*
 * An entity exposes its own cache key plus further attached keys.
 */
namespace Wildcat.Cache.Models;

public interface ICacheableEntity {
    string EntityCacheKey { get; }
    IEnumerable<string> GetAttachedCacheKeys();
}
