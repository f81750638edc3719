using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using MongoDB.Bson;
using MongoDB.Driver;
using Draveza.AI.Data.Mongodb.Contracts;
using Draveza.AI.Data.Mongodb.Models;
using Microsoft.Extensions.Options;

namespace Draveza.AI.Data.Mongodb;

/// <summary>
/// Generic repository over one collection. Every public write stamps a cache timestamp before the
/// write and rethrows driver errors as InvalidOperationException. Cancellation is logged and
/// rethrown unchanged.
/// </summary>
public class GenericRepository<T> : IGenericRepository<T>, IRepository<T>, IBulkRepository<T> where T : class
{
    private readonly IMongoCollection<T> _collection;
    private readonly ILogger<GenericRepository<T>> _logger;
    private readonly ICacheTimestampProvider _timestampProvider;
    private readonly CacheTimestampOptions _timestampOptions;

    public GenericRepository(IMongoDatabase database, ILogger<GenericRepository<T>> logger, ICacheTimestampProvider timestampProvider, IOptions<CacheTimestampOptions> timestampOptions, string? collectionName = null)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _timestampProvider = timestampProvider ?? throw new ArgumentNullException(nameof(timestampProvider));
        _timestampOptions = timestampOptions.Value ?? throw new ArgumentNullException(nameof(timestampOptions));
        
