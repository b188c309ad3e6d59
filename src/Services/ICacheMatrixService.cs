using Weltetor.Wildcat.Domain.Abstractions.Services;

namespace Wildcat.Cache.Services;

/// <summary>
/// A service that provides a cache matrix
/// </summary>
public interface ICacheMatrixService {
    /// <summary>
    /// Maps an attached entity type to the primary entity types whose cached types carry a master key.
    /// </summary>
    IReadOnlyDictionary<Type, HashSet<Type>> MasterCacheMatrix { get; }

    /// <summary>
    /// Maps a primary entity type to the types cached for it.
    /// </summary>
    IReadOnlyDictionary<Type, HashSet<Type>> CacheMatrix { get; }

    /// <summary>
    /// Maps an entity type to the key fetchers that name its cache keys.
    /// </summary>
    IReadOnlyDictionary<Type, ICacheKeyFetcher[]> KeyFetcherMatrix { get; }
}
