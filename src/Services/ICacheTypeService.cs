/*
 * Both methods return pairs of a cached entity type and its key type.
 */
namespace Wildcat.Cache.Services;

public interface ICacheTypeService {
    (Type cachedEntityType, Type cacheKeyType)[] GetAttachedEntityTypes();
    (Type cachedEntityType, Type cacheKeyType)[] GetCacheKeyAttachedEntityTypes();
}
