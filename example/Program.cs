// A back end's part, in short: it builds the container, proxies a repository, saves an entity and
// sends a cached MediatR request. The Redis address comes from REDIS_ADDRESS, else this machine.
using Autofac;
using Castle.DynamicProxy;
using MediatR;
using Microsoft.Extensions.Options;
using Serilog;
using Weltetor.Wildcat.Domain.Abstractions;
using Weltetor.Wildcat.Domain.Abstractions.Databases;
using Weltetor.Wildcat.Domain.Abstractions.Dtos;
using Weltetor.Wildcat.Domain.Abstractions.Events.DatabaseEvents;
using Weltetor.Wildcat.Domain.Abstractions.Extensions;
using Weltetor.Wildcat.Domain.Abstractions.Models;
using Weltetor.Wildcat.Domain.Abstractions.Services;
using Weltetor.Wildcat.Domain.Abstractions.Services.Cache.CacheDatabase;
using Wildcat.Cache.Attributes;
using Wildcat.Cache.Interceptors;
using Wildcat.Cache.Redis;

// Registrations go in before Build; the container is built once, after AddRedisCache has added its
// own registrations to the same builder.
var builder = new ContainerBuilder();
// A Serilog logger built with no sinks configured, so whatever is logged through it is dropped.
builder.RegisterInstance<ILogger>(new LoggerConfiguration().CreateLogger());
builder.RegisterInstance<IEnvironmentService>(new ExampleEnvironment());
// Options.Create wraps the settings so they resolve as IOptions<CacheRedisConnectionOptions>, the
// type RedisCacheDatabase's constructor takes.
builder.RegisterInstance(Options.Create(new CacheRedisConnectionOptions
{
    Address = Environment.GetEnvironmentVariable("REDIS_ADDRESS") ?? "127.0.0.1:6379"
}));
// One tracker for the whole container, so every component that resolves IContextChangeTracker adds
// to the same list.
builder.RegisterType<ChangeTracker>().As<IContextChangeTracker>().SingleInstance();
// MediatR finds handlers and pipeline behaviors through the service provider it is given; passing
// the lifetime scope lets it see this container's registrations.
builder.Register(c => new Mediator((IServiceProvider)c.Resolve<ILifetimeScope>())).As<IMediator>();
// Registered as itself as well as the handler interface, and as one instance, so the object
// resolved below to read Calls is the one MediatR invokes.
builder.RegisterType<BookTitleHandler>().AsSelf().As<IRequestHandler<GetBookTitle, string>>().SingleInstance();
builder.AddRedisCache(enableMediatRRequestCaching: true);
// await using disposes the container when the program ends, together with the disposable instances
// it created.
await using var container = builder.Build();

// Every run starts from an empty cache.
await container.Resolve<ICacheDatabase>().DeleteByPrefix("", false);

// The target is kept beside the proxy so GetBook can read Calls, which IBookRepository does not
// expose.
var repository = new BookRepository();
// Each call on books passes through the interceptors that InterceptorSelector picks for the method
// before reaching repository; a call an interceptor answers itself never reaches the target, so
// Calls stays unchanged.
var books = new ProxyGenerator().CreateInterfaceProxyWithTarget<IBookRepository>(repository,
    new ProxyGenerationOptions { Selector = new InterceptorSelector() },
    container.Resolve<EntityInterceptor>(), container.Resolve<CacheableDtoInterceptor>(),
    container.Resolve<ListInterceptor>(), container.Resolve<DictionaryInterceptor>());

async Task GetBook()
{
    // Calls is read before the call and compared after it: a rise means the repository ran, no
    // rise prints "cache".
    var calls = repository.Calls;
    var book = await books.GetBookAsync(1);
    // The ! only silences the nullable warning; a null result would throw here.
    Console.WriteLine($"GetBookAsync(1): {book!.Title}, from the {(repository.Calls > calls ? "repository" : "cache")}");
}

// With the cache emptied above, the first call has nothing to reuse; the second shows whether the
// first result was kept.
await GetBook();
await GetBook();

