// Stand-in for the maker's abstractions package: the events that a data layer raises after saving.
using Weltetor.Wildcat.Domain.Abstractions.Models;

namespace Weltetor.Wildcat.Domain.Abstractions.Events.DatabaseEvents;

public enum EntityChangeType
{
    Added,
    Modified,
    Deleted
}

public interface IEntityChange
{
    EntityChangeType Type { get; }
    IEntity Entity { get; }
}

public class EventResult
{
}

public interface IAfterSaveChangesEvent
{
    /// <summary>
    /// Handlers run in ascending order; those that do not say run at 0.
    /// </summary>
    int Order => 0;

    Task<EventResult> HandleAsync(IReadOnlyCollection<IEntityChange> affectedEntities, CancellationToken cancellationToken);
}
