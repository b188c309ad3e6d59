// Stand-in for the maker's abstractions package: database kinds and the attribute that describes a
// model's storage in each.
namespace Weltetor.Wildcat.Domain.Abstractions.Databases;

/// <summary>
/// Lookups match on shared flags, so one attribute of a cached DTO serves the Redis, Collection and
/// Entity lookups alike.
/// </summary>
[Flags]
public enum DatabaseType
{
    Redis = 1,
    Collection = 2,
    Entity = 4,
    Cassandra = 8,
    Cache = Redis | Collection | Entity
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class DatabaseModelPropertiesAttribute : Attribute
{
    public DatabaseModelPropertiesAttribute(DatabaseType databaseType)
    {
        DatabaseType = databaseType;
    }

    public DatabaseType DatabaseType { get; }

    public string Version { get; set; } = "1.0";

    /// <summary>
    /// Names the master key whose GUID prefixes every cache key of the model.
    /// </summary>
    public string? MasterKey { get; set; }

    public string? CollectionName { get; set; }

    /// <summary>
    /// Zero or less keeps entries without expiry.
    /// </summary>
    public int TimeToLiveSeconds { get; set; }

    public Version GetVersion()
    {
        return System.Version.Parse(Version);
    }

    public TimeSpan? GetTimeToLive()
    {
        return TimeToLiveSeconds > 0 ? TimeSpan.FromSeconds(TimeToLiveSeconds) : null;
    }
}
