/*
 * Tests the generic MongoDB repository end to end against the shared fixture's server. Each test
 * gets a freshly named database from stub.Services(), so every collection starts empty and counts
 * such as Single or Empty are exact. The tests cover the single-document calls with and without a
 * client session, which bad inputs raise ArgumentException and which raise
 * InvalidOperationException, the narrower repository contracts, the pattern search modes and the
 * bulk writes. Results are read back through the repository, so what gets checked is the stored
 * state and not the objects in memory.
 */
using Draveza.AI.Data.Mongodb.Contracts;
using Draveza.AI.Data.Mongodb.Extensions;
using Draveza.AI.Data.Mongodb.Models;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Bson;
using MongoDB.Driver;
using Xunit;

namespace Draveza.AI.Data.Mongodb.Tests;

[Collection("stub")]
public class RepositoryTests(StubFixture stub)
{
    /// <summary>
    /// Passing this token picks the overloads without a session; the session overloads are taken
    /// later by passing an IClientSessionHandle instead.
    /// </summary>
    private readonly CancellationToken ct = CancellationToken.None;

    [Fact]
    public async Task Crud_WithAndWithoutSession_StampsAndRoundTrips()
    {
        using var provider = stub.Services();
        var repository = provider.GetRequiredService<IGenericRepository<Product>>();
        // CreatedAt starts at the Unix epoch, so the check after the insert can only pass if
        // InsertAsync overwrote it with the current time.
        var product = new Product { Name = "Lamp", Price = 10, CreatedAt = DateTime.UnixEpoch };
        var before = DateTime.UtcNow;

        await repository.InsertAsync(product, ct);
        // before is taken ahead of the insert, so any stamp made during the call must be at or
        // after it.
        Assert.True(product.CreatedAt >= before);
        var stored = await repository.GetByIdAsync(product.Id, ct);
        Assert.Equal("Lamp", stored.Name);

        product.Name = "Desk lamp";
        await repository.UpdateAsync(product, ct);
        Assert.Equal("Desk lamp", (await repository.GetByIdAsync(product.Id, ct)).Name);
        // The new database holds only this product, so Single also proves that the update replaced
        // the document instead of adding a second one.
        Assert.Single(await repository.ListAsync(p => p.Price == 10, ct));

        await repository.DeleteAsync(product.Id, ct);
        // For an id that is well formed but no longer stored, GetByIdAsync returns null, while
        // DeleteAsync and UpdateAsync throw (see the error-path test).
        Assert.Null(await repository.GetByIdAsync(product.Id, ct));

        // The session comes from the IMongoClient registered in the same container, and the full
        // cycle is repeated through the session overloads.
        using var session = await provider.GetRequiredService<IMongoClient>().StartSessionAsync();
        var other = new Product { Name = "Chair" };
        await repository.InsertAsync(other, session);
        other.Price = 5;
        await repository.UpdateAsync(other, session);
        Assert.Equal(5, (await repository.GetByIdAsync(other.Id, session)).Price);
        Assert.Single(await repository.ListAsync(p => p.Name == "Chair", session));
        await repository.DeleteAsync(other.Id, session);
        // An empty result under p => true shows that the session delete worked and that the
        // earlier delete left nothing behind.
        Assert.Empty(await repository.ListAsync(p => true, session));
    }

