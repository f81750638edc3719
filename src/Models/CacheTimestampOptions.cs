using System.Dynamic;

namespace Draveza.AI.Data.Mongodb.Models;

/// <summary>
/// Configuration options for cache timestamp handling
/// </summary>
public class CacheTimestampOptions
{
    /// <summary>
    /// Whether to automatically set cache timestamps when entities are cached
    /// </summary>
    public bool EnableAutoTimestamps { get; set; } = true;

    /// <summary>
    /// Field name for storing cache timestamps in BsonDocument and ExpandoObject
    /// </summary>
    public string TimestampFieldName { get; set; } = "__cacheTimestamp";

    /// <summary>
    /// Whether to fallback to UpdatedAt when no cache timestamp is found
    /// </summary>
    public bool UseTimestampedEntityFallback { get; set; } = true;

    /// <summary>
    /// Whether to preserve user-set timestamps instead of overwriting them
    /// </summary>
    public bool PreserveUserTimestamps { get; set; } = true;

    /// <summary>
    /// Entity types that should be excluded from cache timestamp handling
    /// </summary>
    public HashSet<Type> ExcludedTypes { get; set; } = new();

    /// <summary>
    /// Whether to actually handle BsonDocument timestamps (if false, let the cache handle it internally)
    /// </summary>
    public bool HandleBsonDocuments { get; set; } = true;

    /// <summary>
    /// Whether to actually handle ExpandoObject timestamps (if false, let the cache handle it internally)
    /// </summary>
    public bool HandleExpandoObjects { get; set; } = true;
}
