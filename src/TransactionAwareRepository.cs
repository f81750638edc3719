using Microsoft.Extensions.Logging;
using MongoDB.Driver;
using Draveza.AI.Data.Mongodb.Contracts;
using Draveza.AI.Data.Mongodb.Models;
using System.Diagnostics;
using System.Linq.Expressions;

namespace Draveza.AI.Data.Mongodb;

/// <summary>
/// Transaction-aware repository wrapper that logs operations and automatically uses the current session
/// </summary>
/// <typeparam name="T">The entity type</typeparam>
public class TransactionAwareRepository<T> : IGenericRepository<T> where T : class
{
    /// <summary>
    /// Each public method times the call to the inner repository, adds one audit entry to the unit
    /// of work for success or failure, and rethrows any exception unchanged.
    /// </summary>
    private readonly IGenericRepository<T> _baseRepository;
    private readonly IUnitOfWork _unitOfWork;
    private readonly ILogger<TransactionAwareRepository<T>> _logger;
    private readonly string _collectionName;
    private readonly string _entityType;

    /// <summary>
    /// Initializes a new instance of the <see cref="TransactionAwareRepository{T}"/> class
    /// </summary>
    public TransactionAwareRepository(
        IGenericRepository<T> baseRepository,
        IUnitOfWork unitOfWork,
        ILogger<TransactionAwareRepository<T>> logger)
    {
        _baseRepository = baseRepository ?? throw new ArgumentNullException(nameof(baseRepository));
        _unitOfWork = unitOfWork ?? throw new ArgumentNullException(nameof(unitOfWork));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // The collection name recorded in the audit trail is worked out from the type name, so an
        // entity type named Order is recorded as "orders". This only labels entries and does not
        // choose the collection used.
        _collectionName = typeof(T).Name.ToLowerInvariant() + "s";
        _entityType = typeof(T).Name;
    }

    /// <summary>
    /// Retrieves an entity by its unique identifier with transaction awareness
    /// </summary>
    public async Task<T> GetByIdAsync(string id, CancellationToken cancellationToken = default)
    {
        // The overloads without a session pass the unit of work's session along; the overload
        // below does the timing and the audit entry.
        return await GetByIdAsync(id, _unitOfWork.Session, cancellationToken);
    }

