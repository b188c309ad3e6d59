/*
 * Exposes a prebuilt StackExchange.Redis client configuration for opening connections.
 */
using StackExchange.Redis;

namespace Wildcat.Cache.Redis
{
    public interface IRedisConnectionInfo
    {
        ConfigurationOptions Configuration { get; }
    }
}
