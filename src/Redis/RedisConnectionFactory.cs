/*
 * Builds the Redis connection from the given options and caches it, handing that one connection
 * back on every later call. The connection is disposed when the factory is disposed. An instance
 * name is built from the environment service and passed to the connection.
 */
using System;
using System.Runtime.CompilerServices;
using Weltetor.Wildcat.Domain.Abstractions.ConfigurationOptions;
using Weltetor.Wildcat.Domain.Abstractions.Databases.Redis;
using Weltetor.Wildcat.Domain.Abstractions.Services;
using StackExchange.Redis;

namespace Wildcat.Cache.Redis
{
    public sealed class RedisConnectionFactory : IRedisConnectionFactory, IDisposable
    {
        private readonly IEnvironmentService _environmentService;
        /// <summary>
        /// Stays null until the first successful CreateConnection call, then holds the connection
        /// returned by every later call.
        /// </summary>
        private IRedisConnection _redisConnection;

        public RedisConnectionFactory(IEnvironmentService environmentService)
        {
            _environmentService = environmentService;
        }

        // One call at a time, so that concurrent first calls share one connection.
        [MethodImpl(MethodImplOptions.Synchronized)]
        public IRedisConnection CreateConnection(RedisConnectionOptions redisConnectionOptions)
        {
            // Once a connection exists, the options passed to later calls are ignored, even if
            // they name another address.
            if (_redisConnection is not null)
            {
                return _redisConnection;
            }
            // AbortOnConnectFail = false makes StackExchange.Redis keep retrying in the background
            // instead of throwing when the first connect fails.
            var configurationOptions = new ConfigurationOptions
            {
                EndPoints = { redisConnectionOptions.Address },
                Password = redisConnectionOptions.Password,
                Ssl = redisConnectionOptions.UseSSL,
                AbortOnConnectFail = false
            };

            string instanceName;
            // The comparison ignores case. An empty name, Develop or Development uses the machine
            // name. For example, environment "Staging" with group "Orders" gives
            // "Staging:Orders:", while on a development machine "BOX1" it gives "BOX1:Orders:".
            if (string.IsNullOrEmpty(_environmentService.EnvironmentName) || string.Equals(_environmentService.EnvironmentName, "Develop", StringComparison.OrdinalIgnoreCase) || string.Equals(_environmentService.EnvironmentName, "Development", StringComparison.OrdinalIgnoreCase))
            {
                instanceName = Environment.MachineName + ":" + _environmentService.ServiceGroupName + ":";
            }
            else
            {
                instanceName = _environmentService.EnvironmentName + ":" + _environmentService.ServiceGroupName + ":";
            }


            _redisConnection = new RedisConnection(configurationOptions, instanceName);
            return _redisConnection;
        }

        public void Dispose()
        {
            // The null check allows Dispose to be called before any connection was created.
            _redisConnection?.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
