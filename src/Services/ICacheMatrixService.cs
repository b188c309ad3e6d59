namespace Wildcat.Cache.Services;

/// <summary>
/// A service that provides a cache matrix
/// </summary>
public interface ICacheMatrixService {
    /// <summary>
    /// Maps each key to the types cached under it.
    /// </summary>
    Dictionary<string, Type[]> CacheMatrix { get; }
}
