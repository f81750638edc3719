using Draveza.AI.Data.Mongodb.Extensions;
using Draveza.AI.Data.Mongodb.Models;
using Microsoft.Extensions.DependencyInjection;
using MongoStub;
using Xunit;

namespace Draveza.AI.Data.Mongodb.Tests;

/// <summary>
/// Starts the stand-in server once on a free port for every test, and stops it at the end.
/// </summary>
public sealed class StubFixture : IDisposable
{
    public MongoStubServer Server { get; } = new(0);

    /// <summary>
    /// A container as a caller joins it, on a database of its own.
    /// </summary>
    public ServiceProvider Services(Action<IServiceCollection>? configure = null)
    {
        var services = new ServiceCollection().AddLogging();
        services.AddMongoDbRepositories(Server.ConnectionString, "db" + Guid.NewGuid().ToString("N"));
        configure?.Invoke(services);
        return services.BuildServiceProvider();
    }

    public void Dispose() => Server.Dispose();
}

[CollectionDefinition("stub")]
public class StubCollection : ICollectionFixture<StubFixture>
{
}

public class Product : BaseEntity
{
    public string Name { get; set; } = "";
    public int Price { get; set; }
}
