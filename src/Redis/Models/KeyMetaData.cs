/*
 * Wraps one Redis key so callers can delete it, read or set its expiry, and read its type. Each
 * call sends a single command for the key's FullName to the IDatabase given at construction, and
 * the object holds no other state.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Weltetor.Wildcat.Domain.Abstractions.Services.Cache.CacheDatabase;
using StackExchange.Redis;

namespace Wildcat.Cache.Redis.Models;

public class KeyMetaData : IKeyMetadata
{
    private readonly IDatabase _database;

    public KeyMetaData(IDatabase database, string name, string fullName)
    {
        _database = database;
        Name = name;
        FullName = fullName;
    }

    public string Name { get; }
    public string FullName { get; }

    public Task DeleteAsync(CancellationToken cancellationToken = default)
    {
        // Every command targets FullName, never Name, so FullName must be the complete key as
        // stored on the server.
        return _database.KeyDeleteAsync(FullName);
    }

    public Task<DateTime?> GetExpiryTimeAsync(CancellationToken cancellationToken = default)
    {
        // Gives the absolute expiry instant. It is null both when the key has no expiry and when
        // the key does not exist.
        return _database.KeyExpireTimeAsync(FullName);
    }

    public async Task<CacheKeyTypes> GetTypeAsync(CancellationToken cancellationToken = default)
    {
        var redisType = await _database.KeyTypeAsync(FullName);
        // Only four Redis types are mapped. Sets, sorted sets, streams and any other type all come
        // back as Unknown.
        if (redisType == RedisType.None)
        {
            return CacheKeyTypes.None;
        }

        if (redisType == RedisType.String)
        {
            return CacheKeyTypes.Text;
        }

        if (redisType == RedisType.Hash)
        {
            return CacheKeyTypes.Hash;
        }

        if (redisType == RedisType.List)
        {
            return CacheKeyTypes.List;
        }

        return CacheKeyTypes.Unknown;
    }

    public Task SetExpireTimeAsync(TimeSpan? timeSpan, CancellationToken cancellationToken = default)
    {
        // A null timeSpan removes any expiry, so the key is kept until it is deleted.
        return _database.KeyExpireAsync(FullName, timeSpan);
    }
}
