/*
 * Derives a separate options type from RedisConnectionOptions, adding no members.
 */
using Weltetor.Wildcat.Domain.Abstractions.ConfigurationOptions;

namespace Wildcat.Cache.Redis
{
    public class CacheRedisConnectionOptions : RedisConnectionOptions
    {
        public CacheRedisConnectionOptions()
        {
        }
    }
}
