/*
 * After changes are saved, invalidates master cache keys linked to each changed entity except
 * those marked Added. Instead of deleting entries, it regenerates the GUID stored for each key in
 * the hash set under Constants.MasterCacheKeysKey. Linked keys are found by walking
 * MasterCacheMatrix transitively from the entity's runtime type. For each master type reached, it
 * collects the non-empty MasterKey of the entity attribute on every type the cache matrix maps
 * that master to. The returned count is the sum of the keys processed per change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Weltetor.Wildcat.Domain.Abstractions.Databases;
using Weltetor.Wildcat.Domain.Abstractions.Events.DatabaseEvents;
using Weltetor.Wildcat.Domain.Abstractions.Extensions;
using Weltetor.Wildcat.Domain.Abstractions.Services.Cache;
using Weltetor.Wildcat.Domain.Abstractions.Services.Cache.CacheDatabase;
using Serilog;
using Wildcat.Cache.Services;

namespace Wildcat.Cache.EntityCache.Handlers.DatabaseEventHandlers;

public class AfterSaveMasterCacheEventHandler(
    ICacheDatabase cacheDatabase,
    ICacheMatrixService cacheMatrixService,
    ILogger logger)
    : BaseCacheInvalidateEventHandler(logger), IAfterSaveChangesEvent
{
    public int Order => 0;

    public Task<EventResult> HandleAsync(IReadOnlyCollection<IEntityChange> affectedEntities, CancellationToken cancellationToken)
    {
        return HandleWithLogging(affectedEntities.Count, async () =>
        {
            long invalidatedCount = 0;
            
            var masterHashSet = await cacheDatabase.HashSetAsync(Constants.MasterCacheKeysKey, cancellationToken: cancellationToken);

            foreach (var entityChange in affectedEntities
                         .Where(i => i.Type != EntityChangeType.Added))
            {
                var entity = entityChange.Entity;
                // Each change starts with a new visited set, so types shared by several changes
                // are walked and regenerated again for each one.
                var masterKeys = GetLinkedEntityKeys(entity.GetType(), []);
                foreach (var masterKey in masterKeys)
                {
                    await masterHashSet.RegenerateGuid(masterKey, cancellationToken);
                }
                
                // A key regenerated for two changes is counted twice.
                invalidatedCount += masterKeys.Count;
                if (invalidatedCount > 0)
                    logger.Verbose("Invalidated cache on {MasterKeys} upon updating {Entity}", string.Join(", ", masterKeys), entity.GetType().Name);
            }

            return invalidatedCount;
        });
    }

    private HashSet<string> GetLinkedEntityKeys(Type entity, HashSet<Type> visitedEntities)
    {
        var result = new HashSet<string>();
        // A type absent from MasterCacheMatrix ends the walk with an empty set and is not marked
        // visited.
        if (cacheMatrixService.MasterCacheMatrix.TryGetValue(entity, out var masterEntities))
        {
            // Marking the type before recursing stops cycles. For example, with A→B and B→A, a
            // walk from A marks A and visits B, then finds A already visited and returns.
            visitedEntities.Add(entity);
            foreach (var masterEntity in masterEntities)
            {
                if (!visitedEntities.Contains(masterEntity))
                {
                    // A master type missing from CacheMatrix adds no keys of its own, but its own
                    // masters are still walked.
                    if (cacheMatrixService.CacheMatrix.TryGetValue(masterEntity, out var types))
                    {
                        result.UnionWith(types.Select(i => i.GetDatabaseAttributeByType(DatabaseType.Entity).MasterKey)
                            .Where(masterKey => !string.IsNullOrEmpty(masterKey))!);
                    }
                    result.UnionWith(GetLinkedEntityKeys(masterEntity, visitedEntities));
                }
            }
        }

        return result;
    }
}