    /// <summary>
    /// Retrieves an entity by its unique identifier with specific session and transaction awareness
    /// </summary>
    public async Task<T> GetByIdAsync(string id, IClientSessionHandle? session = null, CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();
        // When the caller supplies a session, it is used instead of the shared one, and the audit
        // entry still goes to this unit of work.
        var actualSession = session ?? _unitOfWork.Session;
        
        try
        {
            // ExecuteWithSession only awaits the delegate; the session is bound through the
            // actualSession argument.
            var result = await ExecuteWithSession(async () => 
                await _baseRepository.GetByIdAsync(id, actualSession, cancellationToken));
            
            // The stopwatch is stopped before the audit call, so the logging time is not counted
            // in the recorded duration.
            stopwatch.Stop();
            _unitOfWork.LogOperation("GetById", _collectionName, _entityType, id, 
                duration: stopwatch.Elapsed, isSuccess: true);
            
            return result;
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            _unitOfWork.LogOperation("GetById", _collectionName, _entityType, id, 
                duration: stopwatch.Elapsed, isSuccess: false, errorMessage: ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Retrieves a collection of entities that match the specified filter with transaction awareness
    /// </summary>
    public async Task<IEnumerable<T>> ListAsync(Expression<Func<T, bool>> filter, CancellationToken cancellationToken = default)
    {
        return await ListAsync(filter, _unitOfWork.Session, cancellationToken);
    }

    /// <summary>
    /// Retrieves a collection of entities that match the specified filter with specific session and transaction awareness
    /// </summary>
    public async Task<IEnumerable<T>> ListAsync(Expression<Func<T, bool>> filter, IClientSessionHandle? session = null, CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();
        var actualSession = session ?? _unitOfWork.Session;
        
        try
        {
            var results = await ExecuteWithSession(async () => 
                await _baseRepository.ListAsync(filter, actualSession, cancellationToken));
            
            stopwatch.Stop();
            // The results are materialized once, so the count in the audit entry matches what the
            // caller gets, and any lazy sequence is enumerated only once.
            var resultsList = results.ToList();
            _unitOfWork.LogOperation("List", _collectionName, _entityType, 
                documentCount: resultsList.Count, duration: stopwatch.Elapsed, isSuccess: true);
            
            return resultsList;
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            _unitOfWork.LogOperation("List", _collectionName, _entityType, 
                duration: stopwatch.Elapsed, isSuccess: false, errorMessage: ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Inserts a new entity into the collection with transaction awareness
    /// </summary>
    public async Task InsertAsync(T entity, CancellationToken cancellationToken = default)
    {
        await InsertAsync(entity, _unitOfWork.Session, cancellationToken);
    }

    /// <summary>
    /// Inserts a new entity into the collection with specific session and transaction awareness
    /// </summary>
    public async Task InsertAsync(T entity, IClientSessionHandle? session = null, CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();
        var actualSession = session ?? _unitOfWork.Session;
        
        try
        {
            await ExecuteWithSession(async () => 
                await _baseRepository.InsertAsync(entity, actualSession, cancellationToken));
            
            stopwatch.Stop();
            // Single-document writes always record a count of one, even when the write fails or
            // matches nothing.
            _unitOfWork.LogOperation("Insert", _collectionName, _entityType, 
                documentCount: 1, duration: stopwatch.Elapsed, isSuccess: true);
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            _unitOfWork.LogOperation("Insert", _collectionName, _entityType, 
                documentCount: 1, duration: stopwatch.Elapsed, isSuccess: false, errorMessage: ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Updates an existing entity in the collection with transaction awareness
    /// </summary>
    public async Task UpdateAsync(T entity, CancellationToken cancellationToken = default)
    {
        await UpdateAsync(entity, _unitOfWork.Session, cancellationToken);
    }

    /// <summary>
    /// Updates an existing entity in the collection with specific session and transaction awareness
    /// </summary>
    public async Task UpdateAsync(T entity, IClientSessionHandle? session = null, CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();
        var actualSession = session ?? _unitOfWork.Session;
        
        try
        {
            await ExecuteWithSession(async () => 
                await _baseRepository.UpdateAsync(entity, actualSession, cancellationToken));
            
            stopwatch.Stop();
            _unitOfWork.LogOperation("Update", _collectionName, _entityType, 
                documentCount: 1, duration: stopwatch.Elapsed, isSuccess: true);
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            _unitOfWork.LogOperation("Update", _collectionName, _entityType, 
                documentCount: 1, duration: stopwatch.Elapsed, isSuccess: false, errorMessage: ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Deletes an entity from the collection by its unique identifier with transaction awareness
    /// </summary>
    public async Task DeleteAsync(string id, CancellationToken cancellationToken = default)
    {
        await DeleteAsync(id, _unitOfWork.Session, cancellationToken);
    }

    /// <summary>
    /// Deletes an entity from the collection by its unique identifier with specific session and transaction awareness
    /// </summary>
    public async Task DeleteAsync(string id, IClientSessionHandle? session = null, CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();
        var actualSession = session ?? _unitOfWork.Session;
        
        try
        {
            await ExecuteWithSession(async () => 
                await _baseRepository.DeleteAsync(id, actualSession, cancellationToken));
            
            stopwatch.Stop();
            // The id is logged as EntityId for deletes, but not for inserts and updates, which
            // only record the count.
            _unitOfWork.LogOperation("Delete", _collectionName, _entityType, id, 
                documentCount: 1, duration: stopwatch.Elapsed, isSuccess: true);
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            _unitOfWork.LogOperation("Delete", _collectionName, _entityType, id, 
                documentCount: 1, duration: stopwatch.Elapsed, isSuccess: false, errorMessage: ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Retrieves a collection of entities that match the specified pattern in the specified field with transaction awareness
    /// </summary>
    public async Task<IEnumerable<T>> ListByPatternAsync(
        string fieldName,
        string pattern,
        PatternType type = PatternType.Auto,
        CancellationToken cancellationToken = default)
    {
        return await ListByPatternAsync(fieldName, pattern, type, _unitOfWork.Session, cancellationToken);
    }

    /// <summary>
    /// Retrieves a collection of entities that match the specified pattern in the specified field with specific session and transaction awareness
    /// </summary>
    public async Task<IEnumerable<T>> ListByPatternAsync(
        string fieldName,
        string pattern,
        PatternType type = PatternType.Auto,
        IClientSessionHandle? session = null,
        CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();
        var actualSession = session ?? _unitOfWork.Session;
        
        try
        {
            var results = await ExecuteWithSession(async () => 
                await _baseRepository.ListByPatternAsync(fieldName, pattern, type, actualSession, cancellationToken));
            
            stopwatch.Stop();
            var resultsList = results.ToList();
            // The field name, pattern and pattern type are stored as metadata, so a slow or failed
            // pattern query can be traced back to its inputs.
            _unitOfWork.LogOperation("ListByPattern", _collectionName, _entityType, 
                documentCount: resultsList.Count, duration: stopwatch.Elapsed, isSuccess: true, 
                metadata: new Dictionary<string, object> 
                { 
                    ["FieldName"] = fieldName, 
                    ["Pattern"] = pattern, 
                    ["PatternType"] = type 
                });
            
            return resultsList;
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            _unitOfWork.LogOperation("ListByPattern", _collectionName, _entityType, 
                duration: stopwatch.Elapsed, isSuccess: false, errorMessage: ex.Message,
                metadata: new Dictionary<string, object> 
                { 
                    ["FieldName"] = fieldName, 
                    ["Pattern"] = pattern, 
                    ["PatternType"] = type 
                });
            throw;
        }
    }

    /// <summary>
    /// Bulk inserts multiple entities with transaction awareness
    /// </summary>
    public async Task BulkInsertAsync(IEnumerable<T> entities, CancellationToken cancellationToken = default)
    {
        await BulkInsertAsync(entities, _unitOfWork.Session, cancellationToken);
    }

    /// <summary>
    /// Bulk inserts multiple entities with specific session and transaction awareness
    /// </summary>
    public async Task BulkInsertAsync(IEnumerable<T> entities, IClientSessionHandle? session = null, CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();
        var actualSession = session ?? _unitOfWork.Session;
        // The sequence is materialized before the timer block, so a lazy source is enumerated
        // once, and the count is known for the failure entry as well.
        var entitiesList = entities.ToList();
        
        try
        {
            await ExecuteWithSession(async () => 
                await _baseRepository.BulkInsertAsync(entitiesList, actualSession, cancellationToken));
            
            stopwatch.Stop();
            _unitOfWork.LogOperation("BulkInsert", _collectionName, _entityType, 
                documentCount: entitiesList.Count, duration: stopwatch.Elapsed, isSuccess: true);
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            _unitOfWork.LogOperation("BulkInsert", _collectionName, _entityType, 
                documentCount: entitiesList.Count, duration: stopwatch.Elapsed, isSuccess: false, errorMessage: ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Bulk updates multiple entities with transaction awareness
    /// </summary>
    public async Task BulkUpdateAsync(IEnumerable<T> entities, CancellationToken cancellationToken = default)
    {
        await BulkUpdateAsync(entities, _unitOfWork.Session, cancellationToken);
    }

    /// <summary>
    /// Bulk updates multiple entities with specific session and transaction awareness
    /// </summary>
    public async Task BulkUpdateAsync(IEnumerable<T> entities, IClientSessionHandle? session = null, CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();
        var actualSession = session ?? _unitOfWork.Session;
        // As with bulk insert, the list is made once so that the count sent to the repository is
        // the same count that gets logged.
        var entitiesList = entities.ToList();
        
        try
        {
            await ExecuteWithSession(async () => 
                await _baseRepository.BulkUpdateAsync(entitiesList, actualSession, cancellationToken));
            
            stopwatch.Stop();
            _unitOfWork.LogOperation("BulkUpdate", _collectionName, _entityType, 
                documentCount: entitiesList.Count, duration: stopwatch.Elapsed, isSuccess: true);
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            _unitOfWork.LogOperation("BulkUpdate", _collectionName, _entityType, 
                documentCount: entitiesList.Count, duration: stopwatch.Elapsed, isSuccess: false, errorMessage: ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Bulk deletes multiple entities by their IDs with transaction awareness
    /// </summary>
    public async Task BulkDeleteAsync(IEnumerable<string> ids, CancellationToken cancellationToken = default)
    {
        await BulkDeleteAsync(ids, _unitOfWork.Session, cancellationToken);
    }

    /// <summary>
    /// Bulk deletes multiple entities by their IDs with specific session and transaction awareness
    /// </summary>
    public async Task BulkDeleteAsync(IEnumerable<string> ids, IClientSessionHandle? session = null, CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();
        var actualSession = session ?? _unitOfWork.Session;
        // The count is the number of ids requested, not the number of documents actually deleted.
        var idsList = ids.ToList();
        
        try
        {
            await ExecuteWithSession(async () => 
                await _baseRepository.BulkDeleteAsync(idsList, actualSession, cancellationToken));
            
            stopwatch.Stop();
            _unitOfWork.LogOperation("BulkDelete", _collectionName, _entityType, 
                documentCount: idsList.Count, duration: stopwatch.Elapsed, isSuccess: true);
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            _unitOfWork.LogOperation("BulkDelete", _collectionName, _entityType, 
                documentCount: idsList.Count, duration: stopwatch.Elapsed, isSuccess: false, errorMessage: ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Executes an operation with the current unit of work session
    /// </summary>
    private async Task<TResult> ExecuteWithSession<TResult>(Func<Task<TResult>> operation)
    {
        // This is a plain pass-through that adds no retry or session handling. It gives every
        // operation the same wrapper to route through.
        return await operation();
    }

    /// <summary>
    /// Executes an operation with the current unit of work session (void return)
    /// </summary>
    private async Task ExecuteWithSession(Func<Task> operation)
    {
        await operation();
    }
}
