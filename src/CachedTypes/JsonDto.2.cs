using Weltetor.Wildcat.Domain.Abstractions.Dtos;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Wildcat.Cache.CachedTypes;

/// <summary>
/// Holds arbitrary JSON and reports its format version from its own "Version" field.
/// </summary>
public class JsonDto : IVersionableDto {
    [JsonConstructor]
    public JsonDto(JObject data) {
        // A null payload becomes an empty object, so Data is never null.
        Data = data ?? new JObject();
    }

    public JsonDto() : this(new JObject()) { }

    public JObject Data { get; }

    [JsonIgnore]
    public IEnumerable<string> Keys {
        get {
            foreach (var key in Data.Properties().Select(i => i.Name)) {
                yield return key;
            }
        }
    }

    [JsonIgnore]
    public JToken this[string key] {
        // Lookup ignores case, and a missing key yields a JSON null token rather than an
        // exception.
        get {
            if (Data.TryGetValue(key, StringComparison.OrdinalIgnoreCase, out var result)) {
                return result;
            }
            return JValue.CreateNull();
        }
        set {
            if (Data.ContainsKey(key)) {
                Data.Remove(key);
            }

            // Assigning null only removes the key.
            if (value is not null) {
                Data.Add(key, value);
            }
        }
    }

    public Version GetDtoVersion() {
        // Only a string token is parsed: "2.1" gives 2.1, while a numeric 2.1 or a missing field
        // gives 1.0.
        if (Data.TryGetValue("Version", StringComparison.OrdinalIgnoreCase, out var versionVal) &&
            versionVal.Type == JTokenType.String &&
            Version.TryParse(versionVal.ToString(), out var version)) {
            return version;
        }

        return new Version(1, 0);
    }
}
