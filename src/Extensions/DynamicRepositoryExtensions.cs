using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using Draveza.AI.Data.Mongodb.Contracts;
using System.Dynamic;

namespace Draveza.AI.Data.Mongodb.Extensions;

/// <summary>
/// Extensions for working with dynamic repositories and data conversion
/// </summary>
public static class DynamicRepositoryExtensions
{
    #region BSON Document Extensions

    /// <summary>
    /// Gets a BSON document by its id
    /// </summary>
    public static async Task<BsonDocument?> GetByIdAsBsonAsync(
        this IGenericRepository<BsonDocument> repository,
        string id,
        CancellationToken cancellationToken = default)
    {
        return await repository.GetByIdAsync(id, cancellationToken);
    }

    /// <summary>
    /// Gets an expando object by its id
    /// </summary>
    public static async Task<ExpandoObject?> GetByIdAsExpandoAsync(
        this IGenericRepository<ExpandoObject> repository,
        string id,
        CancellationToken cancellationToken = default)
    {
        return await repository.GetByIdAsync(id, cancellationToken);
    }

    /// <summary>
    /// Converts a BSON document to a specific type
    /// </summary>
    public static async Task<T?> GetByIdAsAsync<T>(
        this IGenericRepository<BsonDocument> repository,
        string id,
        CancellationToken cancellationToken = default) where T : class
    {
        var bsonDoc = await repository.GetByIdAsync(id, cancellationToken);
        // A missing document gives null; a document whose fields do not match T makes the
        // deserializer throw instead of returning null.
        return bsonDoc != null ? BsonSerializer.Deserialize<T>(bsonDoc) : null;
    }

    /// <summary>
    /// Converts an ExpandoObject to a specific type
    /// </summary>
    public static async Task<T?> GetByIdAsAsync<T>(
        this IGenericRepository<ExpandoObject> repository,
        string id,
        CancellationToken cancellationToken = default) where T : class
    {
        var expando = await repository.GetByIdAsync(id, cancellationToken);
        if (expando == null)
            return null;

        // An ExpandoObject cannot be deserialized straight to T, so it is first turned into a
        // BsonDocument and then read as T.
        var bsonDoc = expando.ToBsonDocument();
        return BsonSerializer.Deserialize<T>(bsonDoc);
    }
    #endregion

    #region Cross-Type Operations

    /// <summary>
    /// Inserts data from typed object into BSON repository
    /// </summary>
    public static async Task InsertFromObjectAsync<T>(
        this IGenericRepository<BsonDocument> repository,
        T entity,
        CancellationToken cancellationToken = default) where T : class
    {
        // The object is serialized with its class map, so its Id member is written as _id; the
        // insert then stores that raw document.
        var bsonDoc = entity.ToBsonDocument();
        await repository.InsertAsync(bsonDoc, cancellationToken);
    }

    /// <summary>
    /// Inserts data from typed object into Expando repository
    /// </summary>
    public static async Task InsertFromObjectAsync<T>(
        this IGenericRepository<ExpandoObject> repository,
        T entity,
        CancellationToken cancellationToken = default) where T : class
    {
        // The entity goes through BSON and then into a flat Expando, so ObjectIds stay ObjectIds
        // and unlisted BSON types become their string form before storage.
        var expando = ToExpandoObject(entity);
        await repository.InsertAsync(expando, cancellationToken);
    }

    /// <summary>
    /// Updates BSON repository with data from typed object
    /// </summary>
    public static async Task UpdateFromObjectAsync<T>(
        this IGenericRepository<BsonDocument> repository,
        T entity,
        CancellationToken cancellationToken = default) where T : class
    {
        // The update is given the whole serialized object, so how fields and _id are matched is
        // decided by UpdateAsync in the repository.
        var bsonDoc = entity.ToBsonDocument();
        await repository.UpdateAsync(bsonDoc, cancellationToken);
    }

    /// <summary>
    /// Updates Expando repository with data from typed object
    /// </summary>
    public static async Task UpdateFromObjectAsync<T>(
        this IGenericRepository<ExpandoObject> repository,
        T entity,
        CancellationToken cancellationToken = default) where T : class
    {
        // This uses the same Expando conversion as the insert, so an ObjectId _id stays an
        // ObjectId and matches the stored one.
        var expando = ToExpandoObject(entity);
        await repository.UpdateAsync(expando, cancellationToken);
    }

    #endregion

    #region Filtered Operations

    public static async Task<IEnumerable<T>> ListAsAsync<T>(
        this IGenericRepository<BsonDocument> repository,
        FilterDefinition<BsonDocument> filter,
        CancellationToken cancellationToken = default) where T : class
    {
        // The query goes straight to the collection and skips any logic in the repository's own
        // read methods.
        var bsonDocs = await GetCollection(repository).Find(filter).ToListAsync(cancellationToken);
        // Deserialization is deferred: Select is lazy, so a document that does not fit T throws
        // only when the result is enumerated, possibly more than once.
        return bsonDocs.Select(doc => BsonSerializer.Deserialize<T>(doc));
    }

