/*
 * Tags a class with one master cache key string, fixed at construction.
 */
namespace Wildcat.Cache.Attributes;

[AttributeUsage(AttributeTargets.Class)]
public class MasterCacheKeyAttribute : Attribute {
    public MasterCacheKeyAttribute(string key) {
        Key = key;
    }

    public string Key { get; }
}
