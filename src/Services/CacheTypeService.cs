using System.Reflection;
using Weltetor.Wildcat.Domain.Abstractions.Services;
using Wildcat.Cache.Attributes;

namespace Wildcat.Cache.Services;

/// <summary>
/// Reads the attached entity attributes of the loaded types once. Each pair holds the attached entity
/// type first and the type that carries the attribute second.
/// </summary>
public class CacheTypeService : ICacheTypeService
{
    private readonly (Type, Type)[] _attachedEntityTypes;
    private readonly (Type, Type)[] _cacheKeyAttachedEntityTypes;

    public CacheTypeService(ITypeService typeService)
    {
        var types = typeService.GetLoadedTypes();
        _attachedEntityTypes = GetPairs<AttachedCacheEntityAttribute>(types, a => a.AttachedEntities);
        _cacheKeyAttachedEntityTypes = GetPairs<AttachedCacheKeyEntityAttribute>(types, a => a.AttachedEntities);
    }

    public (Type cachedEntityType, Type cacheKeyType)[] GetAttachedEntityTypes()
    {
        return _attachedEntityTypes;
    }

    public (Type cachedEntityType, Type cacheKeyType)[] GetCacheKeyAttachedEntityTypes()
    {
        return _cacheKeyAttachedEntityTypes;
    }

    private static (Type, Type)[] GetPairs<TAttribute>(IEnumerable<Type> types,
        Func<TAttribute, List<Type>> attachedEntities) where TAttribute : Attribute
    {
        return types
            .SelectMany(type => type.GetCustomAttributes<TAttribute>()
                .SelectMany(attachedEntities)
                .Select(entityType => (entityType, type)))
            .ToArray();
    }
}
