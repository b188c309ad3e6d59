/*
 * Key templates and one fixed key name shared by the cache code.
 */
namespace Wildcat.Cache;

public class Constants
{
    public const string RequestCacheTemplate = "RequestCache:Request:{0}";
    public const string RequestCacheKeyTemplate = "RequestCache:Key:{0}";
    public const string MasterCacheKeysKey = "MasterCacheKeys";
}
