/*
 * Presents one Redis hash, stored under _key, as an IDictionary<string, string>, and each member
 * calls StackExchange.Redis directly. Nothing is cached in the object, so every read reflects the
 * hash at that moment. Writes through the indexer, and removals that delete a field, reset the
 * whole key's expiry to _ttl when one was given. A missing field reads as null, and assigning null
 * deletes the field.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Weltetor.Wildcat.Domain.Abstractions.Services.Cache.CacheDatabase;
using StackExchange.Redis;

namespace Wildcat.Cache.CachedTypes;

public class RedisDictionary : IDictionary<string, string>, ICacheObject
{
    private readonly IDatabase _database;
    private readonly string _key;
    /// <summary>
    /// When null, writes leave the key's existing expiry as it is.
    /// </summary>
    private readonly TimeSpan? _ttl;

    public RedisDictionary(IDatabase database, string key, TimeSpan? ttl)
    {
        _database = database;
        _key = key;
        _ttl = ttl;
    }

    public ICollection<string> Keys =>
        _database.HashKeys(_key) // Returns a RedisValue[] representing the keys of the hash
            .Select(i => i.ToString()).ToList();

    public ICollection<string> Values =>
        _database.HashValues(_key)
            .Select(i => i.ToString()).ToList();

    public int Count => (int) _database.HashLength(_key);

    public bool IsReadOnly => false;

    /// <summary>
    /// False both when the key is absent and when it holds a Redis type other than a hash.
    /// </summary>
    public bool Exists => _database.KeyType(_key) == RedisType.Hash;

    public DateTime? ExpireTime => _database.KeyExpireTime(_key);

    public long Length => Count;

    public CacheKeyTypes KeyType => CacheKeyTypes.Dictionary;

    public string this[string key]
    {
        get
        {
            var value = _database.HashGet(_key, key);

            // A missing field returns null instead of throwing KeyNotFoundException as Dictionary
            // does.
            return value.IsNull ? null! : value.ToString();
        }
        set
        {
            // The hash never stores null: assigning null, including through Add, removes the
            // field.
            if (value is null)
                _database.HashDelete(_key, key);
            else
            {
                _database.HashSet(_key, key, value);
                if (_ttl.HasValue)
                    _database.KeyExpire(_key, _ttl);
            }
        }
    }

    /// <summary>
    /// Add overwrites an existing field instead of throwing on a duplicate key.
    /// </summary>
    public void Add(string key, string value)
    {
        this[key] = value;
    }

    public void Add(KeyValuePair<string, string> item)
    {
        this[item.Key] = item.Value;
    }

    public void Clear()
    {
        // Deleting the key removes every field and its expiry in one call.
        _database.KeyDelete(_key);
    }

    public bool Contains(KeyValuePair<string, string> item)
    {
        var value = _database.HashGet(_key, item.Key);
            
        return !value.IsNull && item.Value == value.ToString();
    }

    public bool ContainsKey(string key)
    {
        return !_database.HashGet(_key, key).IsNull;
    }

    /// <summary>
    /// Keys are read once and each value is fetched separately, so a field removed between the
    /// calls is copied with a null value.
    /// </summary>
    public void CopyTo(KeyValuePair<string, string>[] array, int arrayIndex)
    {
        var keys = Keys;
        for (var i = 0; i < keys.Count; i++)
        {
            var key = keys.ElementAt(i);
            array[arrayIndex + i] = new KeyValuePair<string, string>(key, this[key]);
        }
    }

    /// <summary>
    /// The key list is taken when enumeration starts, and each value is fetched only as the
    /// enumerator reaches it.
    /// </summary>
    public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
    {
        var keys = Keys;
        foreach (var key in keys)
        {
            yield return new KeyValuePair<string, string>(key, this[key]);
        }
    }

    public bool Remove(string key)
    {
        var result = _database.HashDelete(_key, key);
        // The expiry is refreshed only when a field was actually deleted.
        if (result && _ttl.HasValue)
            _database.KeyExpire(_key, _ttl);

        return result;
    }

    public bool Remove(KeyValuePair<string, string> item)
    {
        // Removes the field only while it holds the item's value.
        return TryGetValue(item.Key, out var value) && value == item.Value && Remove(item.Key);
    }

    public bool TryGetValue(string key, out string value)
    {
        var hashValue = _database.HashGet(_key, key);
        if (hashValue.IsNull)
        {
            value = null!;
            return false;
        }
            
        value = hashValue.ToString();
        return true;
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }
}
