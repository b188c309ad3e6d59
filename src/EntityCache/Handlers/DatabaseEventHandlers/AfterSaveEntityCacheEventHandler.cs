/*
 * After changes are saved, deletes the cache entries tied to every changed entity except those
 * marked Added. For each such change, it finds the key fetchers registered for the entity's
 * runtime type. Each key a fetcher yields is combined with each type the cache matrix maps to that
 * entity type, and the cache key service generates one cache key per pair. Keys are gathered
 * concurrently per change, merged without duplicates, and deleted in a single call whose count
 * goes to the base class for logging.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Weltetor.Wildcat.Domain.Abstractions.Events.DatabaseEvents;
using Weltetor.Wildcat.Domain.Abstractions.Models;
using Weltetor.Wildcat.Domain.Abstractions.Services;
using Weltetor.Wildcat.Domain.Abstractions.Services.Cache;
using Weltetor.Wildcat.Domain.Abstractions.Services.Cache.CacheDatabase;
using Serilog;
using Wildcat.Cache.Services;

namespace Wildcat.Cache.EntityCache.Handlers.DatabaseEventHandlers;

public class AfterSaveEntityCacheEventHandler(
    ICacheDatabase cacheDatabase,
    ICacheKeyService cacheKeyService,
    ILogger logger,
    ICacheMatrixService cacheMatrixService)
    : BaseCacheInvalidateEventHandler(logger), IAfterSaveChangesEvent
{
    public int Order => 0;
    
    public Task<EventResult> HandleAsync(IReadOnlyCollection<IEntityChange> affectedEntities, CancellationToken cancellationToken)
    {
        return HandleWithLogging(affectedEntities.Count, async () =>
        {
            long invalidatedCount = 0;
            

            var keys = await Task.WhenAll(affectedEntities
                .Where(i => i.Type != EntityChangeType.Added)
                .Select(async entityChange =>
                {
                    var cacheKeys = new HashSet<string>();
                    var entityType = entityChange.Entity.GetType();
                    // Entity types with no registered key fetchers contribute no keys.
                    if (cacheMatrixService.KeyFetcherMatrix.TryGetValue(entityType, out var keyFetchers))
                    {
                        foreach (var keyFetcher in keyFetchers)
                        {
                            // For example, a fetcher yielding 2 keys for a type mapped to 3 types
                            // produces 6 generated keys, and the set collapses any duplicates.
                            cacheKeys.UnionWith(await Task.WhenAll(keyFetcher.GetKeysForType(entityChange.Entity)
                                .SelectMany(key =>
                                    GetTypes(cacheMatrixService.CacheMatrix, entityType)
                                        .Select(type => cacheKeyService.GenerateKeyAsync(key, type, cancellationToken)))));
                        }
                    }

                    return cacheKeys;
                }));
             
            // Merging across changes ensures that a key shared by several entities is deleted
            // once.
            var cacheKeyList = new HashSet<string>(keys.SelectMany(entityKeys => entityKeys));
            
            // The delete call is skipped entirely when no keys were produced.
            if (cacheKeyList.Count > 0)
            {
                invalidatedCount += await cacheDatabase.DeleteByKeys(cacheKeyList.ToArray(), lazy: false, cancellationToken: cancellationToken);
                logger.Verbose("Cleared cache keys: {CacheKeys}", string.Join(",\n", cacheKeyList));
            }
            return invalidatedCount;
        });
    }

    private static HashSet<Type> GetTypes(IReadOnlyDictionary<Type, HashSet<Type>> cacheMatrix, Type entityType)
    {
        if (cacheMatrix.TryGetValue(entityType, out var value))
        {
            return value;
        }

        // Without a cache matrix entry, no keys are generated even when the fetchers return keys.
        return [];
    }
}
