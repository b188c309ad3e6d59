/*
 * Registers the Redis cache with Autofac and adds IDatabase extensions that find, count, expire
 * and delete keys by pattern. Most of the pattern helpers consume GetAllKeys, which walks the
 * keyspace with SCAN in steps. DeleteByPrefixAsync and ListDeleteByIndexAsync instead run Lua
 * scripts on the server, so each one runs as a single atomic step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using StackExchange.Redis;
using Wildcat.Cache.Redis.Services;

namespace Wildcat.Cache.Redis;

using Weltetor.Wildcat.Domain.Abstractions.Databases.Redis;
using Weltetor.Wildcat.Domain.Abstractions.Services.Cache;
using Weltetor.Wildcat.Domain.Abstractions.Services.Cache.CacheDatabase;
using Autofac;
using Autofac.Features.AttributeFilters;

public static class RedisExtensions
{
    public static ContainerBuilder AddRedisCache(this ContainerBuilder builder, bool enableMediatRRequestCaching = false)
    {
        // WithAttributeFiltering lets a constructor parameter marked with Autofac's KeyFilter
        // attribute receive a keyed service, such as the connection factory registered under
        // RedisConnectionType.Cache.
        builder.RegisterType<RedisCacheDatabase>().As<ICacheDatabase>().InstancePerLifetimeScope().WithAttributeFiltering();

        // The factory is a single instance, and it caches its connection, so the whole container
        // shares one cache connection.
        builder.RegisterType<RedisConnectionFactory>().Keyed<IRedisConnectionFactory>(RedisConnectionType.Cache).SingleInstance();

        builder.RegisterType<RedisCacheKeyService>().As<ICacheKeyService>().InstancePerLifetimeScope();
        builder.RegisterCacheServices(enableMediatRRequestCaching);
        return builder;
    }

    public static async IAsyncEnumerable<string> GetAllKeys(this IDatabase db, string pattern, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // SCAN starts at cursor 0, and the server returns cursor 0 again when the walk is
        // complete. COUNT 1000 is only a hint for how much work each step does.
        long cursor = 0;
        while (true)
        {
            RedisResult[] items;
            try
            {
                items = (RedisResult[])await db.ExecuteAsync("SCAN", cursor.ToString(), "MATCH", pattern, "COUNT", "1000");
            }
            catch (Exception e)
            {
                // Without a cancellation token every error is rethrown. With a token, connection
                // and timeout errors retry the same cursor, and cancellation is checked before
                // each retry.
                if (cancellationToken == default)
                {
                    throw;
                }
                cancellationToken.ThrowIfCancellationRequested();
                if (e is RedisConnectionException or TimeoutException)
                {
                    continue;
                }
                throw;
            }

            // The reply has two parts: the next cursor as text, then the array of keys found in
            // this step.
            cursor = long.Parse((string)items[0]);
            var resultLines = (RedisResult[])items[1];
            foreach (RedisResult result in resultLines)
            {
                yield return (string)result;
            }

            if (cursor == 0)
                break;
        }
    }

    public static async Task<bool> Any(this IDatabase db, string pattern, CancellationToken cancellationToken)
    {
        // WithCancellation passes the token into GetAllKeys through EnumeratorCancellation.
        // Returning on the first key stops the scan early.
        await foreach (var _ in db.GetAllKeys(pattern).WithCancellation(cancellationToken))
        {
            return true;
        }

        return false;
    }

    public static async Task<long> GetCountByPatternAsync(this IDatabase db, string pattern, CancellationToken cancellationToken)
    {
        long count = 0;
        await foreach (var _ in db.GetAllKeys(pattern).WithCancellation(cancellationToken))
        {
            count++;
        }

        return count;
    }

    public static async Task ExpireByPatternAsync(this IDatabase db, string pattern, CancellationToken cancellationToken)
    {
        await foreach (var key in db.GetAllKeys(pattern).WithCancellation(cancellationToken))
        {
            // Setting a zero expiry makes the key expire at once. FireAndForget means the call
            // does not wait for, or report, the server's reply.
            await db.KeyExpireAsync(key, TimeSpan.Zero, CommandFlags.FireAndForget);
        }
    }

    public static async Task<long> DeleteByPatternAsync(this IDatabase db, string pattern, CancellationToken cancellationToken)
    {
        var keys = new List<RedisKey>();
        // All matching keys are held in memory and then removed with one DEL command.
        await foreach (var key in db.GetAllKeys(pattern).WithCancellation(cancellationToken))
        {
            keys.Add(key);
        }
        // The count is the number of keys the server deleted.
        return await db.KeyDeleteAsync(keys.ToArray());
    }

    public static async Task<int> DeleteByPrefixAsync(this IDatabase db, string prefix, CancellationToken cancellationToken)
    {
        // KEYS runs in one blocking pass over the keyspace; the keys are deleted in batches, as
        // unpack can pass only a few thousand values at once, and none when KEYS matches nothing.
        const string scriptText =
            @"local keys = redis.call('keys', ARGV[1]); local count = 0;
              for i = 1, #keys, 5000 do
                count = count + redis.call('del', unpack(keys, i, math.min(i + 4999, #keys)));
              end;
              return count;";

        // Matches every key starting with the prefix. If the reply cannot be parsed as an int,
        // result stays 0.
        _ = int.TryParse((await db.ScriptEvaluateAsync(scriptText, null, new RedisValue[] { prefix + "*" }))?.ToString(), out var result);

        return result;
    }

    public static async Task<TimeSpan?> GetExpireTimeAsync(this IDatabase db, string key)
    {
        var dt = await db.KeyExpireTimeAsync(key);
        if (dt is null)
        {
            return null;
        }

        // Turns the absolute expiry into the time left. For example, an expiry at 12:00:30 UTC
        // read at 12:00:00 UTC gives 30 seconds. It is null when there is no expiry or no key.
        return dt.Value - DateTime.UtcNow;
    }

    public static async Task<string> ListDeleteByIndexAsync(this IDatabase db, string key, int index)
    {
        // Redis has no remove-by-index command. The script overwrites the slot with a unique
        // marker and then removes the first copy of that marker, so equal values elsewhere in the
        // list stay. An index with no element makes the script return nothing, which the null
        // handling below turns into an empty string.
        var script = @"
                local element = redis.call(""LINDEX"", ARGV[1], tonumber(ARGV[2]));
                if not element then return end;
                redis.call(""LSET"", ARGV[1], tonumber(ARGV[2]), ARGV[3]);
                redis.call(""LREM"", ARGV[1], 1, ARGV[3]);
                return element;";
        return (await db.ScriptEvaluateAsync(script, null, new RedisValue[] { key, index.ToString(), "deleted:" + Guid.NewGuid() }))?.ToString() ?? string.Empty;
    }
}
