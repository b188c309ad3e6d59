/*
 * Builds three read-only lookup tables once at construction, using reflection over every loaded
 * assembly. CacheMatrix maps a primary entity type to the types its cacheable methods return.
 * MasterCacheMatrix maps an attached entity type to the primary types whose cached types have a
 * master key. KeyFetcherMatrix maps an entity type to the fetchers that declare it. The
 * public-method scan runs once and feeds the first two tables, which must be built in order
 * because the master table reads CacheMatrix.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Reflection;
using Weltetor.Wildcat.Domain.Abstractions.Extensions;
using Weltetor.Wildcat.Domain.Abstractions.Services;
using Weltetor.Wildcat.Domain.Abstractions.Services.Cache;
using Serilog;

namespace Wildcat.Cache.Services;

public class CacheMatrixService : ICacheMatrixService
{
    private readonly ILogger _logger;

    public CacheMatrixService(IEnumerable<ICacheKeyFetcher> cacheKeyFetchers, ILogger logger)
    {
        _logger = logger;

        _logger.Information("Starting to initiate cache matrix service.");
        var stopwatch = Stopwatch.StartNew();


        // GetMethods returns public methods only, including inherited ones, so a base-class method
        // is found once per derived type; the HashSets below absorb those repeats.
        var cacheableMethods = AppDomain.CurrentDomain.GetAssemblies()
            .SelectMany(a => a.GetTypes())
            .SelectMany(t => t.GetMethods())
            .Where(t => t.GetCacheableMethodAttribute() != null)
            .ToArray();

        PopulateCacheMatrix(cacheableMethods);
        // Must run after PopulateCacheMatrix, because it reads CacheMatrix, which is still null
        // before that.
        PopulateMasterCacheMatrix(cacheableMethods);
        PopulateKeyFetcherMatrix(cacheKeyFetchers);

        stopwatch.Stop();
        _logger.Information("Finished initiating cache matrix service in {ElapsedMilliseconds}ms.",
            stopwatch.ElapsedMilliseconds);
    }

    /// <summary>
    /// These properties are assigned only by the Populate methods; the dictionaries are read-only
    /// wrappers, but each HashSet inside them can still be modified.
    /// </summary>
    public IReadOnlyDictionary<Type, HashSet<Type>>
        MasterCacheMatrix { get; private set; }

    public IReadOnlyDictionary<Type, HashSet<Type>>
        CacheMatrix { get; private set; }

    public IReadOnlyDictionary<Type, ICacheKeyFetcher[]>
        KeyFetcherMatrix { get; private set; }

    private void PopulateCacheMatrix(MethodInfo[] cacheableMethods)
    {
        _logger.Information("Starting to populate cache matrix.");
        var stopwatch = Stopwatch.StartNew();
        var dic = new Dictionary<Type, HashSet<Type>>();

        foreach (var method in cacheableMethods)
        {
            var attribute = method.GetCacheableMethodAttribute();
            if (attribute != null)
            {
                var cachedType = attribute.CachedType;
                Type type;
                // Only List<T> is unwrapped: a CachedType of List<Order> records Order, while an
                // array or IEnumerable<Order> is recorded as given.
                if (cachedType.IsGenericType && cachedType.GetGenericTypeDefinition() == typeof(List<>))
                {
                    type = cachedType.GenericTypeArguments[0];
                }
                else
                {
                    type = cachedType;
                }

                // Methods sharing a primary type merge into one set: two methods with primary
                // Customer that cache Order and List<Invoice> give Customer → {Order, Invoice}.
                if (dic.TryGetValue(attribute.PrimaryEntityType, out var hashSet))
                {
                    hashSet.Add(type);
                }
                else
                {
                    dic.Add(attribute.PrimaryEntityType, [type]);
                }
            }
        }

        CacheMatrix = new ReadOnlyDictionary<Type, HashSet<Type>>(dic);
        stopwatch.Stop();
        _logger.Information("Finished populating cache matrix in {ElapsedMilliseconds}ms.",
            stopwatch.ElapsedMilliseconds);
    }

    private void PopulateMasterCacheMatrix(MethodInfo[] cacheableMethods)
    {
        _logger.Information("Starting to populate master cache matrix.");
        var stopwatch = Stopwatch.StartNew();
        var dic = new Dictionary<Type, HashSet<Type>>();

        foreach (var method in cacheableMethods)
        {
            var attribute = method.GetCacheableMethodAttribute();
            if (attribute != null)
            {
                foreach (var attachedType in attribute.AttachedEntityTypes)
                {
                    // This reads every cached type recorded for the primary type across all
                    // methods, not only the type cached by the current method.
                    if (CacheMatrix.TryGetValue(attribute.PrimaryEntityType, out var types))
                    {
                        foreach (var type in types)
                        {
                            var databaseAttribute = type.GetDatabaseAttributeByType();

                            // Cached types without a database attribute or with an empty MasterKey
                            // are skipped. If the attached type is Address, the primary type is
                            // Customer, and the cached type Order has a MasterKey, the result is
                            // Address → {Customer}. The HashSet keeps Customer once even if
                            // several cached types qualify.
                            if (string.IsNullOrEmpty(databaseAttribute?.MasterKey))
                            {
                                continue;
                            }

                            if (dic.TryGetValue(attachedType, out var hashSet))
                            {
                                hashSet.Add(attribute.PrimaryEntityType);
                            }
                            else
                            {
                                dic.Add(attachedType,
                                    [attribute.PrimaryEntityType]);
                            }
                        }
                    }
                }
            }
        }

        MasterCacheMatrix = new ReadOnlyDictionary<Type, HashSet<Type>>(dic);
        stopwatch.Stop();
        _logger.Information("Finished populating master cache matrix in {ElapsedMilliseconds}ms.",
            stopwatch.ElapsedMilliseconds);
    }

    private void PopulateKeyFetcherMatrix(IEnumerable<ICacheKeyFetcher> cacheKeyFetchers)
    {
        _logger.Information("Starting to populate key fetcher matrix.");
        var stopwatch = Stopwatch.StartNew();
        var keyFetcherMatrix = new Dictionary<Type, ICacheKeyFetcher[]>();

        foreach (var cacheKeyFetcher in cacheKeyFetchers)
        {
            cacheKeyFetcher.GetEntityTypes().ToList().ForEach(type =>
            {
                if (keyFetcherMatrix.TryGetValue(type, out var value))
                {
                    // Union drops a fetcher already in the array, so a fetcher that lists one type
                    // twice appears once, and fetchers keep the order in which they were injected.
                    value = value.Union(new ICacheKeyFetcher[] { cacheKeyFetcher }).ToArray();
                    keyFetcherMatrix[type] = value;
                }
                else
                {
                    keyFetcherMatrix.Add(type, [cacheKeyFetcher]);
                }
            });
        }

        KeyFetcherMatrix = new ReadOnlyDictionary<Type, ICacheKeyFetcher[]>(keyFetcherMatrix);
        _logger.Information("Finished populating key fetcher matrix in {ElapsedMilliseconds}ms.",
            stopwatch.ElapsedMilliseconds);
    }
}
