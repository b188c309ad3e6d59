// Stand-in for the maker's abstractions package: the change tracker that the caller's data layer implements.
namespace Weltetor.Wildcat.Domain.Abstractions;

public interface IContextChangeTracker
{
    /// <summary>
    /// Attaches an entity built outside the data layer, so repository methods called with
    /// useLocal = true find it.
    /// </summary>
    void Track(object entity);
}
