/*
 * Checks the Redis cache against a live server: each test builds a container through Caller, uses
 * the library's API, and then checks the raw keys through Caller.Redis at container.RootKey() plus
 * the key. Containers built separately do not see each other's keys, as the delete test checks,
 * and the tests assume OrderDto values compare by value when Assert.Equal matches a read-back DTO.
 */
using Autofac;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StackExchange.Redis;
using Weltetor.Wildcat.Domain.Abstractions.Services;
using Weltetor.Wildcat.Domain.Abstractions.Services.Cache.CacheDatabase;
using Wildcat.Cache.CachedTypes;
using Wildcat.Cache.Models;
using Wildcat.Cache.Redis;
using Wildcat.Cache.Redis.EndpointCache;
using Xunit;

namespace Wildcat.Cache.Tests;

public class CacheDatabaseTests
{
    /// <summary>
    /// The version OrderDto entries are stored under; reading under 1.0 gives null.
    /// </summary>
    private static readonly Version OrderVersion = new(2, 0);

    private static OrderDto Dto(int id) => new() { Id = id, Customer = "ann" };

    [Theory]
    [InlineData("Production", "Production")]
    [InlineData("Development", null)]
    public async Task Setup_RootsKeysAtEnvironmentOrMachine_AndServiceGroup(string environment, string? prefix)
    {
        using var container = Caller.Build(environment);
        var group = container.Resolve<IEnvironmentService>().ServiceGroupName;

        await container.Resolve<ICacheDatabase>().SetDtoAsync("order", Dto(1), null, true);

        // For Development the expected prefix is null, so the key is rooted at the machine name,
        // as in "{MachineName}:{group}:order".
        Assert.True(await Caller.Redis.KeyExistsAsync($"{prefix ?? Environment.MachineName}:{group}:order"));
    }

    [Fact]
    public async Task KeyService_FillsTemplates_AndAddsCollectionAndMasterKeyPrefixes()
    {
        using var container = Caller.Build();
        var keys = container.Resolve<ICacheKeyService>();

        // Traced: null becomes "null", the array {1,2,3} becomes "1-2-3", and "x y.z" becomes
        // "x_y_z"; typeof(object) carries no attribute, so no prefix is added.
        Assert.Equal("a:null:1-2-3:x_y_z", await keys.GenerateKeyAsync("a:{0}:{1}:{2}",
            [null!, new[] { 1, 2, 3 }, "x y.z"], typeof(object), default));
        // The extra argument true has no placeholder and is dropped; OrderDto's keys get the
        // "orders:" prefix.
        Assert.Equal("orders:order:5", await keys.GenerateKeyAsync("order:{0}", [5, true], typeof(OrderDto), default));

        var productKey = await keys.GenerateKeyAsync("product:{0}", [5], typeof(ProductDto), default);
        var guid = await (await container.Resolve<ICacheDatabase>().HashSetAsync("MasterCacheKeys")).GetAsync("Products");
        // ProductDto's keys carry "MK:" and the GUID stored in the MasterCacheKeys hash under
        // "Products"; the repeated call checks that the GUID stays the same.
        Assert.Equal($"products:MK:{guid}:product:5", productKey);
        Assert.Equal(productKey, await keys.GenerateKeyAsync("product:{0}", [5], typeof(ProductDto), default));

        var byId = await keys.GenerateKeysAsync<int>("order:{0}", [new List<int> { 1, 2 }, "x"], typeof(OrderDto), default);
        // The list argument yields one key per element, keyed by that element; "x" fills no
        // placeholder.
        Assert.Equal(["orders:order:1", "orders:order:2"], byId.Values);
    }

    [Fact]
    public async Task Dtos_AreReadBackOnlyUnderTheirVersion_AndExpire()
    {
        using var container = Caller.Build();
        var cache = container.Resolve<ICacheDatabase>();

        Assert.True(await cache.SetDtoAsync("order", Dto(1), TimeSpan.FromSeconds(60), true));
        // replaceIfExists false leaves Dto(1) in place, and the call reports false.
        Assert.False(await cache.SetDtoAsync("order", Dto(2), null, replaceIfExists: false));

        Assert.Equal(Dto(1), await cache.GetDtoAsync<OrderDto>("order", OrderVersion));
        Assert.Null(await cache.GetDtoAsync<OrderDto>("order", new Version(1, 0)));
        Assert.Null(await cache.GetDtoAsync<OrderDto>("absent", OrderVersion));
        // The range 50 to 60 leaves room for the seconds that pass after the 60-second write.
        Assert.InRange((await Caller.Redis.KeyTimeToLiveAsync(container.RootKey() + "order"))!.Value.TotalSeconds, 50, 60);
    }

