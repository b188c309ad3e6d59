// Stand-in for the maker's abstractions package: lookups of database attributes, versions and display names.
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using Weltetor.Wildcat.Domain.Abstractions.Databases;

namespace Weltetor.Wildcat.Domain.Abstractions.Extensions;

public static class TypeExtensions
{
    /// <summary>
    /// The first attribute sharing a flag with the database type, or null.
    /// </summary>
    public static DatabaseModelPropertiesAttribute? GetDatabaseAttributeByType(this Type type, DatabaseType databaseType)
    {
        return type.GetCustomAttributes<DatabaseModelPropertiesAttribute>()
            .FirstOrDefault(attribute => (attribute.DatabaseType & databaseType) != 0);
    }

    public static DatabaseModelPropertiesAttribute? GetDatabaseAttributeByType(this Type type)
    {
        return type.GetCustomAttributes<DatabaseModelPropertiesAttribute>().FirstOrDefault();
    }

    /// <summary>
    /// The highest version among the type's database attributes; 1.0 where it has none.
    /// </summary>
    public static Version GetHighestDatabaseVersion(this Type type)
    {
        return type.GetCustomAttributes<DatabaseModelPropertiesAttribute>()
            .Select(attribute => attribute.GetVersion())
            .DefaultIfEmpty(new Version(1, 0))
            .Max()!;
    }

    /// <summary>
    /// The name of the member's [Display] attribute, else the member's own name.
    /// </summary>
    public static string GetDisplayName(this Enum value)
    {
        return value.GetType().GetField(value.ToString())?.GetCustomAttribute<DisplayAttribute>()?.GetName()
               ?? value.ToString();
    }
}
