/*
 * Stores DTOs as JSON strings in one Redis list key and offers queue, stack, indexed, range and
 * trim operations on it. Enqueue and Add push on the right and Push on the left, while Pop and
 * Dequeue both pop from the left, so Enqueue with Dequeue behaves FIFO and Push with Pop behaves
 * LIFO. Reads turn a null or empty raw value into default(T). Enqueue, Push and Set refresh the
 * key's expiry on every call, and Add does so once per batch; Clear, Delete, pops and trims leave
 * it unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Weltetor.Wildcat.Domain.Abstractions.Dtos;
using Weltetor.Wildcat.Domain.Abstractions.Services.Cache.CacheDatabase;
using Newtonsoft.Json;
using System.Runtime.CompilerServices;
using StackExchange.Redis;

namespace Wildcat.Cache.Redis.Models
{
    public class RedisDtoList<T> : RedisCollection, ICacheList<T> where T : IDto
    {
        private readonly IDatabase _database;
        private readonly string _key;
        /// <summary>
        /// Null means writes never set an expiry; a value is reapplied as a fresh timeout after the
        /// writes that use it.
        /// </summary>
        private TimeSpan? _ttl;

        internal RedisDtoList(IDatabase database, string key, TimeSpan? timeout){
            _database = database;
            _key = key;
            _ttl = timeout;
        }

        /// <summary>
        /// Returns the list length that Redis reports after the last push, or 0 for an empty batch,
        /// which leaves the key untouched.
        /// </summary>
        public async Task<long> AddAsync(IEnumerable<T> items, CancellationToken cancellationToken = default)
        {
            var result = 0L;

            var count = items.Count();
            if (count <= 0)
                return 0;

            // All pushes except the last are sent fire-and-forget, so only the last one waits for
            // a reply and supplies the returned length; for example, three items added to an empty
            // list return 3.
            var nth = 0;
            foreach(var item in items)
            {
                nth = nth + 1;
                if (nth == count)
                    result = await _database.ListRightPushAsync(_key, JsonConvert.SerializeObject(item), flags: CommandFlags.None);
                else
                    result = await _database.ListRightPushAsync(_key, JsonConvert.SerializeObject(item), flags: CommandFlags.FireAndForget);

                // The expiry is set right after the first push, once that push has created the
                // key.
                if (nth == 1 && _ttl.HasValue)
                    await _database.KeyExpireAsync(_key, _ttl);
            }

            return result;
        }

        public async Task ClearAsync(CancellationToken cancellationToken = default)
        {
            await _database.KeyDeleteAsync(_key);
        }

        public async Task<T> DeleteAsync(int index, CancellationToken cancellationToken = default)
        {
            var raw = await _database.ListDeleteByIndexAsync(_key, index);
            return string.IsNullOrEmpty(raw) ? default : JsonConvert.DeserializeObject<T>(raw);
        }

        public Task<T> DequeueAsync(CancellationToken cancellationToken = default)
               => PopAsync(cancellationToken);

        /// <summary>
        /// The finally block refreshes the expiry even when the push throws.
        /// </summary>
        public async Task<long> EnqueueAsync(T item, CancellationToken cancellationToken = default)
        {
            try
            {
                return await _database.ListRightPushAsync(_key, JsonConvert.SerializeObject(item));
            }
            finally
            {
                if (_ttl.HasValue)
                    await _database.KeyExpireAsync(_key, _ttl);
            }
        }

        /// <summary>
        /// A stop index of -1 makes Redis return every element from the first to the last.
        /// </summary>
        public async Task<IReadOnlyList<T>> GetAllAsync(CancellationToken cancellationToken = default)
            => await GetSpanAsync(0, -1, cancellationToken);

        /// <summary>
        /// Start and end are inclusive, and negative values count back from the tail, as in Redis
        /// LRANGE.
        /// </summary>
        public async Task<IReadOnlyList<T>> GetSpanAsync(long start, long end, CancellationToken cancellationToken = default)
        {
            var result = new List<T>();
            
            var items = await _database.ListRangeAsync(_key, start, end);
            foreach (var item in items)
                result.Add(JsonConvert.DeserializeObject<T>(item));

            return result;
        }

        public async Task<T> GetAsync(int index, CancellationToken cancellationToken = default)
        {
            var raw = await _database.ListGetByIndexAsync(_key, index);
            return string.IsNullOrEmpty(raw) ? default : JsonConvert.DeserializeObject<T>(raw);
        }

        /// <summary>
        /// Each element is fetched with its own index lookup, and enumeration stops at the first
        /// index that yields a null or empty value.
        /// </summary>
        public async IAsyncEnumerator<T> GetAsyncEnumerator(CancellationToken cancellationToken = default)
        {
            for (var i = 0; i < int.MaxValue; i++)
            {
                var item = await _database.ListGetByIndexAsync(_key, i);
                if (string.IsNullOrEmpty(item))
                    yield break;

                yield return JsonConvert.DeserializeObject<T>(item);
            }
        }

        public async Task<long> GetLengthAsync(CancellationToken cancellationToken = default)
            => await _database.ListLengthAsync(_key);

        public async Task<T> PopAsync(CancellationToken cancellationToken = default)
        {
            // A missing key or an empty list gives an empty string, which maps to default(T).
            var raw = (await _database.ListLeftPopAsync(_key)).ToString();
            return string.IsNullOrEmpty(raw) ? default : JsonConvert.DeserializeObject<T>(raw);
        }

        public async Task<long> PushAsync(T item, CancellationToken cancellationToken = default)
        {
            try
            {
                return await _database.ListLeftPushAsync(_key, JsonConvert.SerializeObject(item));
            }
            finally
            {
                if (_ttl.HasValue)
                    await _database.KeyExpireAsync(_key, _ttl);
            }
        }

        /// <summary>
        /// Any exception, including cancellation before the write, makes the method return false,
        /// and the expiry is still refreshed.
        /// </summary>
        public async Task<bool> SetAsync(T dto, int index, CancellationToken cancellationToken = default)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                await _database.ListSetByIndexAsync(_key, index, JsonConvert.SerializeObject(dto));
            }
            catch
            {
                return false;
            }
            finally
            {
                if (_ttl.HasValue)
                    await _database.KeyExpireAsync(_key, _ttl);
            }

            return true;
        }

        /// <summary>
        /// Keeps only the last length elements. For example, with 10 elements and length 3 the trim
        /// keeps indices 7 through 10, and Redis clamps that range to 7..9. The method returns
        /// early when the list is already no longer than length.
        /// </summary>
        public async Task TrimStartAsync(long length, CancellationToken cancellationToken = default)
        {
            var currentLength = await GetLengthAsync(cancellationToken);
            if (currentLength <= length)
                return;

            await _database.ListTrimAsync(_key, currentLength - length, currentLength);
        }

        // A length of 0 empties the list, as a stop of -1 would keep all of it.
        public async Task TrimEndAsync(long length, CancellationToken cancellationToken = default)
              => await (length == 0 ? _database.KeyDeleteAsync(_key) : _database.ListTrimAsync(_key, 0, length - 1));
    }
}
