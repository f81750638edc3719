/*
 * Declares the data-access contract for one entity type: lookup by string id, listing by
 * expression filter or by field pattern, and single and bulk writes. Every operation comes in a
 * pair. One overload takes only a cancellation token, and the other also accepts an optional
 * IClientSessionHandle so the work can run inside a session, such as the one IUnitOfWork exposes.
 * IUnitOfWork.GetRepository hands out this interface.
 */
using Draveza.AI.Data.Mongodb.Models;
using MongoDB.Driver;
using System.Linq.Expressions;

namespace Draveza.AI.Data.Mongodb.Contracts
{
    /// <summary>
    /// Generic repository interface for basic CRUD operations.
    /// </summary>
    public interface IGenericRepository<T> where T : class
    {
        Task<T> GetByIdAsync(string id, CancellationToken cancellationToken = default);
        /// <summary>
        /// Passing a session as the second argument selects this overload, while a
        /// CancellationToken in that position binds to the overload above.
        /// </summary>
        Task<T> GetByIdAsync(string id, IClientSessionHandle session = null, CancellationToken cancellationToken = default);

        Task<IEnumerable<T>> ListAsync(Expression<Func<T, bool>> filter, CancellationToken cancellationToken = default);
        Task<IEnumerable<T>> ListAsync(Expression<Func<T, bool>> filter, IClientSessionHandle session = null, CancellationToken cancellationToken = default);

        Task InsertAsync(T entity, CancellationToken cancellationToken = default);
        Task InsertAsync(T entity, IClientSessionHandle session = null, CancellationToken cancellationToken = default);

        Task UpdateAsync(T entity, CancellationToken cancellationToken = default);
        Task UpdateAsync(T entity, IClientSessionHandle session = null, CancellationToken cancellationToken = default);

        Task DeleteAsync(string id, CancellationToken cancellationToken = default);
        Task DeleteAsync(string id, IClientSessionHandle session = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// The field to match is named by a string rather than an expression, and the pattern kind
        /// defaults to PatternType.Auto when it is omitted.
        /// </summary>
        Task<IEnumerable<T>> ListByPatternAsync(string fieldName, string pattern, PatternType type = PatternType.Auto, CancellationToken cancellationToken = default);
        Task<IEnumerable<T>> ListByPatternAsync(string fieldName, string pattern, PatternType type = PatternType.Auto, IClientSessionHandle session = null, CancellationToken cancellationToken = default);

        // Bulk operations
        Task BulkInsertAsync(IEnumerable<T> entities, CancellationToken cancellationToken = default);
        /// <summary>
        /// Bulk members take sequences instead of single items, and deletion takes string ids just
        /// as DeleteAsync does.
        /// </summary>
        Task BulkInsertAsync(IEnumerable<T> entities, IClientSessionHandle session = null, CancellationToken cancellationToken = default);

        Task BulkUpdateAsync(IEnumerable<T> entities, CancellationToken cancellationToken = default);
        Task BulkUpdateAsync(IEnumerable<T> entities, IClientSessionHandle session = null, CancellationToken cancellationToken = default);

        Task BulkDeleteAsync(IEnumerable<string> ids, CancellationToken cancellationToken = default);
        Task BulkDeleteAsync(IEnumerable<string> ids, IClientSessionHandle session = null, CancellationToken cancellationToken = default);
    }
}
