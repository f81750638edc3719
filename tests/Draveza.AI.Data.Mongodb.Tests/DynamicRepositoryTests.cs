/*
 * Checks that the dynamic repository factory's typed, BsonDocument and ExpandoObject repositories
 * all read and write one products collection. Each test builds its own service provider from
 * StubFixture, which points the library at the stub server. The exact counts and orders asserted
 * assume each provider starts with an empty products collection.
 */
using System.Dynamic;
using Draveza.AI.Data.Mongodb.Extensions;
using Draveza.AI.Data.Mongodb.Factories;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Bson;
using MongoDB.Driver;
using Xunit;

namespace Draveza.AI.Data.Mongodb.Tests;

/// <summary>
/// Tests in the same xUnit collection share the fixture and never run in parallel with each other.
/// </summary>
[Collection("stub")]
public class DynamicRepositoryTests(StubFixture stub)
{
    private readonly CancellationToken ct = CancellationToken.None;

    [Fact]
    public async Task RepositorySet_ViewsShareDocuments_AndEachWrites()
    {
        using var provider = stub.Services();
        var set = provider.GetRequiredService<DynamicRepositoryFactory>().CreateRepositorySet<Product>();
        var product = new Product { Name = "Typed" };
        await set.Typed.InsertAsync(product, ct);

        // The document written by the typed view is edited through the BSON view and then through
        // the Expando view. Each read must see the previous view's write, ending with the typed
        // view reading Expando.
        var document = await set.Bson.GetByIdAsync(product.Id, ct);
        document["Name"] = "Bson";
        await set.Bson.UpdateAsync(document, ct);
        dynamic expando = await set.Expando.GetByIdAsync(product.Id, ct);
        Assert.Equal("Bson", (string)expando.Name);
        expando.Name = "Expando";
        await set.Expando.UpdateAsync(expando, ct);
        Assert.Equal("Expando", (await set.Typed.GetByIdAsync(product.Id, ct)).Name);

        dynamic added = new ExpandoObject();
        added.Name = "Added";
        await set.Expando.InsertAsync(added, ct);
        // Neither the ExpandoObject nor the raw document has an Id, so both rely on an id being
        // assigned at insert.
        await set.Bson.InsertAsync(new BsonDocument("Name", "Raw"), ct);
        var all = (await set.Typed.ListAsync(p => true, ct)).ToList();
        // Listing order is insertion order. The first product was replaced in place, so it keeps
        // first position with its last name, Expando.
        Assert.Equal(new[] { "Expando", "Added", "Raw" }, all.Select(p => p.Name));

        // Each view deletes one of the three by Id, so the final list must be empty.
        await set.Bson.DeleteAsync(all[0].Id, ct);
        await set.Expando.DeleteAsync(all[1].Id, ct);
        await set.Typed.DeleteAsync(all[2].Id, ct);
        Assert.Empty(await set.Bson.ListAsync(d => true, ct));
    }

    [Fact]
    public async Task EveryFactoryForm_ReachesTheSameCollection()
    {
        using var provider = stub.Services();
        var factory = provider.GetRequiredService<DynamicRepositoryFactory>();
        var (typed, bson, expando) = factory.CreateTriple<Product>();
        await factory.ForType<Product>().InsertAsync(new Product { Name = "One" }, ct);

        // Eight factory forms, with products named as a string in four of them. Each must see the
        // single document inserted through ForType.
        var counts = new[]
        {
            (await typed.ListAsync(p => true, ct)).Count(),
            (await bson.ListAsync(d => true, ct)).Count(),
            (await expando.ListAsync(e => true, ct)).Count(),
            (await factory.CreateTypedRepository<Product>("products").ListAsync(p => true, ct)).Count(),
            (await factory.CreateBsonRepositoryFor<Product>().ListAsync(d => true, ct)).Count(),
            (await factory.CreateExpandoRepositoryFor<Product>().ListAsync(e => true, ct)).Count(),
            (await factory.ForBsonDocuments("products").ListAsync(d => true, ct)).Count(),
            (await factory.ForExpandoObjects("products").ListAsync(e => true, ct)).Count(),
        };

        Assert.All(counts, count => Assert.Equal(1, count));
    }

    [Fact]
    public async Task Conversions_BsonDocumentRepository()
    {
        using var provider = stub.Services();
        var repository = provider.GetRequiredService<DynamicRepositoryFactory>().ForBsonDocuments("products");
        var product = new Product { Name = "Bson", Price = 3 };

        // UpdateFromObjectAsync finds the document by product.Id, so the insert must have set that
        // Id on the object; the Single assertion below checks it.
        await repository.InsertFromObjectAsync(product, ct);
        product.Name = "Bson updated";
        await repository.UpdateFromObjectAsync(product, ct);

        Assert.Equal(product.Name, (await repository.GetByIdAsBsonAsync(product.Id, ct))!["Name"]);
        Assert.Equal(product.Name, (await repository.GetByIdAsAsync<Product>(product.Id, ct))!.Name);
        // Price 3 matches only this product, so FindOne and FindMany both return it.
        var filter = Builders<BsonDocument>.Filter.Eq("Price", 3);
        Assert.Equal(product.Id, Assert.Single(await repository.ListAsAsync<Product>(filter, ct)).Id);
        Assert.Equal(product.Name, (await repository.FindOneAsync(filter, ct))!["Name"]);
        Assert.Single(await repository.FindManyAsync(filter, ct));
    }

    [Fact]
    public async Task Conversions_ExpandoObjectRepository()
    {
        using var provider = stub.Services();
        var repository = provider.GetRequiredService<DynamicRepositoryFactory>().ForExpandoObjects("products");
        var product = new Product { Name = "Expando", Price = 4 };

        await repository.InsertFromObjectAsync(product, ct);
        product.Name = "Expando updated";
        await repository.UpdateFromObjectAsync(product, ct);

        // The Expando result is read through dynamic, and the cast to string picks the
        // Assert.Equal overload for strings.
        dynamic stored = (await repository.GetByIdAsExpandoAsync(product.Id, ct))!;
        Assert.Equal(product.Name, (string)stored.Name);
        Assert.Equal(product.Name, (await repository.GetByIdAsAsync<Product>(product.Id, ct))!.Name);
        var filter = Builders<ExpandoObject>.Filter.Eq("Price", 4);
        Assert.Equal(product.Id, Assert.Single(await repository.ListAsAsync<Product>(filter, ct)).Id);
        Assert.NotNull(await repository.FindOneAsync(filter, ct));
        Assert.Single(await repository.FindManyAsync(filter, ct));
    }
}
