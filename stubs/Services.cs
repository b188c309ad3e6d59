// Stand-in for the maker's abstractions package: services that the library's caller provides or that
// the library implements.
using Weltetor.Wildcat.Domain.Abstractions.Models;

namespace Weltetor.Wildcat.Domain.Abstractions.Services;

public interface IEnvironmentService
{
    string EnvironmentName { get; }
    string ServiceGroupName { get; }
}

public interface ITypeService
{
    /// <summary>
    /// Every type of the assemblies loaded in the application.
    /// </summary>
    IReadOnlyList<Type> GetLoadedTypes();
}

/// <summary>
/// Names the cache keys that an entity's save makes stale.
/// </summary>
public interface ICacheKeyFetcher
{
    IEnumerable<Type> GetEntityTypes();
    IEnumerable<string> GetKeysForType(IEntity entity);
}
