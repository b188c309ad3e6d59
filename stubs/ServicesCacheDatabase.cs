// Stand-in for the maker's abstractions package: the cache database and its containers.
using Weltetor.Wildcat.Domain.Abstractions.Dtos;

namespace Weltetor.Wildcat.Domain.Abstractions.Services.Cache.CacheDatabase;

public enum CacheKeyTypes
{
    None,
    Text,
    Hash,
    List,
    Dictionary,
    Unknown
}

public interface ICacheDatabase
{
    /// <summary>
    /// Null where the key is absent or holds the DTO under another version.
    /// </summary>
    Task<T?> GetDtoAsync<T>(string key, Version version, CancellationToken cancellationToken = default)
        where T : ICacheableDto;

    Task<bool> SetDtoAsync<T>(string key, T dto, TimeSpan? timeToLive, bool replaceIfExists,
        CancellationToken cancellationToken = default) where T : ICacheableDto;

    Task<ICacheHashSet> HashSetAsync(string key, TimeSpan? timeToLive = null, CancellationToken cancellationToken = default);

    Task<ICacheList<T>> DtoListAsync<T>(string key, TimeSpan? timeToLive = null,
        CancellationToken cancellationToken = default) where T : IDto;

    /// <summary>
    /// Returns how many of the keys existed.
    /// </summary>
    Task<long> DeleteByKeys(string[] keys, bool lazy, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns how many keys starting with the prefix were deleted.
    /// </summary>
    Task<int> DeleteByPrefix(string prefix, bool isGlobal, CancellationToken cancellationToken = default);
}

public interface ICacheKeyService
{
    Task<string> GenerateKeyAsync(string key, Type type, CancellationToken cancellationToken);
    Task<string> GenerateKeyAsync(string keyTemplate, object[] arguments, Type type, CancellationToken cancellationToken);
    Task<string> PrefixMasterCacheKeyAsync(string cacheKey, Type type, CancellationToken cancellationToken);
    Task<Dictionary<TKey, string>> GenerateKeysAsync<TKey>(string keyTemplate, object[] arguments, Type type,
        CancellationToken cancellationToken);
}

/// <summary>
/// Fields of one cache hash; every write restarts the hash's time-to-live where it has one.
/// </summary>
public interface ICacheHashSet
{
    Task<T?> GetDtoAsync<T>(string field, Version version, CancellationToken cancellationToken = default)
        where T : ICacheableDto;

    Task SetDtoAsync<T>(string field, T dto, CancellationToken cancellationToken = default) where T : ICacheableDto;

    Task<IEnumerable<T>?> GetDtoListAsync<T>(string field, Version version, CancellationToken cancellationToken = default)
        where T : IVersionableDto;

    Task SetDtoListAsync<T>(string field, IEnumerable<T> dtoList, CancellationToken cancellationToken = default)
        where T : IVersionableDto;

    /// <summary>
    /// The GUID kept in the field, written first where there is none.
    /// </summary>
    Task<string> GenerateGuid(string field, CancellationToken cancellationToken = default);

    /// <summary>
    /// Writes a new GUID in the field, whatever it held.
    /// </summary>
    Task<string> RegenerateGuid(string field, CancellationToken cancellationToken = default);

    Task<bool> IsExistAsync(string field, CancellationToken cancellationToken = default);

    /// <summary>
    /// Null for a missing field.
    /// </summary>
    Task<string?> GetAsync(string field, CancellationToken cancellationToken = default);

    Task<bool> SetAsync(string field, object? value, bool replaceIfExists, CancellationToken cancellationToken = default);

    Task<long> IncrementAsync(string field, CancellationToken cancellationToken = default);

    Task<long> DecrementAsync(string field, CancellationToken cancellationToken = default);
}

public interface ICacheList<T> : IAsyncEnumerable<T>
{
    Task<long> AddAsync(IEnumerable<T> items, CancellationToken cancellationToken = default);
    Task ClearAsync(CancellationToken cancellationToken = default);
    Task<T> DeleteAsync(int index, CancellationToken cancellationToken = default);
    Task<T> DequeueAsync(CancellationToken cancellationToken = default);
    Task<long> EnqueueAsync(T item, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<T>> GetAllAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<T>> GetSpanAsync(long start, long end, CancellationToken cancellationToken = default);
    Task<T> GetAsync(int index, CancellationToken cancellationToken = default);
    Task<long> GetLengthAsync(CancellationToken cancellationToken = default);
    Task<T> PopAsync(CancellationToken cancellationToken = default);
    Task<long> PushAsync(T item, CancellationToken cancellationToken = default);
    Task<bool> SetAsync(T dto, int index, CancellationToken cancellationToken = default);
    Task TrimStartAsync(long length, CancellationToken cancellationToken = default);
    Task TrimEndAsync(long length, CancellationToken cancellationToken = default);
}

public interface ICacheObject
{
    bool Exists { get; }
    DateTime? ExpireTime { get; }
    long Length { get; }
    CacheKeyTypes KeyType { get; }
}

public interface IKeyMetadata
{
    string Name { get; }
    string FullName { get; }
    Task DeleteAsync(CancellationToken cancellationToken = default);
    Task<DateTime?> GetExpiryTimeAsync(CancellationToken cancellationToken = default);
    Task<CacheKeyTypes> GetTypeAsync(CancellationToken cancellationToken = default);
    Task SetExpireTimeAsync(TimeSpan? timeSpan, CancellationToken cancellationToken = default);
}
