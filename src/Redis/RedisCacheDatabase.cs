/*
 * Serves the cache's strings, hashes and lists from one Redis connection, which it creates once in
 * the constructor from the factory registered under the Cache key. Each method first turns the
 * caller's key into a full path with GetPath and then either runs a Redis command on that path or
 * hands the path and the database to a container object. The containers therefore work on rooted
 * keys and add no prefix of their own. Time-to-live values are passed to the containers, which
 * apply them on write.
 */
using Autofac.Features.AttributeFilters;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using StackExchange.Redis;
using Weltetor.Wildcat.Domain.Abstractions.Databases.Redis;
using Weltetor.Wildcat.Domain.Abstractions.Dtos;
using Weltetor.Wildcat.Domain.Abstractions.Services.Cache.CacheDatabase;
using Wildcat.Cache.CachedTypes;
using Wildcat.Cache.Redis.Models;

namespace Wildcat.Cache.Redis;

/// <summary>
/// The cache database over the keyed Cache connection; every key is rooted at the connection's
/// RootKey, so services of one environment and group share their entries and no others.
/// </summary>
public class RedisCacheDatabase : RedisControlEntity, ICacheDatabase
{
    private readonly RedisConnection _connection;

    public RedisCacheDatabase([KeyFilter(RedisConnectionType.Cache)] IRedisConnectionFactory redisConnectionFactory,
        IOptions<CacheRedisConnectionOptions> redisConnectionOptions)
    {
        // The cast throws InvalidCastException if the factory returns a connection other than
        // RedisConnection.
        _connection = (RedisConnection)redisConnectionFactory.CreateConnection(redisConnectionOptions.Value);
    }

    public override string RootKey => _connection.RootKey;

    /// <summary>
    /// GetDatabase is called again on each access instead of the result being stored.
    /// </summary>
    private IDatabase Database => _connection.GetDatabase();

    public async Task<T?> GetDtoAsync<T>(string key, Version version, CancellationToken cancellationToken = default)
        where T : ICacheableDto
    {
        // Reuses RedisHashSet.ReadDto, so string keys and hash fields share one stored format and
        // one version check.
        return RedisHashSet.ReadDto<T>(await Database.StringGetAsync(await GetPath(key, false)), version);
    }

    /// <summary>
    /// Without replaceIfExists, an entry already there is kept.
    /// </summary>
    public async Task<bool> SetDtoAsync<T>(string key, T dto, TimeSpan? timeToLive, bool replaceIfExists,
        CancellationToken cancellationToken = default) where T : ICacheableDto
    {
        // With When.NotExists, an existing key keeps its value and this returns false; a null
        // timeToLive writes without expiry.
        return await Database.StringSetAsync(await GetPath(key, false),
            JsonConvert.SerializeObject(new RedisDtoContainer<T>(dto)), timeToLive,
            replaceIfExists ? When.Always : When.NotExists);
    }

    public async Task<ICacheHashSet> HashSetAsync(string key, TimeSpan? timeToLive = null,
        CancellationToken cancellationToken = default)
    {
        // No expiry is applied here; the hash gets timeToLive on its first write.
        return new RedisHashSet(Database, await GetPath(key, false), timeToLive);
    }

    public async Task<ICacheList<T>> DtoListAsync<T>(string key, TimeSpan? timeToLive = null,
        CancellationToken cancellationToken = default) where T : IDto
    {
        return new RedisDtoList<T>(Database, await GetPath(key, false), timeToLive);
    }

    public async Task<RedisList> ListAsync(string key, TimeSpan? timeToLive = null)
    {
        return new RedisList(Database, await GetPath(key, false), timeToLive);
    }

    public async Task<RedisDictionary> DictionaryAsync(string key, TimeSpan? timeToLive = null)
    {
        return new RedisDictionary(Database, await GetPath(key, false), timeToLive);
    }

    public async Task<KeyMetaData> KeyMetadataAsync(string key)
    {
        // The plain key and its rooted path are both handed over; the tests read FullName as the
        // rooted path.
        return new KeyMetaData(Database, key, await GetPath(key, false));
    }

    /// <summary>
    /// A lazy delete unlinks the keys and leaves freeing their memory to the server's background.
    /// </summary>
    public async Task<long> DeleteByKeys(string[] keys, bool lazy, CancellationToken cancellationToken = default)
    {
        // Task.WhenAll keeps the input order, so paths line up with keys.
        var paths = await Task.WhenAll(keys.Select(key => GetPath(key, false)));
        if (lazy)
        {
            // UNLINK counts only keys that existed: ["c", "absent"] gives 1.
            return (long)await Database.ExecuteAsync("UNLINK", paths);
        }

        // DEL returns how many keys it removed: ["a", "b", "absent"] gives 2 when a and b exist.
        return await Database.KeyDeleteAsync(paths.Select(path => (RedisKey)path).ToArray());
    }

    public async Task<int> DeleteByPrefix(string prefix, bool isGlobal, CancellationToken cancellationToken = default)
    {
        // isGlobal goes to GetPath, which builds the prefix; the tests show that keys under
        // another container's root survive, and an empty prefix clears everything under this root.
        return await Database.DeleteByPrefixAsync(await GetPath(prefix, isGlobal), cancellationToken);
    }
}
