/*
 * Method attribute holding cache settings: whether a hashset is used, the key, the cached and
 * output types, and the primary and attached entity types. It also derives DtoKey from the cached
 * type once, in the constructor.
 */
using System.Collections;

namespace Wildcat.Cache.Attributes;

[AttributeUsage(AttributeTargets.Method)]
public class CacheableMethodAttribute : Attribute
{
    public CacheableMethodAttribute(bool isHashset, string key, Type cachedType, Type outputType, Type primaryEntityType, params Type[] attachedEntityTypes)
    {
        IsHashset = isHashset;
        Key = key;
        CachedType = cachedType;
        OutputType = outputType;
        PrimaryEntityType = primaryEntityType;
        AttachedEntityTypes = attachedEntityTypes;

        // Example: List<OrderDto> has a generic definition implementing ICollection, so DtoKey
        // becomes "OrderDto". A plain OrderDto keeps its own name. A null cachedType throws here.
        if (CachedType.IsGenericType &&
            CachedType.GetGenericTypeDefinition().GetInterfaces().Contains(typeof(ICollection)))
        {
            DtoKey = CachedType.GenericTypeArguments[0].Name;
        }
        else
        {
            DtoKey = CachedType.Name;
        }
    }

    public bool IsHashset { get; }

    public string Key { get; }

    public string DtoKey { get; }

    public Type CachedType { get; }

    public Type OutputType { get; }

    public Type PrimaryEntityType { get; }

    public Type[] AttachedEntityTypes { get; }
}
