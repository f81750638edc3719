/*
 * Sets up a generic host with the MongoDB repositories and hybrid caching that watches the
 * products collection. It then runs the cached repository through insert, read, filtered list,
 * pattern search and update. Bulk insert, update and delete follow, and their result is read back
 * through the cached repository. A unit of work then commits one transaction and aborts a second.
 * Last, the same collection is listed as raw BSON documents.
 */
using Draveza.AI.Data.Mongodb.Contracts;
using Draveza.AI.Data.Mongodb.Extensions;
using Draveza.AI.Data.Mongodb.Factories;
using Draveza.AI.Data.Mongodb.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

var builder = Host.CreateApplicationBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
// The fallback carries directConnection=true, the form the loopback server in stubs/MongoStub
// answers to, so the example can run against it without MONGODB_URI.
var connectionString = builder.Configuration["MONGODB_URI"] ?? "mongodb://127.0.0.1:27017/?directConnection=true";
builder.Services.AddLogging();
builder.Services.AddMongoDbRepositories(connectionString, "example");
// Cache entries are kept five minutes; only products, the collection every write below goes to, is
// named for monitoring.
builder.Services.AddHybridCaching(TimeSpan.FromMinutes(5), options => options.MonitoredCollections = new[] { "products" });

using var host = builder.Build();
await host.StartAsync();
using var scope = host.Services.CreateScope();
var services = scope.ServiceProvider;
var ct = CancellationToken.None;

// IRepository<T> is the cached repository; IGenericRepository<T> and IBulkRepository<T> go straight to the database.
var products = services.GetRequiredService<IRepository<Product>>();
var lamp = new Product { Name = "Desk lamp", Price = 25 };
await products.InsertAsync(lamp, ct);
Console.WriteLine($"Inserted {lamp.Id}; read back: {(await products.GetByIdAsync(lamp.Id, ct)).Name}");
Console.WriteLine($"Priced over 10: {string.Join(", ", (await products.ListAsync(p => p.Price > 10, ct)).Select(p => p.Name))}");
Console.WriteLine($"Matching 'desk*': {(await products.ListByPatternAsync("Name", "desk*", PatternType.Wildcard, ct)).Count()}");
lamp.Price = 30;
await products.UpdateAsync(lamp, ct);
Console.WriteLine($"Updated price: {(await products.GetByIdAsync(lamp.Id, ct)).Price}");

var bulk = services.GetRequiredService<IBulkRepository<Product>>();
var chairs = new[] { new Product { Name = "Chair", Price = 40 }, new Product { Name = "Stool", Price = 15 } };
await bulk.BulkInsertAsync(chairs, ct);
// Only Stool changes before the bulk update, and Chair is then deleted by the Id it got on insert.
// The listing should therefore show Desk lamp 30 and Stool 12.
chairs[1].Price = 12;
await bulk.BulkUpdateAsync(chairs, ct);
await bulk.BulkDeleteAsync(new[] { chairs[0].Id }, ct);
Console.WriteLine($"After bulk writes: {string.Join(", ", (await products.ListAsync(p => true, ct)).Select(p => $"{p.Name} {p.Price}"))}");

using (var unitOfWork = services.GetRequiredService<IUnitOfWork>())
{
    // Each Begin is paired with a Commit or Abort, so Committed shelf is stored and Aborted sofa
    // is not; the audit log still has entries from both transactions.
    await unitOfWork.BeginTransactionAsync();
    await unitOfWork.GetRepository<Product>().InsertAsync(new Product { Name = "Committed shelf", Price = 60 }, ct);
    await unitOfWork.CommitTransactionAsync();
    await unitOfWork.BeginTransactionAsync();
    await unitOfWork.GetRepository<Product>().InsertAsync(new Product { Name = "Aborted sofa", Price = 500 }, ct);
    await unitOfWork.AbortTransactionAsync();
    Console.WriteLine($"Audit: {string.Join(", ", unitOfWork.AuditLog.Entries.Select(e => e.Operation))}");
}

// A BSON view of Product's collection, so each printed document shows the stored field names,
// including _id.
var documents = services.GetRequiredService<DynamicRepositoryFactory>().CreateBsonRepositoryFor<Product>();
foreach (var document in await documents.ListAsync(d => true, ct))
{
    Console.WriteLine($"As BSON: {document}");
}

await host.StopAsync();

/// <summary>
/// Id, read after each insert above, comes from BaseEntity.
/// </summary>
public class Product : BaseEntity
{
    public string Name { get; set; } = "";
    public int Price { get; set; }
}
