/*
 * Lets subclasses map a key to a storage path, prefixing RootKey onto keys that are not global.
 */
using System.Threading.Tasks;

namespace Wildcat.Cache.Redis
{
    public abstract class RedisControlEntity
    {
        public abstract string RootKey { get; }

        /// <summary>
        /// Joins by plain concatenation with no separator, so RootKey "user:" and key "7" give
        /// "user:7"; a global key is returned unchanged.
        /// </summary>
        protected virtual Task<string> GetPath(string key, bool isGlobal)
        {
            return Task.FromResult(isGlobal ? key : RootKey + key);
        }
    }
}
