using System.Diagnostics;
using Draveza.AI.Data.Mongodb.Contracts;
using Draveza.AI.Data.Mongodb.Extensions;
using Draveza.AI.Data.Mongodb.Factories;
using Draveza.AI.Data.Mongodb.Models;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using MongoDB.Bson;
using MongoDB.Driver;
using Xunit;

namespace Draveza.AI.Data.Mongodb.Tests;

/// <summary>
/// Classes in the "stub" collection share one server, and xUnit does not run them in parallel with
/// each other.
/// </summary>
[Collection("stub")]
public class ChangeStreamTests(StubFixture stub)
{
    private readonly CancellationToken ct = CancellationToken.None;

    /// <summary>
    /// Each host gets its own database. The final list call fills the "Product:List:{ }" entry that
    /// Evicted watches. Without it, an eviction check would pass at once.
    /// </summary>
    private async Task<(IHost, IRepository<Product>, IMemoryCache, Product)> StartHost(bool enableChangeStreams)
    {
        var builder = Host.CreateApplicationBuilder();
        builder.Services.AddMongoDbRepositories(stub.Server.ConnectionString, "db" + Guid.NewGuid().ToString("N"));
        builder.Services.AddHybridCaching(TimeSpan.FromMinutes(5), o =>
        {
            // The Address test writes through all three of these names, so each must be watched.
            o.MonitoredCollections = new[] { "products", "addresss", "addresses", "address" };
            o.EnableChangeStreams = enableChangeStreams;
            o.MaxAwaitTime = TimeSpan.FromMilliseconds(200);
        });
        var host = builder.Build();
        await host.StartAsync();
        await Task.Delay(500); // the listener opens its change stream in the background
        var repository = host.Services.CreateScope().ServiceProvider.GetRequiredService<IRepository<Product>>();
        var product = new Product { Name = "Watched" };
        await repository.InsertAsync(product, ct);
        await repository.ListAsync(p => true, ct);
        return (host, repository, host.Services.GetRequiredService<IMemoryCache>(), product);
    }

    // A write through another path: the factory's BsonDocument view of the same collection.
    private static Task RenameElsewhere(IHost host, Product product) =>
        host.Services.CreateScope().ServiceProvider.GetRequiredService<DynamicRepositoryFactory>()
            .CreateBsonRepositoryFor<Product>()
            .UpdateAsync(product.ToBsonDocument().Set("Name", "Elsewhere"), CancellationToken.None);

    // The listener removes the entity entry, then the type's list entries.
    private static async Task<bool> Evicted(IMemoryCache cache, int milliseconds, string key = "Product:List:{ }")
    {
        // Polls every 50 ms, so 5000 allows up to 100 checks. Returns true as soon as the key is
        // gone.
        for (var waited = 0; waited < milliseconds; waited += 50)
        {
            if (!cache.TryGetValue(key, out _)) return true;
            await Task.Delay(50);
        }
        return false;
    }

    [Fact]
    public async Task Listener_RemovesCachedEntriesChangedElsewhere_UntilStopped()
    {
        var (host, repository, cache, product) = await StartHost(enableChangeStreams: true);
        using var _ = host;

        await RenameElsewhere(host, product);
        Assert.True(await Evicted(cache, 5000));
        // With the entry gone, the read reaches the database and sees the new name.
        Assert.Equal("Elsewhere", (await repository.GetByIdAsync(product.Id, ct)).Name);

        // Once stopped, the listener no longer evicts. The list is cached again and must survive
        // the rename for a full second.
        await host.StopAsync();
        await repository.ListAsync(p => true, ct);
        await RenameElsewhere(host, product);
        Assert.False(await Evicted(cache, 1000));
    }

    [Fact]
    public async Task Listener_WithChangeStreamsDisabled_WatchesNothing()
    {
        var (host, _, cache, product) = await StartHost(enableChangeStreams: false);
        using var _h = host;

        await RenameElsewhere(host, product);

        Assert.False(await Evicted(cache, 1000));
        // Insert also cached the entity entry, and with streams off it stays.
        Assert.True(cache.TryGetValue($"Product:GetById:{product.Id}", out _));
        await host.StopAsync();
    }

    [Fact]
    public async Task Listener_FindsTypesWhoseNameEndsInS_ForRepositoryPluralAndSingularCollections()
    {
        var (host, _, cache, _) = await StartHost(enableChangeStreams: true);
        using var _h = host;
        var services = host.Services.CreateScope().ServiceProvider;
        var factory = services.GetRequiredService<DynamicRepositoryFactory>();
        var home = new Address { Street = "Main" };
        await services.GetRequiredService<IRepository<Address>>().InsertAsync(home, ct);

        // This write goes to the collection derived from the type.
        await factory.CreateBsonRepositoryFor<Address>().UpdateAsync(home.ToBsonDocument().Set("Street", "Elsewhere"), ct);
        Assert.True(await Evicted(cache, 5000, $"Address:GetById:{home.Id}"));

        // Entries are seeded by hand. Eviction then shows that a write to either spelling maps
        // back to Address keys.
        foreach (var collection in new[] { "addresses", "address" })
        {
            var id = ObjectId.GenerateNewId();
            cache.Set($"Address:GetById:{id}", home);
            await factory.CreateBsonRepository(collection).InsertAsync(new BsonDocument("_id", id), ct);
            Assert.True(await Evicted(cache, 5000, $"Address:GetById:{id}"));
        }
        await host.StopAsync();
    }

    [Fact]
    public async Task Listener_StopsReadingAStreamTheServerClosed()
    {
        var (host, _, _, _) = await StartHost(enableChangeStreams: true);
        using var _h = host;

        // Dropping the watched collection ends its stream on the server. The half-second wait lets
        // the listener notice.
        await host.Services.GetRequiredService<IMongoDatabase>().DropCollectionAsync("products");
        await Task.Delay(500);
        var cpu = Process.GetCurrentProcess().TotalProcessorTime;
        await Task.Delay(1000);

        // A listener that kept polling the closed stream would use far more than 500 ms of CPU in
        // this one-second window.
        Assert.True(Process.GetCurrentProcess().TotalProcessorTime - cpu < TimeSpan.FromMilliseconds(500));
        await host.StopAsync();
    }
}

public class Address : BaseEntity
{
    public string Street { get; set; } = "";
}
