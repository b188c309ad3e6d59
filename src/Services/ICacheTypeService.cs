namespace Wildcat.Cache.Services;

/// <summary>
/// Each pair links a key type to an entity type.
/// </summary>
public interface ICacheTypeService {
    (Type cacheKeyType, Type cachedEntityType)[] GetAttachedEntityTypes();
    (Type cacheKeyType, Type cachedEntityType)[] GetCacheKeyAttachedEntityTypes();
}
