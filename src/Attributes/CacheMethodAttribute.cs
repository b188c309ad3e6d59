/*
 * Tags one method with a cache key, a lifetime, and its cached and output types.
 */
namespace Wildcat.Cache.Attributes;

[AttributeUsage(AttributeTargets.Method)]
public class CacheMethodAttribute : Attribute {
    public CacheMethodAttribute(string key, int ttlMins, Type cachedType, Type outputType) {
        Key = key;
        CachedType = cachedType;
        OutputType = outputType;

        // Minutes must be whole; because Ttl has a setter, a Ttl named argument on the attribute
        // is applied after this constructor and replaces it.
        Ttl = TimeSpan.FromMinutes(ttlMins);
    }

    public string Key { get; }
    public Type CachedType { get; }
    public Type OutputType { get; }
    public Version Version { get; }
    public TimeSpan Ttl { get; set; }
}
