/*
 * Treats one key of a cache hash set as a long counter, blocking on each async cache call so that
 * it can be used synchronously. The constructor writes zero when the key is missing, so later
 * reads have a value to parse. The value is never held locally: every read, write, increment and
 * decrement goes to the cache. The ++ and -- operators use the cache's own increment and
 * decrement, then return this same instance.
 */
using Weltetor.Wildcat.Domain.Abstractions.Services.Cache.CacheDatabase;

namespace Wildcat.Cache.CachedTypes;

public class CachedInteger
{
    private readonly string _key;
    private readonly ICacheHashSet _cacheSet;

    public CachedInteger(ICacheHashSet cacheSet, string key)
    {
        _cacheSet = cacheSet;
        _key = key;

        if (!cacheSet.IsExistAsync(key).GetAwaiter().GetResult())
            Value = 0;
    }

    public long Value
    {
        // Every read is a fresh cache round trip, and the stored text is parsed as a long.
        get => long.Parse(_cacheSet.GetAsync(_key).GetAwaiter().GetResult());
        set => _cacheSet.SetAsync(_key, value, true).GetAwaiter().GetResult();
    }

    public static implicit operator int(CachedInteger cachedInteger)
    {
        // The cast from long to int runs unchecked by default, so a counter above int.MaxValue
        // wraps instead of throwing.
        return (int) cachedInteger.Value;
    }

    public static implicit operator long(CachedInteger cachedInteger)
    {
        return cachedInteger.Value;
    }

    public static CachedInteger operator ++(CachedInteger cachedInteger)
    {
        return cachedInteger.Increment();
    }
        
    public static CachedInteger operator --(CachedInteger cachedInteger)
    {
        return cachedInteger.Decrement();
    }
    
    public CachedInteger Increment()
    {
        _cacheSet.IncrementAsync(_key).GetAwaiter().GetResult();

        return this;
    }

    public CachedInteger Decrement()
    {
        _cacheSet.DecrementAsync(_key).GetAwaiter().GetResult();

        return this;
    }
}
