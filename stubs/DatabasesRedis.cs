// Stand-in for the maker's abstractions package: Redis connections.
using Weltetor.Wildcat.Domain.Abstractions.ConfigurationOptions;

namespace Weltetor.Wildcat.Domain.Abstractions.Databases.Redis;

public enum RedisConnectionType
{
    Cache
}

public interface IRedisConnection : IDisposable
{
}

public interface IRedisConnectionFactory
{
    IRedisConnection CreateConnection(RedisConnectionOptions redisConnectionOptions);
}
