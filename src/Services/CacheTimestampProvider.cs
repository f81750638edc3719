/*
 * Stores, reads and clears a cache timestamp on an object, choosing where to keep it from the
 * object's runtime kind. A BsonDocument gets an element, and an ExpandoObject an entry, under
 * TimestampFieldName; any other object uses a DateTime or DateTime? property or field of that
 * name, found by reflection. When HandleBsonDocuments or HandleExpandoObjects is off, that kind
 * falls to the reflection path instead. Reads fall back to an UpdatedAt value when
 * UseTimestampedEntityFallback is set. Each public method catches exceptions, logging them and
 * returning null or doing nothing.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MongoDB.Bson;
using Draveza.AI.Data.Mongodb.Contracts;
using Draveza.AI.Data.Mongodb.Models;
using System.Collections.Concurrent;
using System.Reflection;

namespace Draveza.AI.Data.Mongodb.Services;

/// <summary>
/// Implementation of cache timestamp provider using a configured field for BsonDocument and ExpandoObject and reflection for POCOs
/// </summary>
public class CacheTimestampProvider : ICacheTimestampProvider
{
    private readonly CacheTimestampOptions _options;
    private readonly ILogger<CacheTimestampProvider> _logger;

    public CacheTimestampProvider(
        IOptions<CacheTimestampOptions> options,
        ILogger<CacheTimestampProvider> logger)
    {
        _options = options.Value;
        _logger = logger;
    }

    /// <summary>
    /// Returns early on null, when auto timestamps are off, or when the exact runtime type is in
    /// ExcludedTypes; a subclass of an excluded type is still stamped. Any earlier value is
    /// overwritten.
    /// </summary>
    public void SetCacheTimestamp(object entity, DateTime timestamp)
    {
        if (entity == null || !_options.EnableAutoTimestamps) return;

        var entityType = entity.GetType();
        if (_options.ExcludedTypes.Contains(entityType)) return;

        try
        {
            // BsonDocument is tested first; with its flag off it reaches the reflection path,
            // which usually finds no member of that name and only logs.
            switch (entity)
            {
                case BsonDocument bsonDoc when _options.HandleBsonDocuments:
                    SetBsonDocumentTimestamp(bsonDoc, timestamp);
                    break;

                case System.Dynamic.ExpandoObject expando when _options.HandleExpandoObjects:
                    SetExpandoObjectTimestamp(expando, timestamp);
                    break;

                default:
                    SetPocoTimestamp(entity, timestamp);
                    break;
            }

            _logger.LogDebug("Set cache timestamp for entity type {EntityType}", entityType.Name);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to set cache timestamp for entity type {EntityType}", entityType.Name);
        }
    }

    /// <summary>
    /// Neither EnableAutoTimestamps nor ExcludedTypes is checked here, so a read can return a value
    /// for an object that SetCacheTimestamp would skip.
    /// </summary>
    public DateTime? GetCacheTimestamp(object entity)
    {
        if (entity == null) return null;

        try
        {
            return entity switch
            {
                BsonDocument bsonDoc when _options.HandleBsonDocuments => GetBsonDocumentTimestamp(bsonDoc),
                System.Dynamic.ExpandoObject expando when _options.HandleExpandoObjects => GetExpandoObjectTimestamp(expando),
                _ => GetPocoTimestamp(entity)
            };
        }
        catch (Exception ex)
        {
            // Failures are logged only at Debug level and read as "no timestamp".
            _logger.LogDebug(ex, "Failed to get cache timestamp for entity type {EntityType}", entity.GetType().Name);
            return null;
        }
    }

    public bool HasCacheTimestamp(object entity)
    {
        // Also true when the value comes only from the UpdatedAt fallback.
        return GetCacheTimestamp(entity) != null;
    }

    public void RemoveCacheTimestamp(object entity)
    {
        // This honours EnableAutoTimestamps but not ExcludedTypes.
        if (entity == null || !_options.EnableAutoTimestamps) return;

        try
        {
            switch (entity)
            {
                case BsonDocument bsonDoc when _options.HandleBsonDocuments:
                    RemoveBsonDocumentTimestamp(bsonDoc);
                    break;

                case System.Dynamic.ExpandoObject expando when _options.HandleExpandoObjects:
                    RemoveExpandoObjectTimestamp(expando);
                    break;

                default:
                    RemovePocoTimestamp(entity);
                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to remove cache timestamp for entity type {EntityType}", entity.GetType().Name);
        }
    }

    #region BsonDocument Timestamp Handling

    /// <summary>
    /// BsonDateTime keeps millisecond precision, so a later read returns the value truncated to
    /// milliseconds and converted to UTC.
    /// </summary>
    private void SetBsonDocumentTimestamp(BsonDocument document, DateTime timestamp)
    {
        // Use the configured field name
        document[_options.TimestampFieldName] = BsonDateTime.Create(timestamp);
    }

    private DateTime? GetBsonDocumentTimestamp(BsonDocument document)
    {
        // First check for the explicit timestamp field
        if (document.Contains(_options.TimestampFieldName))
        {
            var timestampValue = document[_options.TimestampFieldName];
            // A field that holds a non-date value returns null here, and the UpdatedAt fallback is
            // not tried.
            return timestampValue.IsValidDateTime ? timestampValue.ToUniversalTime() : null;
        }

        // Fallback to UpdatedAt if configured and available
        if (_options.UseTimestampedEntityFallback && document.Contains("UpdatedAt"))
        {
            var updatedAtValue = document["UpdatedAt"];
            return updatedAtValue.IsValidDateTime ? updatedAtValue.ToUniversalTime() : null;
        }

        return null;
    }

    private void RemoveBsonDocumentTimestamp(BsonDocument document)
    {
        // Remove the configured timestamp field
        document.Remove(_options.TimestampFieldName);
    }

    #endregion

    #region ExpandoObject Timestamp Handling

    private void SetExpandoObjectTimestamp(System.Dynamic.ExpandoObject expando, DateTime timestamp)
    {
        // Use the configured field name
        ((IDictionary<string, object>)expando)[_options.TimestampFieldName] = timestamp;
    }

    private DateTime? GetExpandoObjectTimestamp(System.Dynamic.ExpandoObject expando)
    {
        // ExpandoObject always implements this dictionary interface, so the cast does not yield
        // null.
        var expandoDict = expando as IDictionary<string, object>;
        
        // First check for the explicit timestamp field
        if (expandoDict.TryGetValue(_options.TimestampFieldName, out var timestampValue))
        {
            // A DateTimeOffset gives its clock time with the offset dropped, a string is parsed
            // with current-culture rules, and any other value gives null without trying UpdatedAt.
            return timestampValue switch
            {
                DateTime dt => dt,
                DateTimeOffset dto => dto.DateTime,
                string str when DateTime.TryParse(str, out var parsed) => parsed,
                _ => null
            };
        }

        // Fallback to UpdatedAt if configured and available
        if (_options.UseTimestampedEntityFallback && expandoDict.TryGetValue("UpdatedAt", out var updatedAtValue))
        {
            return updatedAtValue switch
            {
                DateTime dt => dt,
                DateTimeOffset dto => dto.DateTime,
                string str when DateTime.TryParse(str, out var parsed) => parsed,
                _ => null
            };
        }

        return null;
    }

    private void RemoveExpandoObjectTimestamp(System.Dynamic.ExpandoObject expando)
    {
        var expandoDict = expando as IDictionary<string, object>;
        expandoDict.Remove(_options.TimestampFieldName);
    }

    #endregion

    #region POCO Timestamp Handling

    /// <summary>
    /// A property is preferred over a field, and only DateTime or DateTime? members qualify;
    /// CanWrite is true for a private setter too, and the lookup is case-sensitive.
    /// </summary>
    private void SetPocoTimestamp(object entity, DateTime timestamp)
    {
        var entityType = entity.GetType();

        // Try to find a cache timestamp property
        var timestampProperty = entityType.GetProperty(_options.TimestampFieldName, 
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        
        if (timestampProperty != null && timestampProperty.CanWrite && 
            (timestampProperty.PropertyType == typeof(DateTime) || 
             timestampProperty.PropertyType == typeof(DateTime?)))
        {
            timestampProperty.SetValue(entity, timestamp);
            return;
        }

        // Try to find a cache timestamp field
        var timestampField = entityType.GetField(_options.TimestampFieldName, 
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        
        // Readonly fields are skipped, since writing to them through reflection is not wanted
        // here.
        if (timestampField != null && !timestampField.IsInitOnly && 
            (timestampField.FieldType == typeof(DateTime) || 
             timestampField.FieldType == typeof(DateTime?)))
        {
            timestampField.SetValue(entity, timestamp);
            return;
        }

        // Finding no member is not an error: the object is left unchanged and only a Debug message
        // is written.
        _logger.LogDebug("No timestamp field found for POCO type {EntityType}. Consider adding a {FieldName} property or use BsonDocument/ExpandoObject for dynamic timestamps.", 
            entityType.Name, _options.TimestampFieldName);
    }

    /// <summary>
    /// A matching member that holds null returns null at once, so the UpdatedAt fallback is only
    /// reached when no member of that name and type exists.
    /// </summary>
    private DateTime? GetPocoTimestamp(object entity)
    {
        var entityType = entity.GetType();

        // Try to get timestamp from configured field property
        var timestampProperty = entityType.GetProperty(_options.TimestampFieldName, 
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        
        if (timestampProperty != null && timestampProperty.CanRead && 
            (timestampProperty.PropertyType == typeof(DateTime) || 
             timestampProperty.PropertyType == typeof(DateTime?)))
        {
            var value = timestampProperty.GetValue(entity);
            return value as DateTime?;
        }

        // Try to get timestamp from configured field field
        var timestampField = entityType.GetField(_options.TimestampFieldName, 
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        
        if (timestampField != null && 
            (timestampField.FieldType == typeof(DateTime) || 
             timestampField.FieldType == typeof(DateTime?)))
        {
            var value = timestampField.GetValue(entity);
            return value as DateTime?;
        }

        // Try to get timestamp from ITimestampedEntity interface (UpdatedAt)
        if (_options.UseTimestampedEntityFallback && entity is ITimestampedEntity timestampedEntity)
        {
            // For BaseEntity subclasses this yields UpdatedAt, which starts as the construction
            // time, so such entities always report a timestamp.
            return timestampedEntity.UpdatedAt;
        }

        return null;
    }

    /// <summary>
    /// Only nullable members can be cleared; a plain DateTime member is left as it is.
    /// </summary>
    private void RemovePocoTimestamp(object entity)
    {
        var entityType = entity.GetType();

        // Try to set as null for Nullable<DateTime> properties
        var timestampProperty = entityType.GetProperty(_options.TimestampFieldName, 
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        
        if (timestampProperty != null && timestampProperty.CanWrite && 
            timestampProperty.PropertyType == typeof(DateTime?))
        {
            timestampProperty.SetValue(entity, null);
            return;
        }

        // Try to set as null for Nullable<DateTime> fields
        var timestampField = entityType.GetField(_options.TimestampFieldName, 
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        
        if (timestampField != null && !timestampField.IsInitOnly && 
            timestampField.FieldType == typeof(DateTime?))
        {
            timestampField.SetValue(entity, null);
        }
    }

    #endregion
}
