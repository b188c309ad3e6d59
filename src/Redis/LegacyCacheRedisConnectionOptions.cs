/*
 * Derives another separate type from RedisConnectionOptions, adding no members of its own.
 */
using Weltetor.Wildcat.Domain.Abstractions.ConfigurationOptions;

namespace Wildcat.Cache.Redis
{
    public class LegacyCacheRedisConnectionOptions : RedisConnectionOptions
    {
        public LegacyCacheRedisConnectionOptions()
        {
        }
    }
}
