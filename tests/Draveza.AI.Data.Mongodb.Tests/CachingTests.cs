using Draveza.AI.Data.Mongodb.Contracts;
using Draveza.AI.Data.Mongodb.Decorators;
using Draveza.AI.Data.Mongodb.Extensions;
using Draveza.AI.Data.Mongodb.Models;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Driver;
using Xunit;

namespace Draveza.AI.Data.Mongodb.Tests;

/// <summary>
/// Tests in one xUnit collection share the StubFixture and never run in parallel.
/// </summary>
[Collection("stub")]
public class CachingTests(StubFixture stub)
{
    private readonly CancellationToken ct = CancellationToken.None;

    private async Task<(ServiceProvider, CachedRepository<Product>, IGenericRepository<Product>, Product)> Setup(TimeSpan? expiration = null)
    {
        var provider = stub.Services(s => s.AddRepositoryCaching(expiration));
        // Proves that IRepository resolves to the caching decorator, not the plain repository.
        var cached = Assert.IsType<CachedRepository<Product>>(provider.CreateScope().ServiceProvider.GetRequiredService<IRepository<Product>>());
        var product = new Product { Name = "Cached" };
        await cached.InsertAsync(product, ct);
        // The generic repository bypasses the cache and is used to change data behind its back.
        return (provider, cached, provider.GetRequiredService<IGenericRepository<Product>>(), product);
    }

    // Changes the stored document behind the cache's back.
    private async Task Rename(IGenericRepository<Product> direct, string id, string name)
    {
        var stored = await direct.GetByIdAsync(id, ct);
        stored.Name = name;
        await direct.UpdateAsync(stored, ct);
    }

    [Fact]
    public async Task ReadsAreServedFromCache_WritesRefreshEntityAndInvalidateLists()
    {
        var (provider, cached, direct, product) = await Setup();
        using var _ = provider;
        // Primes the list, pattern and predicate caches, so later asserts show whether writes
        // invalidated them.
        Assert.Single(await cached.ListAsync(p => true, ct));
        Assert.Single(await cached.ListByPatternAsync("Name", "cach*", PatternType.Auto, ct));
        async Task<int> Named(string name) => (await cached.ListAsync(p => p.Name == name, ct)).Count();
        Assert.Equal(1, await Named("Cached"));
        Assert.Equal(0, await Named("Other"));

        await Rename(direct, product.Id, "Behind");
        // The stale name proves GetById is served from the cache.
        Assert.Equal("Cached", (await cached.GetByIdAsync(product.Id, ct))!.Name);

        product.Name = "Updated";
        await cached.UpdateAsync(product, ct);
        Assert.Equal("Updated", (await cached.GetByIdAsync(product.Id, ct))!.Name);

        await cached.InsertAsync(new Product { Name = "Cached two" }, ct);
        Assert.Equal(2, (await cached.ListAsync(p => true, ct)).Count());
        // Only "Cached two" matches here, because the first product was renamed to "Updated".
        Assert.Single(await cached.ListByPatternAsync("Name", "cach*", PatternType.Auto, ct));

        await cached.DeleteAsync(product.Id, ct);
        Assert.Null(await cached.GetByIdAsync(product.Id, ct));
        Assert.Single(await cached.ListAsync(p => true, ct));
    }

    [Fact]
    public async Task WritesAndReadsInsideAnAbortedTransaction_LeaveNothingCached()
    {
        var (provider, cached, _, product) = await Setup();
        using var _ = provider;
        using var session = await provider.GetRequiredService<IMongoClient>().StartSessionAsync();
        session.StartTransaction();
        var rolledBack = new Product { Name = "Rolled back" };
        await cached.InsertAsync(rolledBack, session);
        product.Name = "Uncommitted";
        await cached.UpdateAsync(product, session);
        // Reads inside the session see the uncommitted writes, and after the abort none of them
        // may remain cached.
        Assert.NotNull(await cached.GetByIdAsync(rolledBack.Id, session));
        Assert.Equal(2, (await cached.ListAsync(p => true, session)).Count());
        Assert.Equal(2, (await cached.ListByPatternAsync("Name", "*", PatternType.Wildcard, session)).Count());
        await session.AbortTransactionAsync();

        Assert.Null(await cached.GetByIdAsync(rolledBack.Id, ct));
        Assert.Equal("Cached", (await cached.GetByIdAsync(product.Id, ct))!.Name);
        Assert.Single(await cached.ListAsync(p => true, ct));
        Assert.Single(await cached.ListByPatternAsync("Name", "*", PatternType.Wildcard, ct));
    }

    [Fact]
    public async Task GivenExpiration_IsTheOneUsed()
    {
        var (provider, cached, direct, product) = await Setup(TimeSpan.FromMilliseconds(300));
        using var _ = provider;
        await Rename(direct, product.Id, "Later");

        // Twice the 300 ms expiration, so the entry cached by the insert in Setup has expired.
        await Task.Delay(600);

        Assert.Equal("Later", (await cached.GetByIdAsync(product.Id, ct))!.Name);
    }

    [Fact]
    public async Task InvalidateMethods_RemoveWhatTheyName()
    {
        var (provider, cached, direct, product) = await Setup();
        using var _ = provider;
        await cached.ListAsync(p => true, ct);
        await Rename(direct, product.Id, "One");

        cached.InvalidateEntityCache(product.Id);
        Assert.Equal("One", (await cached.GetByIdAsync(product.Id, ct))!.Name);
        // Invalidating the entity leaves the list cache primed above, which still holds the old
        // name.
        Assert.Equal("Cached", (await cached.ListAsync(p => true, ct)).Single().Name);

        cached.InvalidateListCaches();
        Assert.Equal("One", (await cached.ListAsync(p => true, ct)).Single().Name);

        await Rename(direct, product.Id, "Two");
        cached.InvalidateCache($"Product:GetById:{product.Id}");
        Assert.Equal("Two", (await cached.GetByIdAsync(product.Id, ct))!.Name);

        await Rename(direct, product.Id, "Three");
        // A time a second ahead lies after every entry cached so far, so both the entity and the
        // list are reloaded.
        cached.InvalidateCacheByTimestamp(DateTime.UtcNow.AddSeconds(1));
        Assert.Equal("Three", (await cached.GetByIdAsync(product.Id, ct))!.Name);
        Assert.Equal("Three", (await cached.ListAsync(p => true, ct)).Single().Name);
    }
}
