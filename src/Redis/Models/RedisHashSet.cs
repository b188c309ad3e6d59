/*
 * Reads and writes the fields of the single Redis hash named by _key, which RedisCacheDatabase
 * passes in already rooted. DTOs and DTO lists are wrapped in their container types, written as
 * Json.NET text and read back only when the stored container's version equals the one asked for.
 * Every write goes through WriteAsync, which applies the time-to-live after the write, while reads
 * leave the expiry alone. ReadDto is static and internal so RedisCacheDatabase reuses the same
 * format and version check for plain string keys.
 */
using Newtonsoft.Json;
using StackExchange.Redis;
using Weltetor.Wildcat.Domain.Abstractions.Dtos;
using Weltetor.Wildcat.Domain.Abstractions.Services.Cache.CacheDatabase;

namespace Wildcat.Cache.Redis.Models;

/// <summary>
/// Fields of one Redis hash. DTOs are kept in versioned containers; every write restarts the TTL of
/// the whole hash where one is set.
/// </summary>
public class RedisHashSet : RedisCollection, ICacheHashSet
{
    private readonly IDatabase _database;
    private readonly string _key;
    private readonly TimeSpan? _ttl;

    internal RedisHashSet(IDatabase database, string key, TimeSpan? ttl)
    {
        _database = database;
        _key = key;
        _ttl = ttl;
    }

    /// <summary>
    /// An absent or empty value, or one stored under another version, reads as default.
    /// </summary>
    internal static T? ReadDto<T>(RedisValue value, Version version) where T : ICacheableDto
    {
        // IsNullOrEmpty is tested first, so a missing field or an empty string never reaches the
        // deserializer, and JSON null also yields a null container.
        var container = value.IsNullOrEmpty ? null : JsonConvert.DeserializeObject<RedisDtoContainer<T>>(value!);
        // Version equality is exact, so 2.0 and 2.0.0 differ and an entry written under one reads
        // as default under the other.
        return container is not null && container.GetVersion() == version ? container.Data : default;
    }

    public async Task<T?> GetDtoAsync<T>(string field, Version version, CancellationToken cancellationToken = default)
        where T : ICacheableDto
    {
        return ReadDto<T>(await _database.HashGetAsync(_key, field), version);
    }

    public Task SetDtoAsync<T>(string field, T dto, CancellationToken cancellationToken = default) where T : ICacheableDto
    {
        return WriteAsync(_database.HashSetAsync(_key, field, JsonConvert.SerializeObject(new RedisDtoContainer<T>(dto))));
    }

    public async Task<IEnumerable<T>?> GetDtoListAsync<T>(string field, Version version,
        CancellationToken cancellationToken = default) where T : IVersionableDto
    {
        var value = await _database.HashGetAsync(_key, field);
        var container = value.IsNullOrEmpty ? null : JsonConvert.DeserializeObject<RedisDtoListContainer<T>>(value!);
        // A missing list or a version mismatch gives null, not an empty sequence, so callers can
        // tell "nothing cached" from a cached empty list.
        return container is not null && container.GetVersion() == version ? container.Data : null;
    }

    public Task SetDtoListAsync<T>(string field, IEnumerable<T> dtoList, CancellationToken cancellationToken = default)
        where T : IVersionableDto
    {
        return WriteAsync(_database.HashSetAsync(_key, field,
            JsonConvert.SerializeObject(new RedisDtoListContainer<T>(dtoList))));
    }

    public async Task<string> GenerateGuid(string field, CancellationToken cancellationToken = default)
    {
        // Only written where the field is missing, so concurrent callers end up with one GUID.
        await WriteAsync(_database.HashSetAsync(_key, field, Guid.NewGuid().ToString(), When.NotExists));
        // The value is read back in a second command, so the caller gets the stored GUID even when
        // this call's write was skipped; WriteAsync still restarts the time-to-live in that case.
        return (await _database.HashGetAsync(_key, field))!;
    }

    public async Task<string> RegenerateGuid(string field, CancellationToken cancellationToken = default)
    {
        var guid = Guid.NewGuid().ToString();
        await WriteAsync(_database.HashSetAsync(_key, field, guid));
        // The GUID written is returned directly, without reading the field back.
        return guid;
    }

    public Task<bool> IsExistAsync(string field, CancellationToken cancellationToken = default)
    {
        return _database.HashExistsAsync(_key, field);
    }

    public async Task<string?> GetAsync(string field, CancellationToken cancellationToken = default)
    {
        // RedisValue converts to string implicitly, and a missing field converts to null.
        return await _database.HashGetAsync(_key, field);
    }

    public Task<bool> SetAsync(string field, object? value, bool replaceIfExists,
        CancellationToken cancellationToken = default)
    {
        // With NotExists, an existing field keeps its value and the write reports false: 5
        // followed by 6 without replacing leaves "5".
        return WriteAsync(_database.HashSetAsync(_key, field, ToRedisString(value!),
            replaceIfExists ? When.Always : When.NotExists));
    }

    public Task<long> IncrementAsync(string field, CancellationToken cancellationToken = default)
    {
        // Redis HINCRBY starts a missing field at 0, so this returns 1 for a new field, and
        // DecrementAsync returns -1; a field holding non-integer text makes Redis return an error.
        return WriteAsync(_database.HashIncrementAsync(_key, field));
    }

    public Task<long> DecrementAsync(string field, CancellationToken cancellationToken = default)
    {
        return WriteAsync(_database.HashDecrementAsync(_key, field));
    }

    private async Task<TResult> WriteAsync<TResult>(Task<TResult> write)
    {
        var result = await write;
        // The expiry runs after the awaited write, because Redis EXPIRE does nothing on a key that
        // does not exist yet; the write's result is returned, not the expiry's.
        if (_ttl.HasValue)
            await _database.KeyExpireAsync(_key, _ttl);

        return result;
    }
}