    public static async Task<IEnumerable<T>> ListAsAsync<T>(
        this IGenericRepository<ExpandoObject> repository,
        FilterDefinition<ExpandoObject> filter,
        CancellationToken cancellationToken = default) where T : class
    {
        var expandoObjects = await GetCollection(repository).Find(filter).ToListAsync(cancellationToken);
        // Each Expando is turned into a BsonDocument before it is deserialized, so the conversion
        // costs two steps per document and, like the BSON overload, runs lazily.
        return expandoObjects.Select(doc => BsonSerializer.Deserialize<T>(doc.ToBsonDocument()));
    }

    /// <summary>
    /// Finds a single document as BsonDocument
    /// </summary>
    public static async Task<BsonDocument?> FindOneAsync(
        this IGenericRepository<BsonDocument> repository,
        FilterDefinition<BsonDocument> filter,
        CancellationToken cancellationToken = default)
    {
        // With no sort, a filter matching several documents returns whichever one the server
        // yields first.
        return await GetCollection(repository).Find(filter).FirstOrDefaultAsync(cancellationToken);
    }

    /// <summary>
    /// Finds a single document as ExpandoObject
    /// </summary>
    public static async Task<ExpandoObject?> FindOneAsync(
        this IGenericRepository<ExpandoObject> repository,
        FilterDefinition<ExpandoObject> filter,
        CancellationToken cancellationToken = default)
    {
        return await GetCollection(repository).Find(filter).FirstOrDefaultAsync(cancellationToken);
    }

    /// <summary>
    /// Finds multiple documents as BsonDocuments
    /// </summary>
    public static async Task<IEnumerable<BsonDocument>> FindManyAsync(
        this IGenericRepository<BsonDocument> repository,
        FilterDefinition<BsonDocument> filter,
        CancellationToken cancellationToken = default)
    {
        return await GetCollection(repository).Find(filter).ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Finds multiple documents as ExpandoObjects
    /// </summary>
    public static async Task<IEnumerable<ExpandoObject>> FindManyAsync(
        this IGenericRepository<ExpandoObject> repository,
        FilterDefinition<ExpandoObject> filter,
        CancellationToken cancellationToken = default)
    {
        return await GetCollection(repository).Find(filter).ToListAsync(cancellationToken);
    }
    #endregion

    /// <summary>
    /// Gets the repository's collection through reflection
    /// </summary>
    private static IMongoCollection<T> GetCollection<T>(IGenericRepository<T> repository) where T : class
    {
        // This reads a private field named "_collection" by reflection; if the concrete repository
        // has no such field, the result is null and the caller's Find fails with a null reference.
        var field = repository.GetType().GetField("_collection", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        return (IMongoCollection<T>)field?.GetValue(repository)!;
    }
    #region Conversion Helpers

    /// <summary>
    /// Converts any object to ExpandoObject using BSON serialization
    /// </summary>
    private static ExpandoObject ToExpandoObject(this object obj)
    {
        // Serialized by its runtime type; as object the driver refuses types it was not told to allow.
        var bsonDoc = obj.ToBsonDocument(obj.GetType());
        var expando = new ExpandoObject();
        var dict = (IDictionary<string, object?>)expando;

        foreach (var element in bsonDoc.Elements)
        {
            // Each top-level field is converted recursively, so nested documents become
            // dictionaries rather than nested ExpandoObjects.
            dict[element.Name] = ToObject(element.Value);
        }

        return expando;
    }

    /// <summary>
    /// Converts a BsonValue to a .NET object
    /// </summary>
    private static object? ToObject(this BsonValue bsonValue)
    {
        // Only the listed types keep a .NET value; Decimal128, Binary, Timestamp and other types
        // fall back to ToString and lose their type.
        return bsonValue.BsonType switch
        {
            BsonType.String => bsonValue.AsString,
            BsonType.Int32 => bsonValue.AsInt32,
            BsonType.Int64 => bsonValue.AsInt64,
            BsonType.Double => bsonValue.AsDouble,
            BsonType.Boolean => bsonValue.AsBoolean,
            BsonType.DateTime => bsonValue.ToUniversalTime(),
            BsonType.ObjectId => bsonValue.AsObjectId,
            BsonType.Array => bsonValue.AsBsonArray.Select(ToObject).ToList(),
            BsonType.Document => bsonValue.AsBsonDocument.ToDictionary(el => el.Name, el => ToObject(el.Value)),
            BsonType.Null => null,
            _ => bsonValue.ToString()
        };
    }
    #endregion
}
