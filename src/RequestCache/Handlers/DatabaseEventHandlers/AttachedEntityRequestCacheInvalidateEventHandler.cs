/*
 * Deletes request-cache entries after a database save. The runtime type of each saved entity is
 * matched against the attached entity types reported by the cache type service. Each request type
 * paired with a match has its entries removed by key prefix. The deletions run concurrently, and
 * their counts are summed and passed to the base class for logging.
 */
using Weltetor.Wildcat.Domain.Abstractions.Events.DatabaseEvents;
using Weltetor.Wildcat.Domain.Abstractions.Services.Cache;
using Weltetor.Wildcat.Domain.Abstractions.Services.Cache.CacheDatabase;
using Serilog;
using Wildcat.Cache.Services;
using static Wildcat.Cache.Constants;

namespace Wildcat.Cache.RequestCache.Handlers.DatabaseEventHandlers;

public class AttachedEntityRequestCacheInvalidateEventHandler : BaseCacheInvalidateEventHandler,
    IAfterSaveChangesEvent
{
    private readonly ICacheDatabase _cacheDatabase;
    private readonly ICacheTypeService _cacheTypeService;

    public AttachedEntityRequestCacheInvalidateEventHandler(ICacheDatabase cacheDatabase,
        ICacheTypeService cacheTypeService, ILogger logger) : base(logger)
    {
        _cacheDatabase = cacheDatabase;
        _cacheTypeService = cacheTypeService;
    }

    public async Task<EventResult> HandleAsync(
        IReadOnlyCollection<IEntityChange> affectedEntities,
        CancellationToken cancellationToken)
    {
        return await HandleWithLogging(affectedEntities.Count, async () =>
        {
            var attachedTypes = _cacheTypeService.GetAttachedEntityTypes().Select(t =>
                new
                {
                    EntityType = t.Item1,
                    RequestType = t.Item2,
                });

            // The join matches exact runtime types, so a subclass of an attached type does not
            // match. One request type is emitted per matching entity, so saving three entities of
            // one attached type yields that request type three times and three prefix deletes.
            var invalidateTypes = attachedTypes.Join(
                    affectedEntities,
                    attached => attached.EntityType,
                    entity => entity.Entity.GetType(),
                    (attached, entity) => attached.RequestType)
                .ToList();

            var deletedCount = 0;

            if (invalidateTypes.Any())
            {
                await Task.WhenAll(invalidateTypes.Select(async item =>
                {
                    // For request type Foo.GetBar the prefix is
                    // "RequestCache:Request:Foo.GetBar:"; the trailing colon stops it from also
                    // matching keys of Foo.GetBarList.
                    var prefix = string.Format(RequestCacheTemplate, $"{item.FullName}:");
                    var entriesDeleted = await _cacheDatabase.DeleteByPrefix(prefix, false,
                        cancellationToken);
                    // The deletions run concurrently, so the shared counter is updated atomically.
                    Interlocked.Add(ref deletedCount, entriesDeleted);
                }));
            }

            return deletedCount;
        });
    }
}
