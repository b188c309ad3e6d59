/*
 * Builds one Redis client configuration in the constructor from the bound options, using the
 * password, TLS flag and a single endpoint address; every read of Configuration returns that same
 * instance.
 */
using Weltetor.Wildcat.Domain.Abstractions.ConfigurationOptions;
using Microsoft.Extensions.Options;
using StackExchange.Redis;

namespace Wildcat.Cache.Redis
{
    public class RedisConnectionInfo : IRedisConnectionInfo
    {
        public RedisConnectionInfo(IOptions<RedisConnectionOptions> redisConnectionOptions)
        {
            // With AbortOnConnectFail false, an unreachable server makes the client retry in the
            // background instead of failing the initial connect.
            Configuration = new ConfigurationOptions
            {
                Password = redisConnectionOptions.Value.Password,
                Ssl = redisConnectionOptions.Value.UseSSL,
                AbortOnConnectFail = false
            };
            // The library parses this string as host or host:port.
            Configuration.EndPoints.Add(redisConnectionOptions.Value.Address);
        }

        public ConfigurationOptions Configuration { get; }
    }
}