    [Fact]
    public async Task ErrorPaths_BadIdsAreArgumentErrors_MissingAndDuplicateAreOperationErrors()
    {
        using var provider = stub.Services();
        var repository = provider.GetRequiredService<IGenericRepository<Product>>();

        // Blank strings and strings that do not parse as an ObjectId are rejected as
        // ArgumentException before any lookup.
        await Assert.ThrowsAsync<ArgumentException>(() => repository.GetByIdAsync(" ", ct));
        await Assert.ThrowsAsync<ArgumentException>(() => repository.GetByIdAsync("not-an-object-id", ct));
        await Assert.ThrowsAsync<ArgumentException>(() => repository.DeleteAsync("", ct));
        await Assert.ThrowsAsync<ArgumentException>(() => repository.DeleteAsync("12345", ct));

        // The product is never inserted, but its Id must already be well formed, because the calls
        // below expect InvalidOperationException rather than ArgumentException.
        var missing = new Product { Name = "Ghost" };
        await Assert.ThrowsAsync<InvalidOperationException>(() => repository.UpdateAsync(missing, ct));
        await Assert.ThrowsAsync<InvalidOperationException>(() => repository.DeleteAsync(missing.Id, ct));

        await repository.InsertAsync(missing, ct);
        // Reusing missing.Id after it has been stored forces a duplicate-key failure on the second
        // insert.
        var duplicate = new Product { Id = missing.Id, Name = "Twin" };
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => repository.InsertAsync(duplicate, ct));
        // The driver's MongoException is kept as InnerException under the
        // InvalidOperationException.
        Assert.IsAssignableFrom<MongoException>(error.InnerException);
    }

    [Fact]
    public async Task OtherContracts_ResolveToTheRepository_AndTheClientOverloadWorks()
    {
        // This test uses the overload of AddMongoDbRepositories that takes a client instance
        // instead of a connection string, with its own random database name.
        var client = new MongoClient(stub.Server.ConnectionString);
        using var provider = new ServiceCollection().AddLogging()
            .AddMongoDbRepositories(client, "db" + Guid.NewGuid().ToString("N"))
            .BuildServiceProvider();
        using var scope = provider.CreateScope();
        var repository = scope.ServiceProvider.GetRequiredService<IRepository<Product>>();
        var bulk = scope.ServiceProvider.GetRequiredService<IBulkRepository<Product>>();

        var product = new Product { Name = "Pen" };
        await repository.InsertAsync(product, ct);
        await bulk.BulkInsertAsync(new[] { new Product { Name = "Ink" } }, ct);
        // Pen goes in through IRepository and comes out through IBulkRepository, so both contracts
        // must reach the same collection.
        await bulk.BulkDeleteAsync(new[] { product.Id }, ct);

        Assert.Equal(new[] { "Ink" }, (await repository.ListAsync(p => true, ct)).Select(p => p.Name));
    }

    [Fact]
    public async Task Pattern_WildcardsAutoAndRegex_AreCaseInsensitive()
    {
        using var provider = stub.Services();
        var repository = provider.GetRequiredService<IGenericRepository<Product>>();
        await repository.BulkInsertAsync(new[] { "Apple pie", "apple tart", "Banana", "a.b", "axb" }
            .Select(name => new Product { Name = name }), ct);

        // Sorting the names makes the comparison independent of the order in which the server
        // returns documents.
        async Task<string[]> Find(string pattern, PatternType type) =>
            (await repository.ListByPatternAsync("Name", pattern, type, ct)).Select(p => p.Name).OrderBy(n => n).ToArray();

        // Upper-case APPLE* matches both the capitalised and the lower-case names, so matching
        // ignores case, and * matches the rest of each name.
        Assert.Equal(new[] { "Apple pie", "apple tart" }, await Find("APPLE*", PatternType.Wildcard));
        Assert.Equal(new[] { "Banana" }, await Find("?anana", PatternType.Wildcard));
        // In Auto mode % acts as a wildcard, so ban% finds Banana.
        Assert.Equal(new[] { "Banana" }, await Find("ban%", PatternType.Auto));
        // Wildcard mode treats the dot as a literal character: axb is not matched.
        Assert.Equal(new[] { "a.b" }, await Find("a.b*", PatternType.Wildcard));
        // The anchors make Auto treat the input as a regex, so the dot matches any character and
        // both a.b and axb are returned.
        Assert.Equal(new[] { "a.b", "axb" }, await Find("^a.b$", PatternType.Auto));
        Assert.Equal(new[] { "Apple pie", "apple tart" }, await Find("^apple", PatternType.Regex));
    }

    [Fact]
    public async Task Pattern_BadInput_Throws()
    {
        using var provider = stub.Services();
        var repository = provider.GetRequiredService<IGenericRepository<Product>>();

        // An unbalanced regex must fail, but any exception type is accepted here.
        await Assert.ThrowsAnyAsync<Exception>(() => repository.ListByPatternAsync("Name", "((", PatternType.Regex, ct));
        // An empty field name or a whitespace-only pattern is an ArgumentException in every mode.
        await Assert.ThrowsAsync<ArgumentException>(() => repository.ListByPatternAsync("", "a*", PatternType.Auto, ct));
        await Assert.ThrowsAsync<ArgumentException>(() => repository.ListByPatternAsync("Name", " ", PatternType.Auto, ct));
    }

    [Fact]
    public async Task Bulk_InsertUpdateDelete()
    {
        using var provider = stub.Services();
        var repository = provider.GetRequiredService<IGenericRepository<Product>>();
        var products = Enumerable.Range(1, 3).Select(i => new Product { Name = "P" + i, Price = i }).ToList();

        await repository.BulkInsertAsync(products, ct);
        // Prices become 10, 20 and 30 in memory, but only the first two products are sent, so the
        // stored values are 10, 20 and 3.
        products.ForEach(p => p.Price *= 10);
        await repository.BulkUpdateAsync(products.Take(2), ct);
        Assert.Equal(new[] { 3, 10, 20 }, (await repository.ListAsync(p => true, ct)).Select(p => p.Price).OrderBy(p => p));

        // The third id is well formed but unknown, and unlike single DeleteAsync, the bulk delete
        // does not fail on it.
        await repository.BulkDeleteAsync(new[] { products[0].Id, products[1].Id, ObjectId.GenerateNewId().ToString() }, ct);
        Assert.Equal("P3", Assert.Single(await repository.ListAsync(p => true, ct)).Name);
    }

    [Fact]
    public async Task Bulk_EmptyInputsDoNothing_MalformedIdAndDuplicatesThrow()
    {
        using var provider = stub.Services();
        var repository = provider.GetRequiredService<IGenericRepository<Product>>();

        // Empty sequences complete without error and write nothing.
        await repository.BulkInsertAsync(Array.Empty<Product>(), ct);
        await repository.BulkUpdateAsync(Array.Empty<Product>(), ct);
        await repository.BulkDeleteAsync(Array.Empty<string>(), ct);
        // A malformed id in a bulk delete is still an ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => repository.BulkDeleteAsync(new[] { "nope" }, ct));

        var first = new Product { Name = "One" };
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            repository.BulkInsertAsync(new[] { first, new Product { Id = first.Id }, new Product { Name = "Two" } }, ct));
        Assert.IsType<MongoBulkWriteException<Product>>(error.InnerException);
        // Two documents remain, One and Two, so the write after the failing item still went in and
        // the batch does not stop at the first error.
        Assert.Equal(2, (await repository.ListAsync(p => true, ct)).Count());
    }
}
