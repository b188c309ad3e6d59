namespace Wildcat.Cache.Attributes;

/// <summary>
/// Marks a class for request-level caching with the given time-to-live
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public class RequestCacheAttribute : Attribute
{
    /// <summary>
    /// The default of 60 gives a one-minute time-to-live when no value is supplied.
    /// </summary>
    public RequestCacheAttribute(long ttlSeconds = 60)
    {
        Ttl = TimeSpan.FromSeconds(ttlSeconds);
    }
    
    public TimeSpan Ttl { get; }
}
