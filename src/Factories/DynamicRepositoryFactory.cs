using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MongoDB.Bson;
using MongoDB.Driver;
using Draveza.AI.Data.Mongodb.Contracts;
using Draveza.AI.Data.Mongodb.Models;
using System.Dynamic;

namespace Draveza.AI.Data.Mongodb.Factories;

/// <summary>
/// Factory for creating repositories that support multiple data representation types
/// This allows handling different data types that might contain the same _id but different structures
/// </summary>
public class DynamicRepositoryFactory
{
    /// <summary>
    /// All repositories created here share this database handle, so the typed, BSON and Expando
    /// forms of one collection name hit the same stored documents.
    /// </summary>
    private readonly IMongoDatabase _database;
    private readonly ILoggerFactory _loggerFactory;
    /// <summary>
    /// The timestamp provider and options are passed unchanged to every repository this factory
    /// builds.
    /// </summary>
    private readonly ICacheTimestampProvider _timestampProvider;
    private readonly IOptions<CacheTimestampOptions> _timestampOptions;

    public DynamicRepositoryFactory(
        IMongoDatabase database,
        ILoggerFactory loggerFactory,
        ICacheTimestampProvider timestampProvider,
        IOptions<CacheTimestampOptions> timestampOptions)
    {
        // Null arguments fail here at construction, not later when a repository is first created.
        _database = database ?? throw new ArgumentNullException(nameof(database));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        _timestampProvider = timestampProvider ?? throw new ArgumentNullException(nameof(timestampProvider));
        _timestampOptions = timestampOptions ?? throw new ArgumentNullException(nameof(timestampOptions));
    }

    /// <summary>
    /// Creates a repository that works with BsonDocument for maximum flexibility
    /// Useful when dealing with heterogeneous data that has the same _id
    /// </summary>
    public IGenericRepository<BsonDocument> CreateBsonRepository(string collectionName)
    {
        // Each call builds a new repository and logger; nothing is cached, so repeated calls
        // return separate instances.
        var logger = _loggerFactory.CreateLogger<GenericRepository<BsonDocument>>();
        return new GenericRepository<BsonDocument>(
            _database,
            logger,
            _timestampProvider,
            _timestampOptions,
            collectionName);
    }

    /// <summary>
    /// Creates a repository that works with ExpandoObject for dynamic property access
    /// </summary>
    public IGenericRepository<ExpandoObject> CreateExpandoRepository(string collectionName)
    {
        var logger = _loggerFactory.CreateLogger<GenericRepository<ExpandoObject>>();
        return new GenericRepository<ExpandoObject>(
            _database,
            logger,
            _timestampProvider,
            _timestampOptions,
            collectionName);
    }

    /// <summary>
    /// Creates a strongly-typed repository for the specified type
    /// Use when you want type safety but need to handle multiple representations
    /// </summary>
    public IGenericRepository<T> CreateTypedRepository<T>(string? collectionName = null) where T : class
    {
        // A null collection name is passed through as is, so the repository constructor decides
        // the default name for T.
        var logger = _loggerFactory.CreateLogger<GenericRepository<T>>();
        return new GenericRepository<T>(
            _database,
            logger,
            _timestampProvider,
            _timestampOptions,
            collectionName);
    }

    /// <summary>
    /// Convenience method to create a BSON repository named after the lower-case type name plus 's'
    /// </summary>
    public IGenericRepository<BsonDocument> CreateBsonRepositoryFor<T>() where T : class
    {
        // The name is the type name lowercased plus "s", with no other pluralisation; for example
        // Order gives "orders" and Category gives "categorys".
        var collectionName = typeof(T).Name.ToLowerInvariant() + "s";
        return CreateBsonRepository(collectionName);
    }

    /// <summary>
    /// Convenience method to create an Expando repository named after the lower-case type name plus 's'
    /// </summary>
    public IGenericRepository<ExpandoObject> CreateExpandoRepositoryFor<T>() where T : class
    {
        // This uses the same naming rule as CreateBsonRepositoryFor, so both resolve to the same
        // collection for the same T.
        var collectionName = typeof(T).Name.ToLowerInvariant() + "s";
        return CreateExpandoRepository(collectionName);
    }

    /// <summary>
    /// Creates a repository that can handle multiple data types from the same collection
    /// </summary>
    public DynamicRepositorySet<T> CreateRepositorySet<T>(string? collectionName = null) where T : class
    {
        // The name is resolved once here and passed explicitly to all three repositories, so the
        // typed one cannot pick a different default than the BSON and Expando ones.
        var targetCollection = collectionName ?? typeof(T).Name.ToLowerInvariant() + "s";

        // The three repositories are independent instances over one collection, so a write through
        // one is seen by the others only as stored data.
        return new DynamicRepositorySet<T>
        {
            Typed = CreateTypedRepository<T>(targetCollection),
            Bson = CreateBsonRepository(targetCollection),
            Expando = CreateExpandoRepository(targetCollection)
        };
    }
}

/// <summary>
/// A set of repositories that can all access the same MongoDB collection
/// but with different data representations
/// </summary>
public class DynamicRepositorySet<T> where T : class
{
    /// <summary>
    /// Strongly-typed repository for T
    /// </summary>
    public IGenericRepository<T> Typed { get; init; } = null!;

    /// <summary>
    /// BSON repository for flexible document access
    /// </summary>
    public IGenericRepository<BsonDocument> Bson { get; init; } = null!;

    /// <summary>
    /// Dynamic repository for flexible property access
    /// </summary>
    public IGenericRepository<ExpandoObject> Expando { get; init; } = null!;
}

/// <summary>
/// Shorthand extensions for the dynamic repository factory
/// </summary>
public static class DynamicRepositoryFactoryExtensions
{
    /// <summary>
    /// Creates a BSON repository for the given collection
    /// </summary>
    public static IGenericRepository<BsonDocument> ForBsonDocuments(this DynamicRepositoryFactory factory, string collectionName)
    {
        return factory.CreateBsonRepository(collectionName);
    }

    /// <summary>
    /// Creates an Expando repository for the given collection
    /// </summary>
    public static IGenericRepository<ExpandoObject> ForExpandoObjects(this DynamicRepositoryFactory factory, string collectionName)
    {
        return factory.CreateExpandoRepository(collectionName);
    }

    /// <summary>
    /// Creates a strongly-typed repository for the specified type
    /// </summary>
    public static IGenericRepository<T> ForType<T>(this DynamicRepositoryFactory factory, string? collectionName = null) where T : class
    {
        return factory.CreateTypedRepository<T>(collectionName);
    }

    /// <summary>
    /// Creates typed, BSON and Expando repositories over the same collection
    /// </summary>
    public static (IGenericRepository<T>, IGenericRepository<BsonDocument>, IGenericRepository<ExpandoObject>) CreateTriple<T>(
        this DynamicRepositoryFactory factory,
        string? collectionName = null) where T : class
    {
        // This duplicates the naming rule in CreateRepositorySet; if one rule changes, the other
        // must change too or the triple and the set will point at different collections.
        var targetCollection = collectionName ?? typeof(T).Name.ToLowerInvariant() + "s";

        return (
            factory.CreateTypedRepository<T>(targetCollection),
            factory.CreateBsonRepository(targetCollection),
            factory.CreateExpandoRepository(targetCollection));
    }
}
