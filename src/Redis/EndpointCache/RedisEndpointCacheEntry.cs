/*
 * Wraps a value as a JSON tree for caching, reports one shared version (1.0) for every entry, and
 * converts the tree back to a requested type on read.
 */
using Weltetor.Wildcat.Domain.Abstractions.Dtos;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Wildcat.Cache.Redis.EndpointCache;

public partial class RedisEndpointCacheEntry : ICacheableDto
{
    static RedisEndpointCacheEntry()
    {
        RedisEndpointCacheVersion = new Version(1, 0);
    }

    /// <summary>
    /// Marks this constructor for Newtonsoft deserialization, so a stored tree is kept as given.
    /// </summary>
    [JsonConstructor]
    public RedisEndpointCacheEntry(JToken data)
    {
        Data = data;
    }
    
    public RedisEndpointCacheEntry(object data)
    {
        // Serializes the object into a JToken when the entry is built.
        Data = JToken.FromObject(data);
    }
    
    public static Version RedisEndpointCacheVersion { get; }

    /// <summary>
    /// The cached object as a JSON tree.
    /// </summary>
    public JToken Data { get; }

    public Version GetDtoVersion()
    {
        return RedisEndpointCacheVersion;
    }

    public T? GetData<T>()
    {
        // Converts the stored tree to T on each call.
        return Data.ToObject<T>();
    }
}