    [Fact]
    public async Task HashSet_KeepsDtosFieldsGuidsAndCounters_AndRestartsItsTimeToLive()
    {
        using var container = Caller.Build();
        var hash = await container.Resolve<ICacheDatabase>().HashSetAsync("hash", TimeSpan.FromSeconds(60));

        await hash.SetDtoAsync("one", Dto(1));
        await hash.SetDtoListAsync("many", [Dto(1), Dto(2)]);
        Assert.Equal(Dto(1), await hash.GetDtoAsync<OrderDto>("one", OrderVersion));
        Assert.Null(await hash.GetDtoAsync<OrderDto>("one", new Version(1, 0)));
        Assert.Equal([Dto(1), Dto(2)], await hash.GetDtoListAsync<OrderDto>("many", OrderVersion));
        Assert.Null(await hash.GetDtoListAsync<OrderDto>("many", new Version(1, 0)));

        Assert.Null(await hash.GetAsync("field"));
        Assert.False(await hash.IsExistAsync("field"));
        await hash.SetAsync("field", 5, true);
        await hash.SetAsync("field", 6, replaceIfExists: false);
        // The second write used NotExists, so 5 is kept.
        Assert.Equal("5", await hash.GetAsync("field"));

        var guid = await hash.GenerateGuid("master");
        Assert.Equal(guid, await hash.GenerateGuid("master"));
        Assert.NotEqual(guid, await hash.RegenerateGuid("master"));

        var key = container.RootKey() + "hash";
        // The expiry is shortened by hand; the two writes that follow must bring it back near 60
        // seconds.
        await Caller.Redis.KeyExpireAsync(key, TimeSpan.FromSeconds(5));
        Assert.Equal(6, await hash.IncrementAsync("field"));
        // "5" incremented gives 6, and a missing field decremented gives -1.
        Assert.Equal(-1, await hash.DecrementAsync("missing"));
        Assert.InRange((await Caller.Redis.KeyTimeToLiveAsync(key))!.Value.TotalSeconds, 50, 60);
    }

    [Fact]
    public async Task DtoList_AddsReadsPushesPopsQueuesSetsDeletesAndTrims()
    {
        using var container = Caller.Build();
        var list = await container.Resolve<ICacheDatabase>().DtoListAsync<OrderDto>("list", TimeSpan.FromSeconds(60));

        Assert.Equal(3, await list.AddAsync([Dto(1), Dto(2), Dto(3)]));
        Assert.Equal(4, await list.PushAsync(Dto(0)));
        Assert.Equal(5, await list.EnqueueAsync(Dto(4)));
        // Traced: Add gives 1,2,3, Push puts 0 at the front, and Enqueue puts 4 at the back.
        Assert.Equal([0, 1, 2, 3, 4], (await list.GetAllAsync()).Select(o => o.Id));
        Assert.Equal(0, (await list.PopAsync()).Id);
        // Pop and Dequeue both take from the front: 0, then 1, leaving 2,3,4.
        Assert.Equal(1, (await list.DequeueAsync()).Id);
        Assert.True(await list.SetAsync(Dto(9), 0));
        // Index 10 is past the end, so the set reports false instead of throwing.
        Assert.False(await list.SetAsync(Dto(9), 10));
        Assert.Equal(9, (await list.GetAsync(0)).Id);
        // After setting index 0 the list is 9,3,4, and deleting index 1 returns 3.
        Assert.Equal(3, (await list.DeleteAsync(1)).Id);
        Assert.Equal([9, 4], await list.Select(o => o.Id).ToListAsync());

        await list.AddAsync([Dto(5), Dto(6)]);
        // 9,4,5,6 trimmed at the start to length 3 keeps the last three, 4,5,6; -1 in GetSpanAsync
        // means the last element.
        await list.TrimStartAsync(3);
        Assert.Equal([4, 5, 6], (await list.GetSpanAsync(0, -1)).Select(o => o.Id));
        // Trimming the end to length 1 keeps only the first element, 4.
        await list.TrimEndAsync(1);
        Assert.Equal(4, (await list.GetAsync(0)).Id);
        Assert.Equal(1, await list.GetLengthAsync());
        Assert.True((await Caller.Redis.KeyTimeToLiveAsync(container.RootKey() + "list")).HasValue);

        await list.ClearAsync();
        // Pop on an empty list returns null instead of throwing.
        Assert.Null(await list.PopAsync());
    }

