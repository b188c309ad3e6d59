using Weltetor.Wildcat.Domain.Abstractions.Dtos;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Wildcat.Cache.CachedTypes;

/// <summary>
/// DTO implementation that works with dynamic JSON data to support flexible property selection
/// </summary>
public partial class JsonDto : ICacheableDto
{
    /// <summary>
    /// Initializes a new instance of the JsonDto class with JSON data from Redis (used by Newtonsoft.Json for deserializing
    /// Redis data).
    /// </summary>
    /// <param name="data">JObject containing cached JSON data from Redis</param>
    [JsonConstructor]
    public JsonDto(JObject data)
    {
        // A null payload becomes an empty object, so Keys and the indexer never see a null Data.
        Data = data ?? new JObject();
    }

    /// <summary>
    /// Initializes a new instance of the JsonDto class with empty data
    /// </summary>
    public JsonDto() : this(new JObject())
    {
    }

    /// <summary>
    /// The JSON object that holds the DTO's properties; never null.
    /// </summary>
    public JObject Data { get; }

    /// <summary>
    /// Gets the collection of available property keys in this dynamic DTO
    /// </summary>
    [JsonIgnore]
    public IEnumerable<string> Keys
    {
        get
        {
            // Names come back with their stored casing, even though lookups ignore case.
            var keys = Data.Properties().Select(i => i.Name);
            foreach (var key in keys)
                yield return key;
        }
    }

    /// <summary>
    /// Gets or sets a property value by key. Setting a null value removes the property from the DTO
    /// </summary>
    [JsonIgnore]
    public JToken this[string key]
    {
        get
        {
            // Lookup ignores case, so "name" finds a stored "Name"; a missing key returns a JSON
            // null token rather than null.
            if (Data.TryGetValue(key, StringComparison.OrdinalIgnoreCase, out var result))
                return result;
            return JValue.CreateNull();
        }
        set
        {
            // Removal ignores case as lookup does, so setting "name" replaces a stored "Name".
            Data.Property(key, StringComparison.OrdinalIgnoreCase)?.Remove();

            // Assigning null only removes the key, which is how properties are deleted.
            if (value != null)
            {
                Data.Add(key, value);
            }
        }
    }

    /// <summary>
    /// Retrieves the version of the DTO which is used for cache invalidation.
    /// </summary>
    /// <returns>
    /// The current version of the DTO. If the DtoVersion is explicitly assigned, that value will be returned.
    /// Otherwise, the default version (1.0) is returned.
    /// </returns>
    public Version GetDtoVersion()
    {
        // Only a string token that parses, such as "2.1", counts; numbers, malformed strings or a
        // missing field fall back to 1.0.
        if (Data.TryGetValue(nameof(Version), StringComparison.OrdinalIgnoreCase, out var dtoVersionToken))
            if(dtoVersionToken.Type == JTokenType.String)
                if (Version.TryParse(dtoVersionToken.ToString(), out var dtoVersion))
                    return dtoVersion;
            
        return new Version(1, 0);
    }
}