        // The default name is the lower-cased type name plus "s"; for example, a type named Order
        // maps to "orders". No other pluralisation rule is applied.
        var colName = collectionName ?? typeof(T).Name.ToLowerInvariant() + "s";
        _collection = database.GetCollection<T>(colName) ?? throw new InvalidOperationException($"Failed to get collection '{colName}'");
    }

    /// <summary>
    /// Gets an entity by its unique identifier
    /// </summary>
    /// <param name="id">The unique identifier</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>The entity with the specified ID, or null if not found</returns>
    public async Task<T> GetByIdAsync(string id, CancellationToken cancellationToken = default)
    {
        // Passing null explicitly selects the session overload; without it the call would resolve
        // back to this overload.
        return await GetByIdAsync(id, null, cancellationToken);
    }

    /// <summary>
    /// Gets an entity by its unique identifier
    /// </summary>
    /// <param name="id">The unique identifier</param>
    /// <param name="session">Optional MongoDB session for transaction support</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>The entity with the specified ID, or null if not found</returns>
    public async Task<T> GetByIdAsync(string id, IClientSessionHandle? session = null, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            _logger.LogWarning("GetByIdAsync called with null or empty id");
            throw new ArgumentException("Id cannot be null or empty", nameof(id));
        }

        try
        {
            // The filter is built inside the try block so a FormatException from parsing is caught
            // below.
            var filter = CreateIdFilter(id);
            
            if (session != null)
            {
                return await _collection.Find(session, filter).FirstOrDefaultAsync(cancellationToken);
            }
            else
            {
                return await _collection.Find(filter).FirstOrDefaultAsync(cancellationToken);
            }
        }
        catch (FormatException ex)
        {
            _logger.LogError(ex, "Invalid ObjectId format: {Id}", id);
            throw new ArgumentException($"Invalid ObjectId format: {id}", nameof(id), ex);
        }
        catch (MongoException ex)
        {
            _logger.LogError(ex, "MongoDB error while getting entity by id: {Id}", id);
            throw new InvalidOperationException($"Database error while retrieving entity with id: {id}", ex);
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("GetByIdAsync operation was cancelled for id: {Id}", id);
            throw;
        }
    }

    /// <summary>
    /// Lists entities based on a filter expression
    /// </summary>
    /// <param name="filter">The filter expression</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Collection of entities matching the filter</returns>
    public async Task<IEnumerable<T>> ListAsync(Expression<Func<T, bool>> filter, CancellationToken cancellationToken = default)
    {
        return await ListAsync(filter, null, cancellationToken);
    }

    /// <summary>
    /// Lists entities based on a filter expression
    /// </summary>
    /// <param name="filter">The filter expression</param>
    /// <param name="session">Optional MongoDB session for transaction support</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Collection of entities matching the filter</returns>
    public async Task<IEnumerable<T>> ListAsync(Expression<Func<T, bool>> filter, IClientSessionHandle? session = null, CancellationToken cancellationToken = default)
    {
        if (filter == null)
        {
            _logger.LogWarning("ListAsync called with null filter");
            throw new ArgumentNullException(nameof(filter));
        }

        try
        {
            if (session != null)
            {
                return await _collection.Find(session, filter).ToListAsync(cancellationToken);
            }
            else
            {
                return await _collection.Find(filter).ToListAsync(cancellationToken);
            }
        }
        catch (MongoException ex)
        {
            _logger.LogError(ex, "MongoDB error while listing entities with filter");
            throw new InvalidOperationException("Database error while listing entities", ex);
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("ListAsync operation was cancelled");
            throw;
        }
    }

    /// <summary>
    /// Inserts a new entity
    /// </summary>
    /// <param name="entity">The entity to insert</param>
    /// <param name="cancellationToken">Cancellation token</param>
    public async Task InsertAsync(T entity, CancellationToken cancellationToken = default)
    {
        await InsertAsync(entity, null, cancellationToken);
    }

    /// <summary>
    /// Inserts a new entity
    /// </summary>
    /// <param name="entity">The entity to insert</param>
    /// <param name="session">Optional MongoDB session for transaction support</param>
    /// <param name="cancellationToken">Cancellation token</param>
    public async Task InsertAsync(T entity, IClientSessionHandle? session = null, CancellationToken cancellationToken = default)
    {
        if (entity == null)
        {
            _logger.LogWarning("InsertAsync called with null entity");
            throw new ArgumentNullException(nameof(entity));
        }

        var now = DateTime.UtcNow;
        // The same instant is used for the cache timestamp and the entity timestamps, so they
        // compare equal after the insert.
        _timestampProvider.SetCacheTimestamp(entity, now);

        // When the option is on, CreatedAt and UpdatedAt are overwritten with the insert time, and
        // any caller-supplied values are replaced.
        if (_timestampOptions.PreserveUserTimestamps && entity is ITimestampedEntity timestampedEntity)
        {
            timestampedEntity.CreatedAt = now;
            timestampedEntity.UpdatedAt = now;
        }

        try
        {
            if (session != null)
            {
                await _collection.InsertOneAsync(session, entity, null, cancellationToken);
            }
            else
            {
                await _collection.InsertOneAsync(entity, null, cancellationToken);
            }
            
            _logger.LogDebug("Successfully inserted entity of type {EntityType}", typeof(T).Name);
        }
        catch (MongoException ex)
        {
            _logger.LogError(ex, "MongoDB error while inserting entity of type {EntityType}", typeof(T).Name);
            throw new InvalidOperationException($"Database error while inserting entity", ex);
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("InsertAsync operation was cancelled for entity type {EntityType}", typeof(T).Name);
            throw;
        }
    }

    /// <summary>
    /// Updates an existing entity
    /// </summary>
    /// <param name="entity">The entity to update</param>
    /// <param name="cancellationToken">Cancellation token</param>
    public async Task UpdateAsync(T entity, CancellationToken cancellationToken = default)
    {
        await UpdateAsync(entity, null, cancellationToken);
    }

    /// <summary>
    /// Updates an existing entity
    /// </summary>
    /// <param name="entity">The entity to update</param>
    /// <param name="session">Optional MongoDB session for transaction support</param>
    /// <param name="cancellationToken">Cancellation token</param>
    public async Task UpdateAsync(T entity, IClientSessionHandle? session = null, CancellationToken cancellationToken = default)
    {
        if (entity == null)
        {
            _logger.LogWarning("UpdateAsync called with null entity");
            throw new ArgumentNullException(nameof(entity));
        }

        var now = DateTime.UtcNow;
        _timestampProvider.SetCacheTimestamp(entity, now);

        // Only UpdatedAt is touched on update; the stored CreatedAt is kept only if the entity
        // passed in still carries it, since the whole document is replaced.
        if (_timestampOptions.PreserveUserTimestamps && entity is ITimestampedEntity timestampedEntity)
        {
            timestampedEntity.UpdatedAt = now;
        }

        // Id is read by reflection, "Id" first and then "_id"; a BsonDocument or ExpandoObject holds
        // _id as an element instead. Any other type with neither property cannot be updated at all.
        var idProperty = typeof(T).GetProperty("Id") ?? typeof(T).GetProperty("_id");
        if (idProperty == null && !IsDocumentType)
        {
            _logger.LogError("Entity {EntityType} must have an Id or _id property", typeof(T).Name);
            throw new InvalidOperationException($"Entity {typeof(T).Name} must have an Id or _id property");
        }

        // Checked before the try block, so a null Id is never wrapped as a database error.
        var idValue = GetIdValue(entity, idProperty);
        if (idValue == null)
        {
            _logger.LogWarning("Entity Id cannot be null for update operation");
            throw new InvalidOperationException("Entity Id cannot be null");
        }

        try
        {
            var filter = CreateIdFilterFromValue(idValue);

            ReplaceOneResult result;
            
            if (session != null)
            {
                result = await _collection.ReplaceOneAsync(session, filter, entity, (ReplaceOptions?)null, cancellationToken);
            }
            else
            {
                result = await _collection.ReplaceOneAsync(filter, entity, (ReplaceOptions?)null, cancellationToken);
            }
            
            // MatchedCount is used rather than ModifiedCount, so replacing a document with
            // identical content still counts as success.
            if (result.MatchedCount == 0)
            {
                _logger.LogWarning("No entity found to update with id: {Id}", idValue);
                throw new InvalidOperationException($"No entity found with id: {idValue}");
            }
            else
            {
                _logger.LogDebug("Successfully updated entity of type {EntityType} with id: {Id}", typeof(T).Name, idValue);
            }
        }
        catch (MongoException ex)
        {
            _logger.LogError(ex, "MongoDB error while updating entity of type {EntityType} with id: {Id}", typeof(T).Name, idValue);
            throw new InvalidOperationException($"Database error while updating entity with id: {idValue}", ex);
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("UpdateAsync operation was cancelled for entity type {EntityType} with id: {Id}", typeof(T).Name, idValue);
            throw;
        }
    }

    /// <summary>
    /// Deletes an entity by its unique identifier
    /// </summary>
    /// <param name="id">The unique identifier</param>
    /// <param name="cancellationToken">Cancellation token</param>
    public async Task DeleteAsync(string id, CancellationToken cancellationToken = default)
    {
        await DeleteAsync(id, null, cancellationToken);
    }

    /// <summary>
    /// Deletes an entity by its unique identifier
    /// </summary>
    /// <param name="id">The unique identifier</param>
    /// <param name="session">Optional MongoDB session for transaction support</param>
    /// <param name="cancellationToken">Cancellation token</param>
    public async Task DeleteAsync(string id, IClientSessionHandle? session = null, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            _logger.LogWarning("DeleteAsync called with null or empty id");
            throw new ArgumentException("Id cannot be null or empty", nameof(id));
        }

        try
        {
            var filter = CreateIdFilter(id);
            
            DeleteResult result;
            
            if (session != null)
            {
                result = await _collection.DeleteOneAsync(session, filter, null, cancellationToken);
            }
            else
            {
                // This overload takes no options argument, unlike the session variant.
                result = await _collection.DeleteOneAsync(filter, cancellationToken);
            }
            
            // A missing document is reported as an error, so deleting the same id twice fails on
            // the second call.
            if (result.DeletedCount == 0)
            {
                _logger.LogWarning("No entity found to delete with id: {Id}", id);
                throw new InvalidOperationException($"No entity found with id: {id}");
            }
            else
            {
                _logger.LogDebug("Successfully deleted entity of type {EntityType} with id: {Id}", typeof(T).Name, id);
            }
        }
        catch (FormatException ex)
        {
            _logger.LogError(ex, "Invalid ObjectId format: {Id}", id);
            throw new ArgumentException($"Invalid ObjectId format: {id}", nameof(id), ex);
        }
        catch (MongoException ex)
        {
            _logger.LogError(ex, "MongoDB error while deleting entity with id: {Id}", id);
            throw new InvalidOperationException($"Database error while deleting entity with id: {id}", ex);
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("DeleteAsync operation was cancelled for id: {Id}", id);
            throw;
        }
    }

    /// <summary>
    /// Lists entities based on a field and pattern (supports wildcards and regex)
    /// </summary>
    /// <param name="fieldName">The field name to search in</param>
    /// <param name="pattern">The pattern to match (supports *, ?, %, and regex)</param>
    /// <param name="type">The pattern matching type. Default is Auto which detects wildcards and regex.</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Collection of entities matching the pattern</returns>
    public async Task<IEnumerable<T>> ListByPatternAsync(string fieldName, string pattern, PatternType type = PatternType.Auto, CancellationToken cancellationToken = default)
    {
        return await ListByPatternAsync(fieldName, pattern, type, null, cancellationToken);
    }

    /// <summary>
    /// Lists entities based on a field and pattern (supports wildcards and regex)
    /// </summary>
    /// <param name="fieldName">The field name to search in</param>
    /// <param name="pattern">The pattern to match (supports *, ?, %, and regex)</param>
    /// <param name="type">The pattern matching type. Default is Auto which detects wildcards and regex.</param>
    /// <param name="session">Optional MongoDB session for transaction support</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Collection of entities matching the pattern</returns>
    public async Task<IEnumerable<T>> ListByPatternAsync(string fieldName, string pattern, PatternType type = PatternType.Auto, IClientSessionHandle? session = null, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(fieldName))
        {
            _logger.LogWarning("ListByPatternAsync called with null or empty fieldName");
            throw new ArgumentException("Field name cannot be null or empty", nameof(fieldName));
        }

        if (string.IsNullOrWhiteSpace(pattern))
        {
            _logger.LogWarning("ListByPatternAsync called with null or empty pattern");
            throw new ArgumentException("Pattern cannot be null or empty", nameof(pattern));
        }

        try
        {
            var regexPattern = ConvertPatternToRegex(pattern, type);

            // The "i" option makes every search case-insensitive. fieldName is passed straight
            // through as the stored field path, not a C# property name.
            var filter = Builders<T>.Filter.Regex(fieldName, new BsonRegularExpression(regexPattern, "i"));
            
            if (session != null)
            {
                return await _collection.Find(session, filter).ToListAsync(cancellationToken);
            }
            else
            {
                return await _collection.Find(filter).ToListAsync(cancellationToken);
            }
        }
        catch (ArgumentException ex)
        {
            _logger.LogError(ex, "Invalid regex pattern: {Pattern}", pattern);
            throw new ArgumentException($"Invalid regex pattern: {pattern}", nameof(pattern), ex);
        }
        catch (MongoException ex)
        {
            _logger.LogError(ex, "MongoDB error while listing entities by pattern. Field: {FieldName}, Pattern: {Pattern}", fieldName, pattern);
            throw new InvalidOperationException("Database error while listing entities by pattern", ex);
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("ListByPatternAsync operation was cancelled. Field: {FieldName}, Pattern: {Pattern}", fieldName, pattern);
            throw;
        }
    }

    /// <summary>
    /// Converts a pattern to a regex string based on the pattern type
    /// </summary>
    /// <param name="pattern">The pattern to convert</param>
    /// <param name="type">The pattern type</param>
    /// <returns>The regex pattern string</returns>
    private static string ConvertPatternToRegex(string pattern, PatternType type)
    {
        // Unknown enum values fall back to treating the pattern as a raw regex.
        return type switch
        {
            PatternType.Auto => DetectAndConvertPattern(pattern),
            PatternType.Wildcard => ConvertWildcardToRegex(pattern),
            PatternType.Regex => pattern,
            _ => pattern
        };
    }

    /// <summary>
    /// Detects if a pattern contains wildcards and converts them to regex
    /// </summary>
    /// <param name="pattern">The pattern to analyze</param>
    /// <returns>The converted regex pattern</returns>
    private static string DetectAndConvertPattern(string pattern)
    {
        // Check if pattern contains wildcard characters
        if (pattern.Contains('*') || pattern.Contains('?') || pattern.Contains('%'))
        {
            return ConvertWildcardToRegex(pattern);
        }
        
        // Assume it's already a regex pattern
        return pattern;
    }

    /// <summary>
    /// Converts wildcard pattern to regex pattern
    /// </summary>
    /// <param name="pattern">The wildcard pattern</param>
    /// <returns>The regex pattern</returns>
    private static string ConvertWildcardToRegex(string pattern)
    {
        // Escaping first keeps every other regex metacharacter literal; only the escaped wildcard
        // tokens are then swapped. For example, "a*b?.txt" escapes to "a\*b\?\.txt" and becomes
        // "a.*b.\.txt". No anchors are added, so the result matches anywhere inside the field
        // value.
        return Regex.Escape(pattern)
            .Replace("\\*", ".*")      // * becomes .* (any characters)
            .Replace("\\?", ".")       // ? becomes . (single character)
            .Replace("%", ".*");       // % becomes .* (SQL-style wildcard; Regex.Escape leaves it as is)
    }

    /// <summary>
    /// Creates an ObjectId filter for the given id string
    /// </summary>
    /// <param name="id">The id string</param>
    /// <returns>FilterDefinition for the entity type</returns>
    private FilterDefinition<T> CreateIdFilter(string id)
    {
        // Every branch parses the id as an ObjectId. A string that is not a valid ObjectId throws
        // FormatException, and callers translate that into ArgumentException.
        if (typeof(T) == typeof(BsonDocument))
        {
            return Builders<T>.Filter.Eq("_id", ObjectId.Parse(id));
        }
        else if (typeof(T) == typeof(System.Dynamic.ExpandoObject))
        {
            return Builders<T>.Filter.Eq("_id", ObjectId.Parse(id));
        }
        else
        {
            return Builders<T>.Filter.Eq("_id", ObjectId.Parse(id));
        }
    }

    /// <summary>
    /// Parses an ObjectId from string and validates the format
    /// </summary>
    /// <param name="id">The id string to parse</param>
    /// <returns>Parsed ObjectId</returns>
    private static object ParseObjectId(string id)
    {
        return ObjectId.Parse(id);
    }

    /// <summary>
    /// Creates an ObjectId filter from an object value (supports both string and ObjectId)
    /// </summary>
    /// <param name="idValue">The id value (can be string or ObjectId)</param>
    /// <returns>FilterDefinition for the entity type</returns>
    private FilterDefinition<T> CreateIdFilterFromValue(object idValue)
    {
        // A string that parses as an ObjectId is matched as that ObjectId, as in CreateIdFilter;
        // any other value goes into the equality filter on "_id" as it is.
        if (idValue is string text && ObjectId.TryParse(text, out var objectId))
        {
            idValue = objectId;
        }

        if (typeof(T) == typeof(BsonDocument))
        {
            return Builders<T>.Filter.Eq("_id", idValue);
        }
        else if (typeof(T) == typeof(System.Dynamic.ExpandoObject))
        {
            return Builders<T>.Filter.Eq("_id", idValue);
        }
        else
        {
            return Builders<T>.Filter.Eq("_id", idValue);
        }
    }

    private static bool IsDocumentType => typeof(T) == typeof(BsonDocument) || typeof(T) == typeof(System.Dynamic.ExpandoObject);

    /// <summary>
    /// Reads the id from the Id property, or from the _id element of a BsonDocument (as its .NET
    /// value) or an ExpandoObject
    /// </summary>
    private static object? GetIdValue(T entity, PropertyInfo? idProperty) => entity switch
    {
        BsonDocument document => document.TryGetValue("_id", out var id) ? BsonTypeMapper.MapToDotNetValue(id) : null,
        System.Dynamic.ExpandoObject expando => ((IDictionary<string, object?>)expando).TryGetValue("_id", out var id) ? id : null,
        _ => idProperty!.GetValue(entity)
    };

    #region Bulk Operations

    /// <summary>
    /// Inserts multiple entities in a single operation for better performance
    /// </summary>
    /// <param name="entities">The entities to insert</param>
    /// <param name="cancellationToken">Cancellation token</param>
    public async Task BulkInsertAsync(IEnumerable<T> entities, CancellationToken cancellationToken = default)
    {
        await BulkInsertAsync(entities, null, cancellationToken);
    }

    /// <summary>
    /// Inserts multiple entities in a single operation for better performance
    /// </summary>
    /// <param name="entities">The entities to insert</param>
    /// <param name="session">Optional MongoDB session for transaction support</param>
    /// <param name="cancellationToken">Cancellation token</param>
    public async Task BulkInsertAsync(IEnumerable<T> entities, IClientSessionHandle? session = null, CancellationToken cancellationToken = default)
    {
        if (entities == null)
        {
            _logger.LogWarning("BulkInsertAsync called with null entities");
            throw new ArgumentNullException(nameof(entities));
        }

        // Materialised once, so the instances stamped below are the same ones sent to the server,
        // and an enumerable is not re-run.
        var entitiesList = entities.ToList();
        if (!entitiesList.Any())
        {
            _logger.LogDebug("BulkInsertAsync called with empty entities collection");
            return;
        }

        // Set timestamps for all entities
        var now = DateTime.UtcNow;
        foreach (var entity in entitiesList)
        {
            _timestampProvider.SetCacheTimestamp(entity, now);

            if (_timestampOptions.PreserveUserTimestamps && entity is ITimestampedEntity timestampedEntity)
            {
                timestampedEntity.CreatedAt = now;
                timestampedEntity.UpdatedAt = now;
            }
        }

        try
        {
            if (session != null)
            {
                // Unordered insert lets the server attempt every document even after one fails.
                // The failures arrive together in a MongoBulkWriteException, while the other
                // documents may already be stored.
                await _collection.InsertManyAsync(session, entitiesList, new InsertManyOptions { IsOrdered = false }, cancellationToken);
            }
            else
            {
                await _collection.InsertManyAsync(entitiesList, new InsertManyOptions { IsOrdered = false }, cancellationToken);
            }
            
            _logger.LogDebug("Successfully bulk inserted {Count} entities of type {EntityType}", entitiesList.Count, typeof(T).Name);
        }
        catch (MongoBulkWriteException bulkEx)
        {
            // WriteErrors lists only the documents that failed. Others in the same batch may have
            // been written.
            _logger.LogError(bulkEx, "Bulk write error during insert. Errors: {ErrorCount}", bulkEx.WriteErrors.Count);
            throw new InvalidOperationException($"Bulk insert failed. Errors: {bulkEx.WriteErrors.Count}", bulkEx);
        }
        catch (MongoException ex)
        {
            _logger.LogError(ex, "MongoDB error during bulk insert of {Count} entities of type {EntityType}", entitiesList.Count, typeof(T).Name);
            throw new InvalidOperationException("Database error during bulk insert", ex);
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("BulkInsertAsync operation was cancelled for {Count} entities of type {EntityType}", entitiesList.Count, typeof(T).Name);
            throw;
        }
    }

    /// <summary>
    /// Updates multiple entities in a single operation for better performance
    /// </summary>
    /// <param name="entities">The entities to update</param>
    /// <param name="cancellationToken">Cancellation token</param>
    public async Task BulkUpdateAsync(IEnumerable<T> entities, CancellationToken cancellationToken = default)
    {
        await BulkUpdateAsync(entities, null, cancellationToken);
    }

    /// <summary>
    /// Updates multiple entities in a single operation for better performance
    /// </summary>
    /// <param name="entities">The entities to update</param>
    /// <param name="session">Optional MongoDB session for transaction support</param>
    /// <param name="cancellationToken">Cancellation token</param>
    public async Task BulkUpdateAsync(IEnumerable<T> entities, IClientSessionHandle? session = null, CancellationToken cancellationToken = default)
    {
        if (entities == null)
        {
            _logger.LogWarning("BulkUpdateAsync called with null entities");
            throw new ArgumentNullException(nameof(entities));
        }

        // Materialised once so the count logged after the write matches the models built from this
        // list.
        var entitiesList = entities.ToList();
        if (!entitiesList.Any())
        {
            _logger.LogDebug("BulkUpdateAsync called with empty entities collection");
            return;
        }

        // Set timestamps for all entities
        var now = DateTime.UtcNow;
        // The Id property is resolved once for the whole batch rather than per entity. The lookup
        // order matches UpdateAsync, where "Id" wins over "_id".
        var idProperty = typeof(T).GetProperty("Id") ?? typeof(T).GetProperty("_id");
        if (idProperty == null && !IsDocumentType)
        {
            _logger.LogError("Entity {EntityType} must have an Id or _id property", typeof(T).Name);
            throw new InvalidOperationException($"Entity {typeof(T).Name} must have an Id or _id property");
        }

        try
        {
            // Select is lazy, so the null checks, timestamp stamping and Id reads run only when
            // BulkWriteAsync enumerates the models. Their InvalidOperationExceptions then come out
            // of that call unwrapped, because only Mongo and cancellation exceptions are caught.
            var writeModels = entitiesList.Select(entity =>
            {
                if (entity == null)
                {
                    _logger.LogWarning("Null entity found in bulk update collection");
                    throw new InvalidOperationException("Entity cannot be null in bulk update");
                }

                // Update timestamps
                _timestampProvider.SetCacheTimestamp(entity, now);

                if (_timestampOptions.PreserveUserTimestamps && entity is ITimestampedEntity timestampedEntity)
                {
                    timestampedEntity.UpdatedAt = now;
                }

                var idValue = GetIdValue(entity, idProperty);
                if (idValue == null)
                {
                    _logger.LogWarning("Entity with null Id found in bulk update collection");
                    throw new InvalidOperationException("Entity Id cannot be null");
                }

                var filter = CreateIdFilterFromValue(idValue);

                return new ReplaceOneModel<T>(filter, entity);
            }).Cast<WriteModel<T>>();

            BulkWriteResult<T> result;
            if (session != null)
            {
                // Unordered writes let the remaining replacements proceed after a failure. An id
                // that matches nothing is counted in neither MatchedCount nor ModifiedCount, and
                // it raises no error.
                result = await _collection.BulkWriteAsync(session, writeModels, new BulkWriteOptions { IsOrdered = false }, cancellationToken);
            }
            else
            {
                result = await _collection.BulkWriteAsync(writeModels, new BulkWriteOptions { IsOrdered = false }, cancellationToken);
            }
            
            _logger.LogDebug("Successfully bulk updated {Count} entities of type {EntityType}. Matched: {MatchedCount}, Modified: {ModifiedCount}", 
                entitiesList.Count, typeof(T).Name, result.MatchedCount, result.ModifiedCount);
        }
        catch (MongoBulkWriteException bulkEx)
        {
            // The failure count excludes models that succeeded, and those replacements stay
            // applied.
            _logger.LogError(bulkEx, "Bulk write error during update. Errors: {ErrorCount}", bulkEx.WriteErrors.Count);
            throw new InvalidOperationException($"Bulk update failed. Errors: {bulkEx.WriteErrors.Count}", bulkEx);
        }
        catch (MongoException ex)
        {
            _logger.LogError(ex, "MongoDB error during bulk update of {Count} entities of type {EntityType}", entitiesList.Count, typeof(T).Name);
            throw new InvalidOperationException("Database error during bulk update", ex);
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("BulkUpdateAsync operation was cancelled for {Count} entities of type {EntityType}", entitiesList.Count, typeof(T).Name);
            throw;
        }
    }

    /// <summary>
    /// Deletes multiple entities by their IDs in a single operation for better performance
    /// </summary>
    /// <param name="ids">The unique identifiers of entities to delete</param>
    /// <param name="cancellationToken">Cancellation token</param>
    public async Task BulkDeleteAsync(IEnumerable<string> ids, CancellationToken cancellationToken = default)
    {
        await BulkDeleteAsync(ids, null, cancellationToken);
    }

    /// <summary>
    /// Deletes multiple entities by their IDs in a single operation for better performance
    /// </summary>
    /// <param name="ids">The unique identifiers of entities to delete</param>
    /// <param name="session">Optional MongoDB session for transaction support</param>
    /// <param name="cancellationToken">Cancellation token</param>
    public async Task BulkDeleteAsync(IEnumerable<string> ids, IClientSessionHandle? session = null, CancellationToken cancellationToken = default)
    {
        if (ids == null)
        {
            _logger.LogWarning("BulkDeleteAsync called with null ids");
            throw new ArgumentNullException(nameof(ids));
        }

        var idsList = ids.ToList();
        if (!idsList.Any())
        {
            _logger.LogDebug("BulkDeleteAsync called with empty ids collection");
            return;
        }

        // Validate all IDs
        if (idsList.Any(string.IsNullOrWhiteSpace))
        {
            _logger.LogWarning("BulkDeleteAsync called with null or empty ids in collection");
            throw new ArgumentException("All ids must be non-null and non-empty", nameof(ids));
        }

        try
        {
            // Create ObjectIds
            IEnumerable<object> objectIds = idsList.Select(id =>
            {
                try
                {
                    return ParseObjectId(id);
                }
                catch (FormatException ex)
                {
                    _logger.LogError(ex, "Invalid ObjectId format in bulk delete: {Id}", id);
                    throw new ArgumentException($"Invalid ObjectId format: {id}", nameof(ids), ex);
                }
            });

            var filter = Builders<T>.Filter.In("_id", objectIds);
            
            DeleteResult result;
            if (session != null)
            {
                result = await _collection.DeleteManyAsync(session, filter, null, cancellationToken);
            }
            else
            {
                result = await _collection.DeleteManyAsync(filter, cancellationToken);
            }
            
            // Ids with no matching document are not an error here, unlike DeleteAsync.
            // DeletedCount can be lower than the requested count.
            _logger.LogDebug("Successfully bulk deleted {DeletedCount} out of {RequestedCount} entities of type {EntityType}", 
                result.DeletedCount, idsList.Count, typeof(T).Name);
        }
        catch (MongoException ex)
        {
            _logger.LogError(ex, "MongoDB error during bulk delete of {Count} entities of type {EntityType}", idsList.Count, typeof(T).Name);
            throw new InvalidOperationException("Database error during bulk delete", ex);
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("BulkDeleteAsync operation was cancelled for {Count} entities of type {EntityType}", idsList.Count, typeof(T).Name);
            throw;
        }
    }

    #endregion
}