    [Fact]
    public async Task RedisListDictionaryAndKeyMetaData_WorkOnRootedKeys()
    {
        using var container = Caller.Build();
        var cache = (RedisCacheDatabase)container.Resolve<ICacheDatabase>();

        var list = await cache.ListAsync("names", TimeSpan.FromSeconds(60));
        list.Add("a");
        list.Add("b");
        list.Add("c");
        list[0] = "z";
        Assert.True(list.Remove("b"));
        Assert.Equal((2, 1, CacheKeyTypes.List), (list.Count, list.IndexOf("c"), list.KeyType));
        Assert.Equal(["z", "c"], list);
        Assert.True(list.Exists && list.ExpireTime.HasValue);
        // An index past the end reads as null.
        Assert.Null(list[5]);

        var dictionary = await cache.DictionaryAsync("ages");
        dictionary.Add("ann", "30");
        dictionary["bob"] = "40";
        // Assigning null removes the field, so only "ann" is left in Keys.
        dictionary["bob"] = null!;
        Assert.Null(dictionary["bob"]);
        Assert.Equal(["ann"], dictionary.Keys);
        Assert.True(dictionary.TryGetValue("ann", out var age) && age == "30");
        Assert.Equal((1, CacheKeyTypes.Dictionary), (dictionary.Count, dictionary.KeyType));

        var metadata = await cache.KeyMetadataAsync("ages");
        // The dictionary is stored as a Redis hash and the string list as a Redis list; after
        // DeleteAsync the key reads as None.
        Assert.Equal((CacheKeyTypes.Hash, container.RootKey() + "ages"), (await metadata.GetTypeAsync(), metadata.FullName));
        Assert.Equal(CacheKeyTypes.List, await (await cache.KeyMetadataAsync("names")).GetTypeAsync());
        await metadata.SetExpireTimeAsync(TimeSpan.FromSeconds(60));
        Assert.NotNull(await metadata.GetExpiryTimeAsync());
        await metadata.DeleteAsync();
        Assert.Equal(CacheKeyTypes.None, await metadata.GetTypeAsync());
    }

    [Fact]
    public async Task CachedInteger_CountsInAHashField()
    {
        using var container = Caller.Build();
        var hash = await container.Resolve<ICacheDatabase>().HashSetAsync("counters");

        var hits = new CachedInteger(hash, "hits");
        // A field that does not exist yet counts as 0.
        Assert.Equal(0, (int)hits);
        hits++;
        hits++;
        hits--;
        // 0, plus 1 twice, minus 1, gives 1.
        Assert.Equal(1L, hits);
        hits.Value = 5;
        // A new instance over the same field reads the 5 written to Redis.
        Assert.Equal(5, (int)new CachedInteger(hash, "hits"));
    }

    [Fact]
    public async Task Containers_WorkAtTheIndexGiven_AndKeepDtoListsLargeCountsAndNamesAsGiven()
    {
        using var container = Caller.Build();
        var cache = (RedisCacheDatabase)container.Resolve<ICacheDatabase>();

        var dtos = await cache.DtoListAsync<OrderDto>("dtos");
        await dtos.AddAsync([Dto(31), Dto(32), Dto(31)]);
        // Index 5 is out of range and gives null.
        Assert.Null(await dtos.DeleteAsync(5));
        // Index 2 removes the later 31 and keeps the first, even though both values are equal.
        Assert.Equal(31, (await dtos.DeleteAsync(2)).Id);
        Assert.Equal([31, 32], (await dtos.GetAllAsync()).Select(o => o.Id));

        var herbs = await cache.ListAsync("herbs");
        foreach (var herb in new[] { "mint", "sage", "mint" })
            herbs.Add(herb);
        // Removes the second "mint" at index 2; the insert then gives mint, dill, sage.
        herbs.RemoveAt(2);
        herbs.Insert(1, "dill");
        Assert.Equal(["mint", "dill", "sage"], herbs);

        var hash = await cache.HashSetAsync("hash");
        await hash.SetAsync("orders", new List<OrderDto> { Dto(1) }, true);
        // A non-DTO object is stored as its JSON text.
        Assert.Equal(Dto(1), JsonConvert.DeserializeObject<List<OrderDto>>((await hash.GetAsync("orders"))!)!.Single());
        new CachedInteger(hash, "views").Value = 3_000_000_000;
        // Three billion is above int.MaxValue, 2,147,483,647, so the value has to be kept as a
        // long.
        Assert.Equal(3_000_000_000, new CachedInteger(hash, "views").Value);

        var json = new JsonDto(JObject.Parse("""{ "Species": "cat" }"""));
        json["species"] = "dog";
        // The indexer matches names regardless of case, so "species" overwrites "Species" instead
        // of adding a second key.
        Assert.Equal(("dog", 1), ((string?)json["Species"], json.Keys.Count()));
    }

