/*
 * Builds cache keys by filling a format template with sanitised arguments. It then reads the
 * Collection database attribute on the given type: if the attribute names a master key, an
 * "MK:{guid}:" prefix is added, and if it names a collection, that name is put in front. The GUID
 * comes from a hash in the cache database stored under Constants.MasterCacheKeysKey.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Weltetor.Wildcat.Domain.Abstractions.Databases;
using Weltetor.Wildcat.Domain.Abstractions.Extensions;
using Weltetor.Wildcat.Domain.Abstractions.Services.Cache.CacheDatabase;

namespace Wildcat.Cache.Redis.Services
{
    public class RedisCacheKeyService : ICacheKeyService
    {
        private readonly ICacheDatabase _cacheDatabase;

        public RedisCacheKeyService(ICacheDatabase cacheDatabase)
        {
            _cacheDatabase = cacheDatabase;
        }


        public async Task<string> GenerateKeyAsync(string key, Type type, CancellationToken cancellationToken)
        {
            return await GenerateKeyAsync(key, Array.Empty<object>(), type, cancellationToken);
        }

        public async Task<string> GenerateKeyAsync(string keyTemplate, object[] arguments, Type type, CancellationToken cancellationToken)
        {
            // The master prefix is added first and the collection name last. For example, template
            // "user:{0}" with argument 5, MasterKey "m" and CollectionName "Users" gives
            // "Users:MK:<guid>:user:5".
            var key = GenerateKey(keyTemplate, arguments);
            var attribute = type.GetDatabaseAttributeByType(DatabaseType.Collection);
            if (attribute is not null)
            {
                if (!string.IsNullOrEmpty(attribute.MasterKey))
                {
                    key = await PrefixMasterCacheKeyAsync(attribute.MasterKey, key, cancellationToken);
                }
                if (!string.IsNullOrEmpty(attribute.CollectionName))
                {
                    key = $"{attribute.CollectionName}:{key}";
                }
            }
            return key;
        }

        public async Task<string> PrefixMasterCacheKeyAsync(string cacheKey, Type type, CancellationToken cancellationToken)
        {
            var attribute = type.GetDatabaseAttributeByType(DatabaseType.Collection);
            return attribute is null || string.IsNullOrEmpty(attribute.MasterKey)
                    ? cacheKey
                    : await PrefixMasterCacheKeyAsync(attribute.MasterKey, cacheKey, cancellationToken);
        }

        public async Task<Dictionary<TKey, string>> GenerateKeysAsync<TKey>(string keyTemplate, object[] arguments, Type type, CancellationToken cancellationToken)
        {
            var cacheKeys = new Dictionary<TKey, string>();
            // arguments[0] must be an IEnumerable<TKey>, or the cast throws. A repeated key makes
            // Dictionary.Add throw.
            foreach (TKey key in (IEnumerable<TKey>)arguments[0])
            {
                var keyArguments = arguments.Length > 1 ? new object[] { key, arguments[1..] } : new object[] { key };
                cacheKeys.Add(key, await GenerateKeyAsync(keyTemplate, keyArguments, type, cancellationToken));
            }

            return cacheKeys;
        }

        private string GenerateKey(string keyTemplate, object[] arguments)
        {
            // The array is cloned so that replacing entries does not change the caller's array.
            arguments = (object[])arguments.Clone();
            for (int i = 0; i < arguments.Length; i++)
            {
                if (arguments[i] is null)
                {
                    arguments[i] = "null";
                }
                else if (arguments[i].GetType() != typeof(string))
                {
                    if (arguments[i] is IEnumerable enumerable)
                    {
                        // A non-string sequence is joined with "-", so a list of 1, 2, 3 becomes
                        // "1-2-3". Strings are left whole even though they are enumerable.
                        arguments[i] = string.Join("-", enumerable.Cast<object>());
                    }
                }

                arguments[i] = arguments[i].ToString().SanitizeCacheKey();
            }

            // string.Format throws a FormatException if the template refers to more placeholders
            // than there are arguments.
            return string.Format(keyTemplate, arguments);
        }

        private async Task<string> PrefixMasterCacheKeyAsync(string masterKey, string cacheKey, CancellationToken cancellationToken)
        {
            // The master key is turned into the GUID that GenerateGuid returns from the hash under
            // Constants.MasterCacheKeysKey, and that GUID is placed in the key's MK prefix.
            var hashMap = await _cacheDatabase.HashSetAsync(Constants.MasterCacheKeysKey, null, cancellationToken);
            var guid = await hashMap.GenerateGuid(masterKey, cancellationToken);
            return $"MK:{guid}:{cacheKey}";
        }
    }
}
