/*
 * Base for request-cache invalidation handlers. HandleWithLogging times a deletion delegate
 * supplied by the subclass and logs the entity count before it runs. It then logs the
 * deleted-entry count and returns an empty EventResult.
 */
using System.Diagnostics;
using Weltetor.Wildcat.Domain.Abstractions.Events.DatabaseEvents;
using Serilog;

namespace Wildcat.Cache.RequestCache.Handlers;

public abstract class BaseCacheInvalidateEventHandler
{
    private readonly ILogger _logger;

    protected BaseCacheInvalidateEventHandler(ILogger logger)
    {
        _logger = logger;
    }

    public async Task<EventResult> HandleWithLogging(int entityCount, Func<Task<int>> handler)
    {
        var stopwatch = new Stopwatch();
        stopwatch.Start();
        _logger.Verbose("Invalidating request cache from {EntityCount} entities.", entityCount);

        var deletedCount = await handler();

        stopwatch.Stop();
        // The Debug line is skipped when nothing was deleted; an exception from handler
        // propagates, so no result is returned and nothing is logged after the call.
        if (deletedCount > 0)
        {
            _logger.Debug(
                "Request cache invalidated {EntriesCount} entries from {EntityCount} entities successfully in {TotalMilliseconds}ms.",
                deletedCount, entityCount,
                stopwatch.ElapsedMilliseconds);
        }

        return new EventResult();
    }
}