    [Fact]
    public async Task Deletes_CountWhatTheyRemove_UnderTheirOwnRootOnly()
    {
        using var container = Caller.Build();
        using var other = Caller.Build();
        var cache = container.Resolve<ICacheDatabase>();
        foreach (var key in new[] { "a", "b", "c", "p:1", "p:2" })
            await cache.SetDtoAsync(key, Dto(1), null, true);
        await other.Resolve<ICacheDatabase>().SetDtoAsync("p:1", Dto(1), null, true);

        Assert.Equal(2, await cache.DeleteByKeys(["a", "b", "absent"], lazy: false));
        Assert.Equal(1, await cache.DeleteByKeys(["c", "absent"], lazy: true));
        Assert.Equal(2, await cache.DeleteByPrefix("p:", false));
        var batch = Caller.Redis.CreateBatch();
        // The 10,000 keys are written straight under the root in one batch, bypassing the cache
        // API.
        var writes = Enumerable.Range(0, 10_000).Select(i => batch.StringSetAsync($"{container.RootKey()}many:{i}", i)).ToList();
        batch.Execute();
        await Task.WhenAll(writes);
        Assert.Equal(10_000, await cache.DeleteByPrefix("many:", false));

        // KEYS over root* must find nothing left: every key written under this root has been
        // deleted.
        Assert.Empty((RedisResult[])(await Caller.Redis.ExecuteAsync("KEYS", container.RootKey() + "*"))!);
        // The other container's p:1 survived the p: prefix delete.
        Assert.NotNull(await other.Resolve<ICacheDatabase>().GetDtoAsync<OrderDto>("p:1", OrderVersion));
    }

    [Fact]
    public async Task RedisExtensions_ScanCountExpireAndDeleteByPattern()
    {
        var db = Caller.Redis;
        // A fresh GUID in the prefix keeps these keys apart from any others on the server.
        var prefix = $"scan-{Guid.NewGuid():N}:";
        for (var i = 0; i < 5; i++)
            await db.StringSetAsync(prefix + i, i);

        Assert.Equal(5, await db.GetCountByPatternAsync(prefix + "*", default));
        Assert.True(await db.Any(prefix + "*", default));
        Assert.False(await db.Any(prefix + "none*", default));

        // [01] matches keys 0 and 1; the GetAllKeys check below expects them gone already, so the
        // expiry takes effect at once.
        await db.ExpireByPatternAsync(prefix + "[01]", default);
        Assert.Equal(2, await db.DeleteByPatternAsync(prefix + "[23]", default));
        Assert.Equal([prefix + "4"], await db.GetAllKeys(prefix + "*").ToListAsync());

        // Where no server answers, a scan given a token retries until the token is cancelled.
        var closed = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        closed.Start();
        var port = ((System.Net.IPEndPoint)closed.LocalEndpoint).Port;
        // The listener is stopped after taking a free port, so nothing answers there.
        closed.Stop();
        var options = ConfigurationOptions.Parse($"{Caller.RedisAddress.Split(':')[0]}:{port},abortConnect=false,connectTimeout=100");
        // abortConnect=false lets the connect call return without a server, and FailFast makes
        // commands fail at once instead of waiting in a backlog.
        options.BacklogPolicy = BacklogPolicy.FailFast;
        using var unreachable = await ConnectionMultiplexer.ConnectAsync(options);
        using var cancellation = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            unreachable.GetDatabase().GetCountByPatternAsync(prefix + "*", cancellation.Token));
    }

    [Fact]
    public async Task ShippedDtos_RoundTripThroughTheCache()
    {
        using var container = Caller.Build();
        var cache = container.Resolve<ICacheDatabase>();

        var json = new JsonDto(JObject.Parse("""{ "Name": "ann", "Version": "3.1" }"""));
        await cache.SetDtoAsync("json", json, null, true);
        // JsonDto's version comes from its own "Version" property, here 3.1.
        var jsonRead = await cache.GetDtoAsync<JsonDto>("json", new Version(3, 1));
        Assert.Equal("ann", (string?)jsonRead!["name"]);
        // A missing property reads as a JSON null token, not as a C# null.
        Assert.Equal(JTokenType.Null, jsonRead["missing"].Type);

        var id = Guid.NewGuid();
        await cache.SetDtoAsync(LockedCache.CacheKey(id), new LockedCache(id, "Order"), null, LockedCache.ReplaceIfExists);
        // LockedCache.CacheKey(id) is expected to equal "lock:{id}".
        Assert.Equal(new LockedCache(id, "Order"), await cache.GetDtoAsync<LockedCache>($"lock:{id}", new Version(1, 0)));

        await cache.SetDtoAsync("entry", new RedisEndpointCacheEntry(Dto(4)), null, true);
        var entry = await cache.GetDtoAsync<RedisEndpointCacheEntry>("entry", RedisEndpointCacheEntry.RedisEndpointCacheVersion);
        Assert.Equal(Dto(4), entry!.GetData<OrderDto>());
    }
}
