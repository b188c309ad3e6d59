// Stand-in for the maker's abstractions package: data transfer objects.
using Weltetor.Wildcat.Domain.Abstractions.Databases;
using Weltetor.Wildcat.Domain.Abstractions.Extensions;

namespace Weltetor.Wildcat.Domain.Abstractions.Dtos;

public interface IDto
{
}

public interface IVersionableDto : IDto
{
    Version GetDtoVersion();
}

public interface ICacheableDto : IVersionableDto
{
}

public interface IDtoable<TDto>
{
    TDto CreateDto();
}

/// <summary>
/// Value equality over the components that the DTO names.
/// </summary>
public abstract class Dto<T> : IDto where T : Dto<T>
{
    public abstract T CopyOf();

    protected abstract IEnumerable<object> GetEqualityComponents();

    public override bool Equals(object? obj)
    {
        return obj is T other && GetEqualityComponents().SequenceEqual(other.GetEqualityComponents());
    }

    public override int GetHashCode()
    {
        return GetEqualityComponents().Aggregate(0, HashCode.Combine);
    }
}

public static class VersionableDtoExtensions
{
    /// <summary>
    /// The version of the DTO's attribute for that database, else the DTO's own version.
    /// </summary>
    public static Version GetDtoVersion(this IVersionableDto dto, DatabaseType databaseType)
    {
        return dto.GetType().GetDatabaseAttributeByType(databaseType)?.GetVersion() ?? dto.GetDtoVersion();
    }
}
