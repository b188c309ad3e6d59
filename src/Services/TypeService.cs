/*
 * Lists every type of every assembly loaded in the current app domain, rebuilt on each call.
 */
using Weltetor.Wildcat.Domain.Abstractions.Services;

namespace Wildcat.Cache.Services;

public class TypeService : ITypeService
{
    public IReadOnlyList<Type> GetLoadedTypes()
    {
        return AppDomain.CurrentDomain.GetAssemblies()
            .SelectMany(assembly => assembly.GetTypes())
            .ToList();
    }
}
