using System.Diagnostics;
using System.Reflection;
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
/// Shared plumbing for cache interceptors: error fallback to the target method, attribute lookup,
/// cache reads and writes, and timing logs.
/// </summary>
public abstract class BaseInterceptor
{
	protected readonly ICacheDatabase CacheDatabase;
	private readonly ILogger _logger;
	/// <summary>
	/// One timer for each intercepted call, which flows with that call, so overlapping calls on one
	/// instance keep their own; set in ExecuteWithErrorHandling before LogTimer reads it.
	/// </summary>
	private readonly AsyncLocal<Stopwatch> _stopwatch = new();

	protected BaseInterceptor(ILogger logger, ICacheDatabase cacheDatabase)
	{
		CacheDatabase = cacheDatabase;
		_logger = logger;
	}

	/// <summary>
	/// Runs the cache path and stores its result as the invocation return value; any exception
	/// thrown synchronously by the call is logged and the real method runs instead.
	/// </summary>
	protected void ExecuteWithErrorHandling(Func<object> call, IInvocation invocation)
	{
		try
		{
			// used to log timing
			_stopwatch.Value = new Stopwatch();
			_stopwatch.Value.Start();

			// For async cache paths the returned task is assigned as is, so faults raised after
			// the first await surface to the caller rather than reaching this catch.
			invocation.ReturnValue = call.Invoke();
		}
		catch (Exception ex)
		{
			_logger.Debug("{Interceptor}: {Namespace}.{Method} failed", GetType().Name, invocation.TargetType.FullName,
				invocation.Method.Name);
			_logger.Error(ex, "Cache interceptor threw an error.");

			// an error occurred, go to database
			invocation.Proceed();
		}
	}

	//
	// cache attribute related methods
	//

	protected CacheableMethodAttribute? GetCacheMethodAttribute(IInvocation invocation)
	{
		// Prefers the target class method so attributes placed on the implementation are found,
		// not only those on the interface.
		var methodInfo = invocation.MethodInvocationTarget ?? invocation.Method;

		return Attribute.GetCustomAttribute(methodInfo, typeof(CacheableMethodAttribute)) as CacheableMethodAttribute;
	}


	//
	// cache related methods
	//

	protected virtual async Task<TCached?> GetFromCache<TCached>(string cacheKey, CacheableMethodAttribute cacheAttribute,
		DatabaseModelPropertiesAttribute databaseModelProperties, CancellationToken cancellationToken)
		where TCached : ICacheableDto
	{
		TCached? cachedItem;

		// Hash mode keeps items as fields under one key, with the lifetime applied to the hash
		// rather than to each field.
		if (cacheAttribute.IsHashset)
		{
			var hashSet = await CacheDatabase.HashSetAsync(cacheKey,
				databaseModelProperties.GetTimeToLive(), cancellationToken);

			// the key of the type is used as the hashkey
			cachedItem = await hashSet.GetDtoAsync<TCached>(cacheAttribute.DtoKey, databaseModelProperties.GetVersion(), cancellationToken);
		}
		else
		{
			// the key passed is the full key
			cachedItem = await CacheDatabase.GetDtoAsync<TCached>(cacheKey, databaseModelProperties.GetVersion(), cancellationToken);
		}

		return cachedItem;
	}

	/// <summary>
	/// Proceed must run before reading ReturnValue; the cast only holds when the intercepted method
	/// returns Task&lt;TOutput?&gt;.
	/// </summary>
	protected virtual async Task<TOutput?> GetFromDatabase<TOutput>(IInvocationProceedInfo proceed, IInvocation invocation)
	{
		proceed.Invoke();

		// db item returned
		return await (Task<TOutput?>)invocation.ReturnValue;
	}

