using Draveza.AI.Data.Mongodb.Models;
using MongoDB.Driver;

namespace Draveza.AI.Data.Mongodb.Contracts
{
    /// <summary>
    /// Unit of Work pattern for managing multi-document transactions and audit trails
    /// </summary>
    public interface IUnitOfWork : IDisposable
    {
        /// <summary>
        /// Current MongoDB session
        /// </summary>
        IClientSessionHandle Session { get; }

        /// <summary>
        /// Audit log for tracking transaction operations
        /// </summary>
        TransactionAuditLog AuditLog { get; }

        /// <summary>
        /// Indicates if currently in a transaction
        /// </summary>
        bool IsInTransaction { get; }

        /// <summary>
        /// Starts a new MongoDB transaction
        /// </summary>
        Task BeginTransactionAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Commits the current transaction
        /// </summary>
        Task CommitTransactionAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Aborts the current transaction
        /// </summary>
        Task AbortTransactionAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets a repository for the specified entity type
        /// </summary>
        IGenericRepository<T> GetRepository<T>() where T : class;

        /// <summary>
        /// Logs an operation to the audit trail
        /// </summary>
        void LogOperation(
            string operation,
            string collectionName,
            string entityType,
            string entityId = null,
            int? documentCount = null,
            TimeSpan? duration = null,
            bool isSuccess = true,
            string errorMessage = null,
            Dictionary<string, object> metadata = null);
    }
}
