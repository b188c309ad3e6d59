// Stand-in for the maker's abstractions package: the marker of persisted entities.
namespace Weltetor.Wildcat.Domain.Abstractions.Models;

public interface IEntity
{
}