// The data layer runs its after-save handlers.
IReadOnlyCollection<IEntityChange> changes = [new BookChange(EntityChangeType.Modified, new Book(1))];
// Handlers run in ascending Order and each is awaited before the next starts; OrderBy is stable,
// so handlers sharing an Order keep the sequence in which the container returns them.
foreach (var handler in container.Resolve<IEnumerable<IAfterSaveChangesEvent>>().OrderBy(h => h.Order))
    await handler.HandleAsync(changes, CancellationToken.None);
Console.WriteLine("Saved book 1");
// BookKeyFetcher names "book:1" for Book 1, the same text the repository's key template gives for
// id 1, so this call shows whether the save removed that entry.
await GetBook();

var mediator = container.Resolve<IMediator>();
var titleHandler = container.Resolve<BookTitleHandler>();
for (var i = 0; i < 2; i++)
{
    var calls = titleHandler.Calls;
    // GetBookTitle has [RequestCache] and no ICacheableKeyRequest, so
    // HandlerResponseCacheBehavior, where it is in the pipeline, keys it by the SHA-256 hex of its
    // JSON; GetBookTitle(1) gives the same key on both passes.
    var title = await mediator.Send(new GetBookTitle(1));
    Console.WriteLine($"GetBookTitle(1): {title}, from the {(titleHandler.Calls > calls ? "handler" : "cache")}");
}

internal class ExampleEnvironment : IEnvironmentService
{
    public string EnvironmentName => "Example";
    public string ServiceGroupName => "books";
}

internal class ChangeTracker : IContextChangeTracker
{
    /// <summary>
    /// Entities are only appended, never removed; an entity tracked twice is listed twice.
    /// </summary>
    private readonly List<object> _entities = [];

    public void Track(object entity) => _entities.Add(entity);
}

public class Book(int id) : IEntity
{
    public int Id => id;
}

internal record BookChange(EntityChangeType Type, IEntity Entity) : IEntityChange;

/// <summary>
/// Cache sets the Redis, Collection and Entity flags, so a lookup by any of them finds this one
/// attribute; 600 seconds gives a ten-minute time-to-live, and Version stays at its default "1.0".
/// </summary>
[DatabaseModelProperties(DatabaseType.Cache, CollectionName = "books", TimeToLiveSeconds = 600)]
public class BookDto : ICacheableDto
{
    public int Id { get; set; }
    public string Title { get; set; } = "";

    /// <summary>
    /// The only attribute sets no Version, so this returns 1.0, and a cached BookDto is read back
    /// only when asked for under 1.0.
    /// </summary>
    public Version GetDtoVersion() => GetType().GetHighestDatabaseVersion();
}

public interface IBookRepository
{
    Task<BookDto?> GetBookAsync(int id);
}

public class BookRepository : IBookRepository
{
    public int Calls { get; private set; }

    /// <summary>
    /// The key template book:{0} filled with id 1 gives book:1, the key BookKeyFetcher returns for
    /// Book(1).
    /// </summary>
    [CacheableMethod(false, "book:{0}", typeof(BookDto), typeof(BookDto), typeof(Book))]
    public Task<BookDto?> GetBookAsync(int id)
    {
        Calls++;
        return Task.FromResult<BookDto?>(new BookDto { Id = id, Title = "Dune" });
    }
}

// Names the cache keys that a book's save makes stale.
public class BookKeyFetcher : ICacheKeyFetcher
{
    public IEnumerable<Type> GetEntityTypes() => [typeof(Book)];
    /// <summary>
    /// The cast makes any entity other than Book throw InvalidCastException; Book(7) gives
    /// "book:7".
    /// </summary>
    public IEnumerable<string> GetKeysForType(IEntity entity) => [$"book:{((Book)entity).Id}"];
}

/// <summary>
/// HandlerResponseCacheBehavior passes this attribute's Ttl as the entry's time-to-live;
/// CacheTypeService pairs Book with GetBookTitle from the second attribute.
/// </summary>
[RequestCache(60)]
[AttachedCacheEntity(typeof(Book))]
public record GetBookTitle(int Id) : IRequest<string>;

public class BookTitleHandler : IRequestHandler<GetBookTitle, string>
{
    public int Calls { get; private set; }

    public Task<string> Handle(GetBookTitle request, CancellationToken cancellationToken)
    {
        // Counts real runs only; a response served from the cache leaves it unchanged.
        Calls++;
        return Task.FromResult("Dune");
    }
}
