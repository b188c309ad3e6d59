/*
 * Base for the cache-invalidation handlers. It times a delegate that returns how many entries it
 * invalidated and logs debug messages before and after it runs.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Weltetor.Wildcat.Domain.Abstractions.Events.DatabaseEvents;
using Serilog;

namespace Wildcat.Cache.EntityCache.Handlers;

public abstract class BaseCacheInvalidateEventHandler
{
    private readonly ILogger _logger;
    protected BaseCacheInvalidateEventHandler(ILogger logger)
    {
        _logger = logger;
    }

    public async Task<EventResult> HandleWithLogging(int entityCount, Func<Task<long>> handler)
    {
        var stopwatch = new Stopwatch();
        stopwatch.Start();
                
        _logger.Debug("Invalidating entity cache from {EntityCount} entities.",  entityCount);
        // An exception from the delegate propagates here, so no completion message is logged.
        var invalidatedCount = await handler();

        stopwatch.Stop();
                
        // The completion message is written only when something was invalidated. The EventResult
        // returned does not carry the count.
        if (invalidatedCount > 0)
            _logger.Debug("Entity cache invalidated {EntriesCount} entries from {EntityCount} entities successfully in {TotalMilliseconds}ms.",
                invalidatedCount, entityCount, stopwatch.ElapsedMilliseconds);
        
        return new EventResult();
    }
    
    
}
