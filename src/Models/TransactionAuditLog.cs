namespace Draveza.AI.Data.Mongodb.Models;

/// <summary>
/// Comprehensive audit log for a transaction batch
/// </summary>
public class TransactionAuditLog
{
    /// <summary>
    /// Transaction start timestamp
    /// </summary>
    public DateTime StartTime { get; set; }

    /// <summary>
    /// Transaction end timestamp
    /// </summary>
    public DateTime? EndTime { get; set; }

    /// <summary>
    /// MongoDB session ID
    /// </summary>
    public string SessionId { get; set; } = string.Empty;

    /// <summary>
    /// Whether the transaction committed successfully
    /// </summary>
    public bool IsCommitted { get; set; } = false;

    /// <summary>
    /// Individual audit entries for each operation
    /// </summary>
    public List<TransactionAuditEntry> Entries { get; set; } = new();

    /// <summary>
    /// Total transaction duration
    /// </summary>
    public TimeSpan TotalDuration => EndTime.HasValue ? EndTime.Value - StartTime : TimeSpan.Zero;

    /// <summary>
    /// Number of successful operations
    /// </summary>
    public int SuccessfulOperations => Entries.Count(e => e.IsSuccess);

    /// <summary>
    /// Number of failed operations
    /// </summary>
    public int FailedOperations => Entries.Count(e => !e.IsSuccess);
}

/// <summary>
/// Individual audit entry for a transaction operation
/// </summary>
public class TransactionAuditEntry
{
    /// <summary>
    /// Timestamp of the operation
    /// </summary>
    public DateTime Timestamp { get; set; }

    /// <summary>
    /// Operation type (save, update, delete, bulk_save, bulk_delete)
    /// </summary>
    public string Operation { get; set; } = string.Empty;

    /// <summary>
    /// Collection name
    /// </summary>
    public string CollectionName { get; set; } = string.Empty;

    /// <summary>
    /// Entity type name
    /// </summary>
    public string EntityType { get; set; } = string.Empty;

    /// <summary>
    /// Entity ID (for single operations)
    /// </summary>
    public string? EntityId { get; set; }

    /// <summary>
    /// Number of documents affected (for bulk operations)
    /// </summary>
    public int? DocumentCount { get; set; }

    /// <summary>
    /// Operation duration
    /// </summary>
    public TimeSpan Duration { get; set; }

    /// <summary>
    /// Whether the operation succeeded
    /// </summary>
    public bool IsSuccess { get; set; }

    /// <summary>
    /// Error message if operation failed
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Additional metadata
    /// </summary>
    public Dictionary<string, object> Metadata { get; set; } = new();
}
