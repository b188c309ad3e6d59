using Wildcat.Cache.CachedTypes;

namespace Wildcat.Cache.Attributes;

/// <summary>
/// Marks a method as cacheable using Redis HashSet with explicit control over cache key and DTO assembly
/// </summary>
/// <param name="hashsetKey">Redis hashset key for storing cached data</param>
/// <param name="dtoKey">Key used when assembling final DTO from cached data</param>
/// <param name="ttlMins">Cache time-to-live in minutes</param>
/// <remarks>
/// Use this attribute when you need precise control over cache storage and retrieval logic.
/// Common scenarios include:
/// - Complex joined data requiring custom assembly logic
/// - Situations where the returned DTO does not directly implement ICacheableDto
/// - Cases where developers need fine-grained control over cache keys and DTO assembly
/// For most entity queries, consider using simpler caching patterns instead.
/// </remarks>
[AttributeUsage(AttributeTargets.Method)]
public class HashSetCacheMethodAttribute : Attribute
{
    /// <summary>
    /// Kept only for existing callers; new code should not depend on this attribute.
    /// </summary>
    [Obsolete("Will be removed with CacheInterceptor")]
    public HashSetCacheMethodAttribute(string hashsetKey, string dtoKey, int ttlMins, Type cachedType, Type outputType)
    {
        HashsetKey = hashsetKey;
        DtoKey = dtoKey;
        CachedType = cachedType;
        OutputType = outputType;
        // ttlMins is whole minutes, so 90 gives a TimeSpan of 1 hour 30 minutes; zero or negative
        // values pass through unchecked.
        Ttl = TimeSpan.FromMinutes(ttlMins);
    }

    public string HashsetKey { get; }
    public string DtoKey { get; }
    public Type CachedType { get; }
    public Type OutputType { get; }
    /// <summary>
    /// Unlike the other properties this one is settable, so the time-to-live can be changed after
    /// construction.
    /// </summary>
    public TimeSpan Ttl { get; set; }
}
