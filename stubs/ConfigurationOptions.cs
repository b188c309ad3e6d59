// Stand-in for the maker's abstractions package: Redis connection settings.
namespace Weltetor.Wildcat.Domain.Abstractions.ConfigurationOptions;

public class RedisConnectionOptions
{
    /// <summary>
    /// host:port of the Redis server.
    /// </summary>
    public string? Address { get; set; }
    public bool UseSSL { get; set; }
    public string? Password { get; set; }
}
