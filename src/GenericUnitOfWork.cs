/*
 * Wraps one MongoDB client session per instance and records everything done through it in a
 * TransactionAuditLog. The constructor starts the session, and BeginTransactionAsync,
 * CommitTransactionAsync and AbortTransactionAsync drive that session's transaction, each adding
 * its own entry through LogOperation. GetRepository hands out one TransactionAwareRepository per
 * entity type, which wraps a GenericRepository over the shared database and receives this
 * instance. Repository calls therefore default to this session and append timed entries to the
 * same AuditLog. A transaction must be begun before it is committed. Dispose aborts any
 * transaction still open and then disposes the session.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MongoDB.Driver;
using Draveza.AI.Data.Mongodb.Contracts;
using Draveza.AI.Data.Mongodb.Models;

namespace Draveza.AI.Data.Mongodb;

/// <summary>
/// Generic implementation of Unit of Work pattern for MongoDB with session management and transaction support
/// </summary>
public class GenericUnitOfWork : IUnitOfWork
{
    private readonly IMongoClient _mongoClient;
    private readonly IMongoDatabase _database;
    /// <summary>
    /// Kept after construction so GetRepository can create a typed logger for each repository and
    /// wrapper it builds.
    /// </summary>
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<GenericUnitOfWork> _logger;
    /// <summary>
    /// The timestamp provider and its options are passed unchanged to every base repository that
    /// GetRepository creates.
    /// </summary>
    private readonly ICacheTimestampProvider _timestampProvider;
    private readonly IOptions<CacheTimestampOptions> _timestampOptions;
    /// <summary>
    /// Maps each entity type to one wrapper for the life of this unit of work; values are stored as
    /// object and cast back in GetRepository.
    /// </summary>
    private readonly Dictionary<Type, object> _repositories = new();
    /// <summary>
    /// Set in Dispose's finally block, so a later Dispose call does nothing even if the first one
    /// hit an exception.
    /// </summary>
    private bool _disposed = false;

    /// <summary>
    /// Gets the current MongoDB session
    /// </summary>
    public IClientSessionHandle Session { get; private set; }

    /// <summary>
    /// Gets the transaction audit log
    /// </summary>
    public TransactionAuditLog AuditLog { get; private set; }

    /// <summary>
    /// Gets a value indicating whether a transaction is currently active
    /// </summary>
    public bool IsInTransaction => Session.IsInTransaction;

    /// <summary>
    /// Initializes a new instance of the <see cref="GenericUnitOfWork"/> class
    /// </summary>
    public GenericUnitOfWork(
        IMongoClient mongoClient,
        IMongoDatabase database,
        ILoggerFactory loggerFactory,
        ICacheTimestampProvider timestampProvider,
        IOptions<CacheTimestampOptions> timestampOptions)
    {
        // All dependencies are checked before StartSession runs, so a null argument throws before
        // any session is opened.
        _mongoClient = mongoClient ?? throw new ArgumentNullException(nameof(mongoClient));
        _database = database ?? throw new ArgumentNullException(nameof(database));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        _timestampProvider = timestampProvider ?? throw new ArgumentNullException(nameof(timestampProvider));
        _timestampOptions = timestampOptions ?? throw new ArgumentNullException(nameof(timestampOptions));
        _logger = loggerFactory.CreateLogger<GenericUnitOfWork>();

        // Create a new session
        Session = _mongoClient.StartSession();
        // SessionId comes from the server session just started. StartTime here marks creation and
        // is overwritten when a transaction begins.
        AuditLog = new TransactionAuditLog
        {
            SessionId = Session.ServerSession.Id.ToString(),
            StartTime = DateTime.UtcNow
        };

        _logger.LogDebug("Unit of work created with session: {SessionId}", AuditLog.SessionId);
    }

    /// <summary>
    /// Begins a new database transaction
    /// </summary>
    public async Task BeginTransactionAsync(CancellationToken cancellationToken = default)
    {
        // IsInTransaction reads the session's own flag, so a second begin on the same unit of work
        // throws rather than nesting.
        if (IsInTransaction)
        {
            _logger.LogWarning("Transaction already started for session: {SessionId}", AuditLog.SessionId);
            throw new InvalidOperationException("Transaction already started");
        }

        try
        {
            Session.StartTransaction();
            // Reset so StartTime reflects when the transaction began, not when the unit of work
            // was created.
            AuditLog.StartTime = DateTime.UtcNow;
            
            _logger.LogInformation("Transaction started for session: {SessionId}", AuditLog.SessionId);
            
            // Log the transaction start
            LogOperation("BeginTransaction", "system", "transaction", 
                metadata: new Dictionary<string, object> { ["SessionId"] = AuditLog.SessionId });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to start transaction for session: {SessionId}", AuditLog.SessionId);
            // A failed start is still recorded as a failed entry before the exception is rethrown,
            // so the attempt stays in the audit log.
            LogOperation("BeginTransaction", "system", "transaction", 
                isSuccess: false, errorMessage: ex.Message,
                metadata: new Dictionary<string, object> { ["SessionId"] = AuditLog.SessionId });
            throw;
        }
    }

    /// <summary>
    /// Commits the current transaction
    /// </summary>
    public async Task CommitTransactionAsync(CancellationToken cancellationToken = default)
    {
        // Unlike abort, committing with no active transaction is an error and throws.
        if (!IsInTransaction)
        {
            _logger.LogWarning("No active transaction to commit for session: {SessionId}", AuditLog.SessionId);
            throw new InvalidOperationException("No active transaction to commit");
        }

        try
        {
            await Session.CommitTransactionAsync(cancellationToken);
            AuditLog.EndTime = DateTime.UtcNow;
            // EndTime and IsCommitted are set only after the server commit returns; if
            // CommitTransactionAsync throws, they keep their previous values.
            AuditLog.IsCommitted = true;
            
            // Entries.Count is read before the commit entry is added. With a begin and two
            // repository operations, it reports 3, counting the BeginTransaction entry but not
            // CommitTransaction.
            _logger.LogInformation("Transaction committed successfully for session: {SessionId}. Duration: {Duration}, Operations: {SuccessfulOps}/{TotalOps}", 
                AuditLog.SessionId, AuditLog.TotalDuration, AuditLog.SuccessfulOperations, AuditLog.Entries.Count);
            
            // Log the transaction commit
            LogOperation("CommitTransaction", "system", "transaction", 
                metadata: new Dictionary<string, object> 
                { 
                    ["SessionId"] = AuditLog.SessionId,
                    ["Duration"] = AuditLog.TotalDuration,
                    ["SuccessfulOperations"] = AuditLog.SuccessfulOperations,
                    ["TotalOperations"] = AuditLog.Entries.Count 
                });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to commit transaction for session: {SessionId}", AuditLog.SessionId);
            LogOperation("CommitTransaction", "system", "transaction", 
                isSuccess: false, errorMessage: ex.Message,
                metadata: new Dictionary<string, object> { ["SessionId"] = AuditLog.SessionId });
            throw;
        }
    }

    /// <summary>
    /// Aborts the current transaction
    /// </summary>
    public async Task AbortTransactionAsync(CancellationToken cancellationToken = default)
    {
        // Aborting without an active transaction only warns and returns, so cleanup code can call
        // it without checking state first.
        if (!IsInTransaction)
        {
            _logger.LogWarning("No active transaction to abort for session: {SessionId}", AuditLog.SessionId);
            return;
        }

        try
        {
            await Session.AbortTransactionAsync(cancellationToken);
            AuditLog.EndTime = DateTime.UtcNow;
            // IsCommitted is set to false explicitly here, and also in Dispose, to mark an aborted
            // transaction.
            AuditLog.IsCommitted = false;
            
            _logger.LogInformation("Transaction aborted for session: {SessionId}. Duration: {Duration}, Operations: {TotalOps}", 
                AuditLog.SessionId, AuditLog.TotalDuration, AuditLog.Entries.Count);
            
            // Log the transaction abort
            LogOperation("AbortTransaction", "system", "transaction", 
                metadata: new Dictionary<string, object> 
                { 
                    ["SessionId"] = AuditLog.SessionId,
                    ["Duration"] = AuditLog.TotalDuration,
                    ["TotalOperations"] = AuditLog.Entries.Count 
                });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to abort transaction for session: {SessionId}", AuditLog.SessionId);
            LogOperation("AbortTransaction", "system", "transaction", 
                isSuccess: false, errorMessage: ex.Message,
                metadata: new Dictionary<string, object> { ["SessionId"] = AuditLog.SessionId });
            throw;
        }
    }

    /// <summary>
    /// Gets a repository for the specified entity type with transaction awareness
    /// </summary>
    public IGenericRepository<T> GetRepository<T>() where T : class
    {
        // A cached wrapper is returned as is, so repeated calls for the same T share one instance.
        if (_repositories.TryGetValue(typeof(T), out var existingRepo))
        {
            return (IGenericRepository<T>)existingRepo;
        }

        // Create the base repository
        var baseRepositoryLogger = _loggerFactory.CreateLogger<GenericRepository<T>>();
        var baseRepository = new GenericRepository<T>(
            _database,
            baseRepositoryLogger,
            _timestampProvider,
            _timestampOptions,
            null);

        // Wrap it with transaction awareness
        var repositoryLogger = _loggerFactory.CreateLogger<TransactionAwareRepository<T>>();
        // Passing this lets the wrapper default to this unit of work's Session and record its
        // operations through LogOperation.
        var transactionAwareRepository = new TransactionAwareRepository<T>(
            baseRepository,
            this,
            repositoryLogger);
        
        // The wrapper is cached, not the base repository, so callers never get a repository that
        // skips audit logging.
        _repositories[typeof(T)] = transactionAwareRepository;
        return transactionAwareRepository;
    }

    /// <summary>
    /// Logs a database operation for audit purposes
    /// </summary>
    public void LogOperation(string operation, string collectionName, string entityType, 
        string entityId = null, int? documentCount = null, TimeSpan? duration = null,
        bool isSuccess = true, string errorMessage = null, Dictionary<string, object> metadata = null)
    {
        // Duration defaults to zero and Metadata to an empty dictionary, so neither is null on any
        // entry.
        var entry = new TransactionAuditEntry
        {
            Timestamp = DateTime.UtcNow,
            Operation = operation,
            CollectionName = collectionName,
            EntityType = entityType,
            EntityId = entityId,
            DocumentCount = documentCount,
            Duration = duration ?? TimeSpan.Zero,
            IsSuccess = isSuccess,
            ErrorMessage = errorMessage,
            Metadata = metadata ?? new Dictionary<string, object>()
        };

        // Entries are appended in call order and never removed for the life of this instance.
        AuditLog.Entries.Add(entry);
        
        // Successful operations log at Debug; failures log at Warning and include the error
        // message.
        if (isSuccess)
        {
            _logger.LogDebug("Operation logged: {Operation} on {CollectionName} ({EntityType}) - Success", 
                operation, collectionName, entityType);
        }
        else
        {
            _logger.LogWarning("Operation logged: {Operation} on {CollectionName} ({EntityType}) - Failed: {ErrorMessage}", 
                operation, collectionName, entityType, errorMessage);
        }
    }

    /// <summary>
    /// Disposes the unit of work and releases resources
    /// </summary>
    public void Dispose()
    {
        if (!_disposed)
        {
            try
            {
                // Dispose is synchronous, so any open transaction is aborted with the blocking
                // AbortTransaction rather than the async call.
                if (IsInTransaction)
                {
                    _logger.LogWarning("Disposing unit of work with active transaction. Aborting transaction for session: {SessionId}", 
                        AuditLog.SessionId);
                    Session.AbortTransaction();
                    AuditLog.EndTime = DateTime.UtcNow;
                    // Mirrors AbortTransactionAsync's bookkeeping, but adds no audit entry for
                    // this abort.
                    AuditLog.IsCommitted = false;
                }

                // Dispose the session
                Session?.Dispose();
                
                _logger.LogDebug("Unit of work disposed for session: {SessionId}", AuditLog.SessionId);
            }
            catch (Exception ex)
            {
                // Errors during abort or session disposal are logged and swallowed, so Dispose
                // does not throw to its caller.
                _logger.LogError(ex, "Error disposing unit of work for session: {SessionId}", AuditLog.SessionId);
            }
            finally
            {
                // Runs on both success and failure, so a failed dispose is not retried.
                _disposed = true;
            }
        }
    }
}
