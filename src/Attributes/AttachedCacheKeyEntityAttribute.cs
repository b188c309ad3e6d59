/*
 * Repeatable class attribute that copies the given attached entity types into a new list; a null
 * params array gives an empty list, never null.
 */
using System.Diagnostics.CodeAnalysis;

namespace Wildcat.Cache.Attributes;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class AttachedCacheKeyEntityAttribute : Attribute
{
    public AttachedCacheKeyEntityAttribute([NotNull] params Type[] attachedEntities)
    {
        AttachedEntities = attachedEntities != null
            ? attachedEntities.ToList()
            : [];
    }

    public List<Type> AttachedEntities { get; }
}
