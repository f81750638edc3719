/*
 * Wraps another IRepository<T> in an in-process memory cache. Reads by id, by filter expression or
 * by field pattern are looked up under keys built from the type name, the operation and its
 * arguments; on a miss they are fetched from the inner repository and stored. Writes go to the
 * inner repository first, then refresh or remove the entry for that id and call
 * InvalidateListCaches. A cached entity is served only while its cache timestamp, read through
 * ICacheTimestampProvider, is not older than a per-type cutoff that InvalidateCacheByTimestamp
 * keeps in the same cache. Nothing read or written inside an open transaction is stored in the
 * cache.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using Draveza.AI.Data.Mongodb.Contracts;
using Draveza.AI.Data.Mongodb.Extensions;
using Draveza.AI.Data.Mongodb.Models;
using Draveza.AI.Data.Mongodb.Services;
using System.Linq.Expressions;

namespace Draveza.AI.Data.Mongodb.Decorators
{
    public class CachedRepository<T> : IRepository<T> where T : class
    {
        /// <summary>
        /// The undecorated repository that receives every miss and every write.
        /// </summary>
        private readonly IRepository<T> _repository;
        private readonly IMemoryCache _cache;
        private readonly ILogger<CachedRepository<T>> _logger;
        /// <summary>
        /// Gives each entity's cache timestamp, which is used both to check the entity against the
        /// cutoff and to write the eviction log message.
        /// </summary>
        private readonly ICacheTimestampProvider _timestampProvider;
        /// <summary>
        /// The absolute lifetime given to each entry that CreateCacheOptions builds; the per-type
        /// cutoff entry does not use it.
        /// </summary>
        private readonly TimeSpan _defaultCacheExpiration;
        /// <summary>
        /// The short type name that starts every key this instance builds, so entity types with
        /// different names keep separate keys.
        /// </summary>
        private readonly string _entityTypeName;

        /// <summary>
        /// The repository parameter is either passed in explicitly or resolved from the keyed
        /// registration that Decorate keeps under DecoratedServiceKey, so the decorator gets the
        /// inner implementation rather than another decorator. A null or absent cacheExpiration
        /// gives a 15 minute absolute lifetime.
        /// </summary>
        public CachedRepository(
            [FromKeyedServices(ServiceCollectionExtensions.DecoratedServiceKey)] IRepository<T> repository,
            IMemoryCache cache,
            ILogger<CachedRepository<T>> logger,
            ICacheTimestampProvider timestampProvider,
            TimeSpan? cacheExpiration = null)
        {
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
            _cache = cache ?? throw new ArgumentNullException(nameof(cache));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _timestampProvider = timestampProvider ?? throw new ArgumentNullException(nameof(timestampProvider));
            _defaultCacheExpiration = cacheExpiration ?? TimeSpan.FromMinutes(15);
            _entityTypeName = typeof(T).Name;
        }

        public async Task<T?> GetByIdAsync(string id, CancellationToken cancellationToken = default)
        {
            // Passes a null session so that both overloads share one path.
            return await GetByIdAsync(id, null, cancellationToken);
        }

        public async Task<T?> GetByIdAsync(string id, IClientSessionHandle? session = null, CancellationToken cancellationToken = default)
        {
            // The cache is checked before the session is looked at, so a hit is returned even when
            // a session or transaction is passed in.
            var cacheKey = GenerateCacheKey("GetById", id);
            
            if (_cache.TryGetValue(cacheKey, out T? cachedEntity))
            {
                // An entry older than the cutoff is removed here, and the lookup falls through to
                // the inner repository, which then caches the fresh result again.
                if (IsCacheEntryValid(cachedEntity))
                {
                    _logger.LogDebug("Cache hit for {EntityType} with id: {Id}", _entityTypeName, id);
                    return cachedEntity;
                }
                else
                {
                    _logger.LogDebug("Cache entry expired for {EntityType} with id: {Id}, removing", _entityTypeName, id);
                    _cache.Remove(cacheKey);
                }
            }

            _logger.LogDebug("Cache miss for {EntityType} with id: {Id}", _entityTypeName, id);
            var entity = await _repository.GetByIdAsync(id, session, cancellationToken);
            
            // Null results are not cached, so repeated lookups of a missing id always reach the
            // database; nor is a read inside a transaction, which may still be rolled back.
            if (entity != null && session?.IsInTransaction != true)
            {
                var cacheEntryOptions = CreateCacheOptions(entity);
                _cache.Set(cacheKey, entity, cacheEntryOptions);
                _logger.LogDebug("Cached {EntityType} with id: {Id}", _entityTypeName, id);
            }

            return entity;
        }

        public async Task<IEnumerable<T>> ListAsync(Expression<Func<T, bool>> filter, CancellationToken cancellationToken = default)
        {
            return await ListAsync(filter, null, cancellationToken);
        }

        public async Task<IEnumerable<T>> ListAsync(Expression<Func<T, bool>> filter, IClientSessionHandle? session = null, CancellationToken cancellationToken = default)
        {
            // The key is the filter as the driver renders it for the server, so captured variables
            // appear as their values and two calls share an entry only when they send one query.
            var rendered = Builders<T>.Filter.Where(filter).Render(new RenderArgs<T>(BsonSerializer.LookupSerializer<T>(), BsonSerializer.SerializerRegistry));
            // The key is List plus the rendered JSON. For example, x => x.Age > n renders a
            // different document for n = 30 than for n = 40, so the two calls get different keys.
            var cacheKey = GenerateCacheKey("List", rendered.ToString());
            
            if (_cache.TryGetValue(cacheKey, out IEnumerable<T>? cachedResults))
            {
                // The stored value is the List<T> set further down. ToList returns a new list on
                // each hit, though the entities in it are still the cached objects.
                var results = cachedResults!.ToList();
                
                // One invalid entity drops the whole entry: of three cached results, if any one
                // has a timestamp before the cutoff, the query goes back to the inner repository.
                if (results.All(IsCacheEntryValid))
                {
                    _logger.LogDebug("Cache hit for {EntityType} list query", _entityTypeName);
                    return results;
                }
                else
                {
                    _logger.LogDebug("Cache entries expired for {EntityType} list query, removing", _entityTypeName);
                    _cache.Remove(cacheKey);
                }
            }

            _logger.LogDebug("Cache miss for {EntityType} list query", _entityTypeName);
            // Materialised once so that the count, the first-item lookup and the stored list all
            // see the same results.
            var entities = (await _repository.ListAsync(filter, session, cancellationToken)).ToList();
            
            // Empty results are not cached, nor results read inside a transaction. Expiry options
            // are derived from the first entity only; for example, for three results only item 0's
            // timestamp is consulted.
            if (entities.Any() && session?.IsInTransaction != true)
            {
                var cacheEntryOptions = CreateCacheOptions(entities.First());
                _cache.Set(cacheKey, entities, cacheEntryOptions);
                _logger.LogDebug("Cached {EntityType} list query with {Count} results", _entityTypeName, entities.Count);
            }

            return entities;
        }

        public async Task InsertAsync(T entity, CancellationToken cancellationToken = default)
        {
            await InsertAsync(entity, null, cancellationToken);
        }

        public async Task InsertAsync(T entity, IClientSessionHandle? session = null, CancellationToken cancellationToken = default)
        {
            // The inner insert runs first; if it throws, the cache is left unchanged.
            await _repository.InsertAsync(entity, session, cancellationToken);
            
            // The id is read by reflection after the insert, so an Id the store assigned during
            // insert is picked up. A write inside a transaction may still be rolled back, so its
            // entry is removed rather than set.
            var id = GetEntityId(entity);
            if (id != null && session?.IsInTransaction == true)
            {
                InvalidateEntityCache(id);
            }
            else if (id != null)
            {
                var cacheKey = GenerateCacheKey("GetById", id);
                var cacheOptions = CreateCacheOptions(entity);
                _cache.Set(cacheKey, entity, cacheOptions);
                _logger.LogDebug("Cached newly inserted {EntityType} with id: {Id}", _entityTypeName, id);
            }

            // List entries are dropped after every insert, including one inside a transaction or
            // one with no readable id, because a cached query may now lack the new entity.
            InvalidateListCaches();
        }

        public async Task UpdateAsync(T entity, CancellationToken cancellationToken = default)
        {
            await UpdateAsync(entity, null, cancellationToken);
        }

        public async Task UpdateAsync(T entity, IClientSessionHandle? session = null, CancellationToken cancellationToken = default)
        {
            // As in InsertAsync, if the inner update throws, the cache is left unchanged.
            await _repository.UpdateAsync(entity, session, cancellationToken);
            
            // As in InsertAsync, a write inside a transaction removes the entry rather than sets it.
            var id = GetEntityId(entity);
            if (id != null && session?.IsInTransaction == true)
            {
                InvalidateEntityCache(id);
            }
            else if (id != null)
            {
                var cacheKey = GenerateCacheKey("GetById", id);
                var cacheOptions = CreateCacheOptions(entity);
                _cache.Set(cacheKey, entity, cacheOptions);
                _logger.LogDebug("Updated cache for {EntityType} with id: {Id}", _entityTypeName, id);
            }

            InvalidateListCaches();
        }

        public async Task DeleteAsync(string id, CancellationToken cancellationToken = default)
        {
            await DeleteAsync(id, null, cancellationToken);
        }

        public async Task DeleteAsync(string id, IClientSessionHandle? session = null, CancellationToken cancellationToken = default)
        {
            // The inner delete runs first. The entry for that id is then removed whether or not a
            // transaction is open, since a removal cannot put uncommitted data into the cache.
            await _repository.DeleteAsync(id, session, cancellationToken);
            
            var cacheKey = GenerateCacheKey("GetById", id);
            _cache.Remove(cacheKey);
            _logger.LogDebug("Removed {EntityType} with id: {Id} from cache", _entityTypeName, id);

            InvalidateListCaches();
        }

        public async Task<IEnumerable<T>> ListByPatternAsync(string fieldName, string pattern, PatternType type = PatternType.Auto, CancellationToken cancellationToken = default)
        {
            return await ListByPatternAsync(fieldName, pattern, type, null, cancellationToken);
        }

        public async Task<IEnumerable<T>> ListByPatternAsync(string fieldName, string pattern, PatternType type = PatternType.Auto, IClientSessionHandle? session = null, CancellationToken cancellationToken = default)
        {
            // The key joins the field name, the pattern and the pattern type, for example
            // Name:ab*:Auto, so the same pattern with another type gets a separate entry.
            var cacheKey = GenerateCacheKey("ListByPattern", $"{fieldName}:{pattern}:{type}");
            
            if (_cache.TryGetValue(cacheKey, out IEnumerable<T>? cachedResults))
            {
                var results = cachedResults!.ToList();
                
                // Cached results are validated, and re-fetched when any is invalid, in the same
                // way as in ListAsync.
                if (results.All(IsCacheEntryValid))
                {
                    _logger.LogDebug("Cache hit for {EntityType} pattern query", _entityTypeName);
                    return results;
                }
                else
                {
                    _logger.LogDebug("Cache entries expired for {EntityType} pattern query, removing", _entityTypeName);
                    _cache.Remove(cacheKey);
                }
            }

            _logger.LogDebug("Cache miss for {EntityType} pattern query", _entityTypeName);
            var entities = (await _repository.ListByPatternAsync(fieldName, pattern, type, session, cancellationToken)).ToList();
            
            // The same rules as in ListAsync apply: empty or in-transaction results are not
            // stored, and expiry comes from the first entity.
            if (entities.Any() && session?.IsInTransaction != true)
            {
                var cacheEntryOptions = CreateCacheOptions(entities.First());
                _cache.Set(cacheKey, entities, cacheEntryOptions);
                _logger.LogDebug("Cached {EntityType} pattern query with {Count} results", _entityTypeName, entities.Count);
            }

            return entities;
        }

        /// <summary>
        /// Removes the key exactly as given, with no type prefix added, so the caller must pass the
        /// full form that GenerateCacheKey builds, such as Order:GetById:42.
        /// </summary>
        public void InvalidateCache(string key)
        {
            _cache.Remove(key);
            _logger.LogDebug("Invalidated cache key: {Key}", key);
        }

        /// <summary>
        /// Removes only the entry for that id; list entries holding this entity stay until they are
        /// invalidated or expire.
        /// </summary>
        public void InvalidateEntityCache(string id)
        {
            var cacheKey = GenerateCacheKey("GetById", id);
            _cache.Remove(cacheKey);
            _logger.LogDebug("Invalidated cache for {EntityType} with id: {Id}", _entityTypeName, id);
        }

        /// <summary>
        /// Entries of this type whose cache timestamp is older than the given one are no longer
        /// valid; the cutoff is kept in the shared cache, so every scope honours it.
        /// </summary>
        public void InvalidateCacheByTimestamp(DateTime timestamp)
        {
            // Stored with no entry options, so the cutoff has no expiration set, and a later call
            // replaces it even with an earlier time.
            _cache.Set(GenerateCacheKey("InvalidatedBefore", string.Empty), timestamp);
            _logger.LogDebug("Cache invalidation by timestamp triggered for {EntityType} at {Timestamp}", _entityTypeName, timestamp);
        }

        /// <summary>
        /// Calls CacheInvalidationListener.RemoveListEntries with the shared cache and this type's
        /// name; entries stored by id are not touched here.
        /// </summary>
        public void InvalidateListCaches()
        {
            CacheInvalidationListener.RemoveListEntries(_cache, _entityTypeName);
            _logger.LogDebug("List cache invalidation triggered for {EntityType}", _entityTypeName);
        }

        private string GenerateCacheKey(string operation, string identifier)
        {
            // Keys take the form type:operation:identifier, so for a T named Order and id 42 the
            // key for that id is Order:GetById:42.
            return $"{_entityTypeName}:{operation}:{identifier}";
        }

        private MemoryCacheEntryOptions CreateCacheOptions(T entity)
        {
            // An entry leaves the cache after 5 minutes without a read or when its absolute
            // lifetime ends, whichever comes first. With the 15 minute default, an entry read
            // every minute still goes at 15 minutes.
            var options = new MemoryCacheEntryOptions()
                .SetAbsoluteExpiration(_defaultCacheExpiration)
                .SetSlidingExpiration(TimeSpan.FromMinutes(5));

            // The timestamp only changes what the eviction log records; both branches give the
            // same expiry.
            var cacheTimestamp = _timestampProvider.GetCacheTimestamp(entity);
            if (cacheTimestamp.HasValue)
            {
                options.RegisterPostEvictionCallback((key, value, reason, state) =>
                {
                    _logger.LogDebug("Cache entry evicted: {Key}, Reason: {Reason}, Timestamp: {Timestamp}", 
                        key, reason, cacheTimestamp);
                });
            }
            else
            {
                options.RegisterPostEvictionCallback((key, value, reason, state) =>
                {
                    _logger.LogDebug("Cache entry evicted: {Key}, Reason: {Reason}", key, reason);
                });
            }

            return options;
        }

        private string? GetEntityId(T entity)
        {
            // Reflection looks for a public property named Id, then one named _id. If neither
            // exists the result is null, and callers skip the entry for that id.
            var idProperty = typeof(T).GetProperty("Id") ?? typeof(T).GetProperty("_id");
            // A non-string id is turned into its ToString text, so ObjectId or int ids become
            // their text form in the key.
            return idProperty?.GetValue(entity)?.ToString();
        }

        private bool IsCacheEntryValid(T entity)
        {
            // A non-null entity is valid unless its cache timestamp is older than the cutoff set by
            // InvalidateCacheByTimestamp.
            if (entity == null) return false;
            
            var timestamp = _timestampProvider.GetCacheTimestamp(entity);

            // For example, a timestamp of 10:00 with a cutoff of 10:05 is invalid. A timestamp
            // equal to the cutoff, a missing timestamp or a missing cutoff all count as valid.
            return !(timestamp.HasValue
                && _cache.TryGetValue(GenerateCacheKey("InvalidatedBefore", string.Empty), out DateTime cutoff)
                && timestamp.Value < cutoff);
        }
    }
}
