/*
 * Watches each configured MongoDB collection through a change stream and evicts matching entries
 * from the in-memory cache. ExecuteAsync opens one stream per name in MonitoredCollections, stores
 * its cursor in _changeStreams and hands it to a background task that reads batches until
 * cancellation or until the server closes the stream. Each insert, update, replace or delete event
 * is mapped from its collection name to a loaded CLR type. The "{Type}:GetById:{id}" entry and
 * that type's List and ListByPattern entries are then removed from an IMemoryCache resolved in a
 * new scope. StopAsync disposes the stored cursors before the base stop runs.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Caching.Memory;
using System.Collections.Concurrent;

namespace Draveza.AI.Data.Mongodb.Services;

/// <summary>
/// Background service that listens to MongoDB change streams and invalidates cache accordingly
/// </summary>
public class CacheInvalidationListener : BackgroundService
{
    private readonly IMongoDatabase _database;
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<CacheInvalidationListener> _logger;
    private readonly CacheInvalidationOptions _options;
    /// <summary>
    /// Keyed by collection name; filled while the streams start and emptied by StopAsync, which
    /// disposes each cursor held here.
    /// </summary>
    private readonly ConcurrentDictionary<string, IChangeStreamCursor<ChangeStreamDocument<BsonDocument>>> _changeStreams;

    public CacheInvalidationListener(
        IMongoDatabase database,
        IServiceProvider serviceProvider,
        ILogger<CacheInvalidationListener> logger,
        IOptions<CacheInvalidationOptions> options)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
        _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _options = options.Value ?? throw new ArgumentNullException(nameof(options));
        _changeStreams = new ConcurrentDictionary<string, IChangeStreamCursor<ChangeStreamDocument<BsonDocument>>>();
    }

    /// <summary>
    /// Returns once every stream has been opened, while the reading tasks keep running; exceptions
    /// are logged here so they do not leave ExecuteAsync.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Cache invalidation listener starting...");

        try
        {
            await StartChangeStreamListeners(stoppingToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in cache invalidation listener");
        }
    }

    private async Task StartChangeStreamListeners(CancellationToken cancellationToken)
    {
        // When disabled, nothing is watched and ExecuteAsync finishes straight away.
        if (!_options.EnableChangeStreams)
        {
            _logger.LogInformation("Change streams are disabled; no collection is watched");
            return;
        }

        // Monitor specific collections
        foreach (var collectionName in _options.MonitoredCollections)
        {
            // Each collection has its own try, so a failure to open one stream only skips that
            // collection and the loop goes on.
            try
            {
                var collection = _database.GetCollection<BsonDocument>(collectionName);
                
                // The server filters out every other operation type before delivery, so only these
                // four reach ProcessChangeEvent.
                var pipeline = new EmptyPipelineDefinition<ChangeStreamDocument<BsonDocument>>()
                    .Match(change => 
                        change.OperationType == ChangeStreamOperationType.Insert ||
                        change.OperationType == ChangeStreamOperationType.Update ||
                        change.OperationType == ChangeStreamOperationType.Replace ||
                        change.OperationType == ChangeStreamOperationType.Delete);

                // UpdateLookup asks the server to attach the current full document to update
                // events; MaxAwaitTime bounds how long each wait for new events lasts before an
                // empty batch comes back.
                var options = new ChangeStreamOptions
                {
                    FullDocument = ChangeStreamFullDocumentOption.UpdateLookup,
                    MaxAwaitTime = _options.MaxAwaitTime
                };

                // Without a resume token or start time, the stream begins at the present, so
                // changes made before this call are never seen.
                var changeStream = await collection.WatchAsync(pipeline, options, cancellationToken);
                _changeStreams.TryAdd(collectionName, changeStream);

                // Start processing change stream in background
                _ = Task.Run(async () => await ProcessChangeStream(changeStream, collectionName, cancellationToken), cancellationToken);

                _logger.LogInformation("Started change stream listener for collection: {CollectionName}", collectionName);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to start change stream listener for collection: {CollectionName}", collectionName);
            }
        }
    }

    /// <summary>
    /// Events of one collection are awaited one after another, so they are handled in the order the
    /// stream delivers them.
    /// </summary>
    private async Task ProcessChangeStream(
        IChangeStreamCursor<ChangeStreamDocument<BsonDocument>> changeStream, 
        string collectionName, 
        CancellationToken cancellationToken)
    {
        _logger.LogInformation("Processing change stream for collection: {CollectionName}", collectionName);

        try
        {
            // An await window that passes with no events gives an empty batch; MoveNextAsync
            // returns false only once the server has closed the stream (e.g. the collection was
            // dropped or renamed), so false ends the loop.
            while (!cancellationToken.IsCancellationRequested)
            {
                // The token is passed here too, so a stop during a wait surfaces as
                // OperationCanceledException and is caught below.
                if (await changeStream.MoveNextAsync(cancellationToken))
                {
                    foreach (var change in changeStream.Current)
                    {
                        await ProcessChangeEvent(change, collectionName);
                    }
                }
                else
                {
                    break;
                }
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Change stream processing cancelled for collection: {CollectionName}", collectionName);
        }
        catch (Exception ex)
        {
            // Any other error ends reading for this collection; the stream is not reopened.
            _logger.LogError(ex, "Error processing change stream for collection: {CollectionName}", collectionName);
        }
    }

    private async Task ProcessChangeEvent(ChangeStreamDocument<BsonDocument> change, string collectionName)
    {
        try
        {
            // For an ObjectId key, ToString gives the 24-character hex form, the same form
            // BaseEntity.Id holds, so the cache key built later lines up with ids stored as
            // strings.
            var documentId = change.DocumentKey["_id"].ToString();
            var operationType = change.OperationType;

            _logger.LogDebug("Processing change event: {OperationType} for document {Id} in collection {CollectionName}", 
                operationType, documentId, collectionName);

            // Determine entity type from collection name
            var entityType = GetEntityTypeFromCollectionName(collectionName);
            // Events from a collection with no matching type are dropped after a warning, and
            // nothing is evicted.
            if (entityType == null)
            {
                _logger.LogWarning("Could not determine entity type for collection: {CollectionName}", collectionName);
                return;
            }

            // Invalidate cache for specific entity
            await InvalidateCacheForEntity(entityType, documentId, operationType);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing change event for collection: {CollectionName}", collectionName);
        }
    }

    private async Task InvalidateCacheForEntity(Type entityType, string documentId, ChangeStreamOperationType operationType)
    {
        // A scope is created per event and disposed when this method returns; GetService returns
        // null instead of throwing when no IMemoryCache is registered.
        using var scope = _serviceProvider.CreateScope();
        var memoryCache = scope.ServiceProvider.GetService<IMemoryCache>();
        
        if (memoryCache == null)
        {
            _logger.LogWarning("Memory cache not found in service provider");
            return;
        }

        try
        {
            // Remove specific entity cache entry (using the actual cache key format)
            var cacheKey = $"{entityType.Name}:GetById:{documentId}";
            // For entity type User and id abc, the key is "User:GetById:abc"; removing a key that
            // is not present does nothing.
            memoryCache.Remove(cacheKey);

            _logger.LogDebug("Invalidated cache for entity {EntityType} with id: {Id} due to {OperationType}", 
                entityType.Name, documentId, operationType);

            // The pipeline only lets these four types through, so this condition holds for every
            // event that reaches it.
            if (operationType == ChangeStreamOperationType.Insert ||
                operationType == ChangeStreamOperationType.Update ||
                operationType == ChangeStreamOperationType.Replace ||
                operationType == ChangeStreamOperationType.Delete)
            {
                // Any change can alter the result of a cached list query, so all list entries of
                // the type are dropped, not just those holding this document.
                RemoveListEntries(memoryCache, entityType.Name);
                _logger.LogDebug("Triggered list cache invalidation for entity type: {EntityType}", entityType.Name);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error invalidating cache for entity {EntityType} with id: {Id}", 
                entityType.Name, documentId);
        }
    }

    /// <summary>
    /// Removes the List and ListByPattern entries of one entity type (keys
    /// "{TypeName}:List:..." and "{TypeName}:ListByPattern:..."); MemoryCache lists its keys.
    /// </summary>
    internal static void RemoveListEntries(IMemoryCache cache, string entityTypeName)
    {
        // Only the concrete MemoryCache exposes its keys; with any other IMemoryCache
        // implementation, list entries stay in place.
        if (cache is not MemoryCache memoryCache) return;

        // For entity type "User", "User:List:page1" matches, but "UserProfile:List:page1" does
        // not, because the colon must follow the type name.
        foreach (var key in memoryCache.Keys.OfType<string>()
            .Where(k => k.StartsWith($"{entityTypeName}:List:") || k.StartsWith($"{entityTypeName}:ListByPattern:")))
        {
            cache.Remove(key);
        }
    }

    /// <summary>
    /// Tracing "users": the trailing s is dropped and the first letter is upper-cased to give
    /// "User"; "users" does not end in "es", so the candidates are {"User", "users"}. For
    /// "addresses" the candidates are {"Addresse", "address"}. Matching ignores case and namespace,
    /// and the first type found across all loaded assemblies wins. Every call scans every assembly,
    /// and a GetTypes failure is caught by the caller.
    /// </summary>
    private Type? GetEntityTypeFromCollectionName(string collectionName)
    {
        // Try to resolve entity type from collection name
        // Assumes collection name matches entity type name (e.g., "Users" collection -> "User" entity)
        var entityTypeName = collectionName.EndsWith('s') ? collectionName[..^1] : collectionName; // Simple pluralization removal
        // Throws IndexOutOfRange on an empty name or "s"; the caller's catch logs it and the
        // event is skipped.
        entityTypeName = char.ToUpper(entityTypeName[0]) + entityTypeName.Substring(1);
        // An "-es" plural ("addresses" -> "Address") or a name used as it is ("address") matches too
        var candidates = new[] { entityTypeName, collectionName.EndsWith("es") ? collectionName[..^2] : collectionName };

        // Look for the entity type in all loaded assemblies
        var entityType = AppDomain.CurrentDomain.GetAssemblies()
            .SelectMany(a => a.GetTypes())
            .FirstOrDefault(t => candidates.Contains(t.Name, StringComparer.OrdinalIgnoreCase));

        return entityType;
    }

    /// <summary>
    /// The cursors are disposed before base.StopAsync cancels the stopping token, which the reading
    /// tasks were also given.
    /// </summary>
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Cache invalidation listener stopping...");

        // Clean up change streams
        foreach (var kvp in _changeStreams)
        {
            try
            {
                var collectionName = kvp.Key;
                var changeStream = kvp.Value;
                
                changeStream.Dispose();
                _logger.LogInformation("Disposed change stream for collection: {CollectionName}", collectionName);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error disposing change stream for collection: {CollectionName}", kvp.Key);
            }
        }

        // Emptied after the loop, so a later stop finds nothing to dispose.
        _changeStreams.Clear();
        await base.StopAsync(cancellationToken);
    }
}

/// <summary>
/// Configuration options for cache invalidation
/// </summary>
public class CacheInvalidationOptions
{
    /// <summary>
    /// Empty by default, so no collection is watched until names are configured.
    /// </summary>
    public string[] MonitoredCollections { get; set; } = Array.Empty<string>();
    public bool EnableChangeStreams { get; set; } = true;
    public TimeSpan MaxAwaitTime { get; set; } = TimeSpan.FromSeconds(30);
}
