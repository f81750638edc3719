/*
 * Sets, reads, checks and removes a cache timestamp attached to an entity, which is passed in
 * typed only as object.
 */
namespace Draveza.AI.Data.Mongodb.Contracts
{
    public interface ICacheTimestampProvider
    {
        void SetCacheTimestamp(object entity, DateTime timestamp);
        DateTime? GetCacheTimestamp(object entity);
        bool HasCacheTimestamp(object entity);
        void RemoveCacheTimestamp(object entity);
    }
}
