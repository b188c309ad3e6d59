/*
 * Opens one StackExchange.Redis multiplexer at construction and keeps it for the object's
 * lifetime. GetDatabase hands out databases from it, and Dispose closes it. ToString reports the
 * configuration options.
 */
using System;
using Weltetor.Wildcat.Domain.Abstractions.Databases.Redis;
using StackExchange.Redis;

namespace Wildcat.Cache.Redis
{
    public sealed class RedisConnection : RedisControlEntity, IRedisConnection, IDisposable
    {
        private readonly ConfigurationOptions _configurationOptions;
        private readonly ConnectionMultiplexer _connectionMultiplexer;
        private bool _disposedValue;

        public RedisConnection(ConfigurationOptions configurationOptions, string rootKey)
        {
            _configurationOptions = configurationOptions;
            _connectionMultiplexer = ConnectionMultiplexer.Connect(configurationOptions);
            RootKey = rootKey;
        }

        public override string RootKey { get; }

        public void Dispose()
        {
            if (!_disposedValue)
            {
                // Setting the flag first means repeated Dispose calls skip disposing the
                // multiplexer again.
                _disposedValue = true;
                _connectionMultiplexer.Dispose();
            }
            GC.SuppressFinalize(this);
        }

        public override string ToString()
        {
            return _configurationOptions.ToString();
        }

        /// <summary>
        /// The default of -1 makes the multiplexer pick the database set in the configuration
        /// options.
        /// </summary>
        internal IDatabase GetDatabase(int db = -1)
        {
            return _connectionMultiplexer.GetDatabase(db);
        }
    }
}
