/*
 * Declares the single-item contract shared by repositories: get by string id, list by expression
 * filter or field pattern, insert, update and delete, each with a plain and a session-aware
 * overload. Unlike IGenericRepository, it puts no class constraint on T and has no bulk members.
 * It is a separate interface, not a base of IGenericRepository.
 */
using Draveza.AI.Data.Mongodb.Models;
using MongoDB.Driver;
using System.Linq.Expressions;

namespace Draveza.AI.Data.Mongodb.Contracts
{
    /// <summary>
    /// Base repository interface shared between generic and collection-specific repositories
    /// </summary>
    public interface IRepository<T>
    {
        Task<T> GetByIdAsync(string id, CancellationToken cancellationToken = default);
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
        /// fieldName selects the document field to match, and type chooses how pattern is read,
        /// with PatternType.Auto used when it is omitted.
        /// </summary>
        Task<IEnumerable<T>> ListByPatternAsync(string fieldName, string pattern, PatternType type = PatternType.Auto, CancellationToken cancellationToken = default);
        Task<IEnumerable<T>> ListByPatternAsync(string fieldName, string pattern, PatternType type = PatternType.Auto, IClientSessionHandle session = null, CancellationToken cancellationToken = default);
    }
}
