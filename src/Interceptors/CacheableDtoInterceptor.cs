using Weltetor.Wildcat.Domain.Abstractions.Databases;
using Weltetor.Wildcat.Domain.Abstractions.Dtos;
using Weltetor.Wildcat.Domain.Abstractions.Extensions;
using Weltetor.Wildcat.Domain.Abstractions.Services.Cache;
using Weltetor.Wildcat.Domain.Abstractions.Services.Cache.CacheDatabase;
using Castle.DynamicProxy;
using Serilog;
using Wildcat.Cache.Attributes;
using Wildcat.Cache.Exceptions;

namespace Wildcat.Cache.Interceptors;

/// <summary>
/// Caches methods whose CachedType is an ICacheableDto with a Redis database attribute, converting
/// between the cached and output types.
/// </summary>
public class CacheableDtoInterceptor : BaseInterceptor, IInterceptor
{
	private readonly ICacheKeyService _cacheKeyService;
	
	public CacheableDtoInterceptor(ILogger logger, ICacheDatabase cacheDatabase, ICacheKeyService cacheKeyService) : base(logger, cacheDatabase)
	{
		_cacheKeyService = cacheKeyService;
	}
	
	public void Intercept(IInvocation invocation)
	{
		ExecuteWithErrorHandling(() =>
		{
			// grab cancellation token from parameters if available
			var cancellationToken = CancellationToken.None;
			// Only the first CancellationToken argument is used; none present means calls cannot
			// be cancelled.
			var potential = invocation.Arguments.FirstOrDefault(a => a is CancellationToken);
			if (potential is CancellationToken token) cancellationToken = token;

			// cache attribute
			var cacheAttribute = GetCacheMethodAttribute(invocation);
			
			// CachedType must implement ICacheableDto for caching
			if (!cacheAttribute.CachedType.GetInterfaces().Contains(typeof(ICacheableDto)))
				throw new CacheException($"Cached type {cacheAttribute.CachedType.Name} must implement {nameof(ICacheableDto)} for {nameof(CacheableDtoInterceptor)}.");
			
			// cache attribute database properties
			if (cacheAttribute.CachedType.GetDatabaseAttributeByType(DatabaseType.Redis) is not
				DatabaseModelPropertiesAttribute databaseModelProperties)
				throw new CacheException($"Cached type {cacheAttribute.CachedType.Name} must have a {nameof(DatabaseModelPropertiesAttribute)} with {nameof(DatabaseType.Redis)} for {nameof(CacheableDtoInterceptor)}.");
			
			// create output model object and cached dto object
			var outputItem = (dynamic?)Activator.CreateInstance(cacheAttribute.OutputType, nonPublic: true);
			// Instances are created only so dynamic dispatch can pick TOutput and TCached for
			// InterceptMethod; their values are replaced, so both types need a parameterless
			// constructor.
			var cachedItem = (dynamic?)Activator.CreateInstance(cacheAttribute.CachedType, nonPublic: true);

			return InterceptMethod(invocation, outputItem, cachedItem, cacheAttribute, cancellationToken);
		}, invocation);
	}

	private async Task<TOutput?> InterceptMethod<TOutput, TCached>(IInvocation invocation, TOutput? outputItem, TCached? cachedItem,
		CacheableMethodAttribute cacheAttribute, CancellationToken cancellationToken)
		where TOutput : class
		where TCached : ICacheableDto
	{
		var outputType = cacheAttribute.OutputType;

		// Already validated in Intercept, so the null-forgiving operator holds here.
		var databaseModelProperties = cacheAttribute.CachedType.GetDatabaseAttributeByType(DatabaseType.Redis)!;
		
		// capture the proceed info so we can proceed with the invocation whenever
		var proceed = invocation.CaptureProceedInfo();

		// The key is built from the attribute template and the call's arguments, so different
		// arguments map to different entries.
		var cacheKey = await _cacheKeyService.GenerateKeyAsync(cacheAttribute.Key, invocation.Arguments, cacheAttribute.CachedType, cancellationToken);

		//
		// cache check
		//

		cachedItem = await GetFromCache<TCached>(cacheKey, cacheAttribute, databaseModelProperties, cancellationToken);

		if (cachedItem != null)
		{
			// if our types match then we can just return the cache item - this is for dto -> dto requests
			if (outputType == cacheAttribute.CachedType)
			{
				outputItem = cachedItem as TOutput;
			}
			// otherwise we need to turn what we cached into the output type
			else
			{
				// A different output type must have a constructor taking the cached DTO.
				outputItem = (TOutput?)Activator.CreateInstance(cacheAttribute.OutputType, cachedItem);
			}

			// if the cached item is valid we log data retrieved from cache
			LogTimer(invocation);
			return outputItem;
		}

		//
		// database check
		//

		outputItem = await GetFromDatabase<TOutput>(proceed, invocation);

		// if we cannot get the item from the database we do not need to do anything
		if (outputItem == null)
		{
			// Misses are not cached, so every lookup of a missing item reaches the database.
			return null;
		}

		// if the output is already a cacheable dto use it directly, otherwise we need to convert dtoable object to TCached (dto)
		if (outputItem is not ICacheableDto itemToCache)
		{
			// Otherwise CachedType needs a constructor taking the output item.
			itemToCache = (ICacheableDto)Activator.CreateInstance(cacheAttribute.CachedType, outputItem)!;
		}

		await AddToCache(itemToCache, cacheKey, cacheAttribute, databaseModelProperties, cancellationToken);

		LogTimer(invocation, SourceType.Database);
		return outputItem;
	}
}
