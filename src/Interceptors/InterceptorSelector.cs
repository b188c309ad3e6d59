/*
 * Decides which cache interceptor handles a proxied call, based on the CacheableMethodAttribute
 * found on the method of the proxied type. A method without the attribute gets an empty array, so
 * the call goes straight to the target. A method with the attribute must resolve to at least one
 * registered interceptor, or the selection throws.
 */
using Weltetor.Wildcat.Domain.Abstractions.Dtos;
using Weltetor.Wildcat.Domain.Abstractions.Models;
using Castle.DynamicProxy;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Wildcat.Cache.Attributes;

namespace Wildcat.Cache.Interceptors;
public class InterceptorSelector : IInterceptorSelector
{
    public IInterceptor[] SelectInterceptors(Type type, MethodInfo method, IInterceptor[] interceptors)
    {
        IInterceptor[] result = [];

        var methodParameters = method.GetParameters().Select(p => p.ParameterType).ToArray();
        // The method is looked up on type by name and parameter types, so the attribute is read
        // from that type's declaration. If no such public method exists, the result is null and no
        // interceptor is chosen.
        var methodInfo = type.GetRuntimeMethod(method.Name, methodParameters);
        var cacheableMethodAttribute = methodInfo?.GetCustomAttribute<CacheableMethodAttribute>();

        if (cacheableMethodAttribute != null)
        {
            var outputType = cacheableMethodAttribute.OutputType;
            var cachedType = cacheableMethodAttribute.CachedType;

            // Checks run in order and the first match wins. For example, an IEntity output whose
            // cached type is an ICacheableDto still goes to EntityInterceptor, not
            // CacheableDtoInterceptor.
            if (outputType.GetInterfaces().Contains(typeof(IEntity)))
            {
                result = interceptors.OfType<EntityInterceptor>().ToArray();
            }
            else if (outputType.IsGenericType && outputType.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                result = interceptors.OfType<DictionaryInterceptor>().ToArray();
            }
            else if (cachedType.GetInterfaces().Contains(typeof(ICacheableDto)))
            {
                result = interceptors.OfType<CacheableDtoInterceptor>().ToArray();
            }
            else if (cachedType.IsGenericType && cachedType.GetGenericTypeDefinition() == typeof(List<>))
            {
                result = interceptors.OfType<ListInterceptor>().ToArray();
            }

            // This also throws when a branch matched but no interceptor of that class was
            // registered.
            if (result.Length == 0)
            {
                throw new InvalidOperationException("No interceptors found for the method.");
            }
        }

        return result;
    }
}