	/// <summary>
	/// Converts <see cref="IDtoable{TDto}"/> into an object for caching and then adds it to the cache.
	/// </summary>
	/// <param name="dtoableItem">The database item or database list to cache.</param>
	/// <param name="cacheKey">The cache key to use when caching the database item.</param>
	/// <param name="cacheAttribute">The cache properties attribute with the caching settings.</param>
	/// <param name="databaseModelProperties">The database properties to read TimeToLive and Version from.</param>
	protected virtual async Task AddToCache<TDto>(IDtoable<TDto> dtoableItem, string cacheKey,
		CacheableMethodAttribute cacheAttribute, DatabaseModelPropertiesAttribute databaseModelProperties,
		CancellationToken cancellationToken)
		where TDto : Dto<TDto>, ICacheableDto
	{
		// The cast relies on TDto being constrained to ICacheableDto; it selects the non-generic
		// overload below.
		var itemToCache = (ICacheableDto)dtoableItem.CreateDto();
		await AddToCache(itemToCache, cacheKey, cacheAttribute, databaseModelProperties, cancellationToken);
	}

	/// <summary>
	/// Adds the database item provided to the cache.
	/// </summary>
	/// <param name="itemToCache">The DTO object to cache.</param>
	/// <param name="cacheKey">The cache key to use when caching the database item.</param>
	/// <param name="cacheAttribute">The cache properties attribute with the caching settings.</param>
	/// <param name="databaseModelProperties">The database properties to read TimeToLive and Version from.</param>
	protected virtual async Task AddToCache(ICacheableDto itemToCache, string cacheKey,
		CacheableMethodAttribute cacheAttribute, DatabaseModelPropertiesAttribute databaseModelProperties,
		CancellationToken cancellationToken)
	{
		// Reads use DtoKey as the hash field while writes here use the cached type name, so both
		// must agree for hash hits.
		if (cacheAttribute.IsHashset)
		{
			var hashSet = await CacheDatabase.HashSetAsync(cacheKey,
				databaseModelProperties.GetTimeToLive(), cancellationToken);

			// the key of the type is used as the hashkey
			await hashSet.SetDtoAsync(cacheAttribute.CachedType.Name, itemToCache, cancellationToken);
		}
		else
		{
			// the key passed is the full key
			await CacheDatabase.SetDtoAsync(cacheKey, itemToCache, databaseModelProperties.GetTimeToLive(), true, cancellationToken);
		}
	}

	/// <summary>
	/// Both helpers cast the reflected result, so the target method must return exactly the
	/// requested task type.
	/// </summary>
	protected Task<List<TOutput>> GetListFromChangeTracker<TOutput>(IInvocation invocation)
	{
		return (Task<List<TOutput>>)GetFromChangeTracker(invocation);
	}

	protected Task<TOutput> GetFromChangeTracker<TOutput>(IInvocation invocation)
	{
		return (Task<TOutput>)GetFromChangeTracker(invocation);
	}

	//
	// misc methods
	//

	protected void LogTimer(IInvocation invocation, SourceType sourceType = SourceType.Cache)
	{
		// Assumes ExecuteWithErrorHandling has already created and started the timer; called
		// before that, the timer is null.
		_stopwatch.Value!.Stop();

		var source = sourceType.GetDisplayName();

		_logger.Debug("{Interceptor}: {Namespace}.{Method} {Source} took {TotalMilliseconds} ms.", GetType().Name,
			invocation.TargetType.FullName, invocation.Method.Name, source, _stopwatch.Value.ElapsedMilliseconds);
	}

	//
	// private methods
	//

	private object? GetFromChangeTracker(IInvocation invocation)
	{
		// use change tracker value for useLocal param instead of provided value
		var useLocalParameterIndex = Array.FindIndex(invocation.MethodInvocationTarget.GetParameters(),
			p => p.Name == "useLocal");

		// Repository methods without a useLocal parameter cannot be rerouted to the change
		// tracker, so this is treated as a configuration error.
		if (useLocalParameterIndex == -1)
		{
			throw new CacheException("useLocal parameter required for repository methods.");
		}

		// Arguments are cloned so forcing useLocal to true does not alter the caller's invocation
		// arguments.
		var parameters = (object[])invocation.Arguments.Clone();
		if (parameters[useLocalParameterIndex] is bool useLocalParameter)
		{
			if (!useLocalParameter)
			{
				parameters[useLocalParameterIndex] = true;
			}
		}

		// Invokes the target directly through reflection, bypassing the proxy so this interceptor
		// is not re-entered.
		return invocation.Method.Invoke(invocation.InvocationTarget, parameters);
	}
}
