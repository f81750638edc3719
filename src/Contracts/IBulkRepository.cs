/*
 * Declares batch insert, update and delete over entities of T, with deletes taking string ids.
 * Each operation has a second overload that also takes an optional MongoDB client session, so the
 * batch can run inside that session.
 */
using MongoDB.Driver;

namespace Draveza.AI.Data.Mongodb.Contracts
{
    public interface IBulkRepository<T>
    {
        Task BulkInsertAsync(IEnumerable<T> entities, CancellationToken cancellationToken = default);
        Task BulkInsertAsync(IEnumerable<T> entities, IClientSessionHandle? session = null, CancellationToken cancellationToken = default);
        Task BulkUpdateAsync(IEnumerable<T> entities, CancellationToken cancellationToken = default);
        Task BulkUpdateAsync(IEnumerable<T> entities, IClientSessionHandle? session = null, CancellationToken cancellationToken = default);
        Task BulkDeleteAsync(IEnumerable<string> ids, CancellationToken cancellationToken = default);
        Task BulkDeleteAsync(IEnumerable<string> ids, IClientSessionHandle? session = null, CancellationToken cancellationToken = default);
    }
}
