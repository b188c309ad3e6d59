/*
 * Presents a Redis list under _key as an IList<string>, sending each indexed read or write to
 * Redis as it happens. CopyTo, GetEnumerator and IndexOf walk by position: they re-read Count on
 * every loop step and fetch one element per round trip, so a concurrent change to the list shifts
 * what they see. Add, Insert, RemoveAt and the index setter reset the key's expiry to _ttl when
 * one was given. Remove does not reset it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Weltetor.Wildcat.Domain.Abstractions.Services.Cache.CacheDatabase;
using StackExchange.Redis;
using Wildcat.Cache.Redis;

namespace Wildcat.Cache.CachedTypes;

public class RedisList : IList<string>, ICacheObject
{
    private readonly IDatabase _database;
    private readonly string _key;
    private readonly TimeSpan? _ttl;

    internal RedisList(IDatabase database, string key, TimeSpan? ttl)
    {
        _database = database;
        _key = key;
        _ttl = ttl;
    }

    public int Count => (int)_database.ListLength(_key);

    public bool IsReadOnly => false;

    public bool Exists => _database.KeyType(_key) == RedisType.List;

    public DateTime? ExpireTime => _database.KeyExpireTime(_key);

    public long Length => Count;

    public CacheKeyTypes KeyType => CacheKeyTypes.List;

    public string this[int index]
    {
        get
        {
            var value = _database.ListGetByIndex(_key, index);
            
            // An index out of range reads as null, since Redis returns nil rather than an error.
            return !value.IsNull ? value.ToString() : null!;
        }
        set
        {
            _database.ListSetByIndex(_key, index, value);
            if (_ttl.HasValue)
                _database.KeyExpire(_key, _ttl);
        }
    }

    public void Add(string item)
    {
        _database.ListRightPush(_key, item);
        if (_ttl.HasValue)
            _database.KeyExpire(_key, _ttl);
    }

    public void Clear()
    {
        _database.KeyDelete(_key);
    }

    public bool Contains(string item)
    {
        return IndexOf(item) >= 0;
    }

    public void CopyTo(string[] array, int arrayIndex)
    {
        // Count is evaluated on each step, so every iteration makes two Redis calls.
        for (var i = 0; i < Count; i++)
        {
            array[arrayIndex + i] = this[i];
        }
    }

    public IEnumerator<string> GetEnumerator()
    {
        for (var i = 0; i < Count; i++)
        {
            yield return this[i];
        }
    }

    /// <summary>
    /// Items are compared one at a time, each with its own round trip, so a list of n elements
    /// costs up to 2n calls.
    /// </summary>
    public int IndexOf(string item)
    {
        for (var i = 0; i < Count; i++)
        {
            if (this[i] == item)
                return i;
        }

        return -1;
    }

    public void Insert(int index, string item)
    {
        // Redis inserts before the first element equal to the value read at index, so the position
        // depends on that value rather than on the index itself.
        _database.ListInsertBefore(_key, this[index], item);
        if (_ttl.HasValue)
            _database.KeyExpire(_key, _ttl);
    }

    public bool Remove(string item)
    {
        // The count of 1 removes only the first occurrence, as IList.Remove requires.
        return _database.ListRemove(_key, item, 1) > 0;
    }

    public void RemoveAt(int index)
    {
        // Removes the element at the index itself, even where an equal element precedes it.
        _database.ListDeleteByIndexAsync(_key, index).GetAwaiter().GetResult();
        if (_ttl.HasValue)
            _database.KeyExpire(_key, _ttl);
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }
}
