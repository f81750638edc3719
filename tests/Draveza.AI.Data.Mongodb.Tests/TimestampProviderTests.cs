/*
 * Tests the cache timestamp provider from AddCacheTimestampProvider, with no database involved. It
 * stamps, reads, checks and removes a timestamp on a plain object, a BsonDocument and an
 * ExpandoObject, and writes to a field whose name comes from the options. It also checks the
 * fallback to UpdatedAt and that excluded types and disabled timestamps are left unstamped. Each
 * call to Provider builds its own container, so options never leak between cases.
 */
using System.Dynamic;
using Draveza.AI.Data.Mongodb.Contracts;
using Draveza.AI.Data.Mongodb.Extensions;
using Draveza.AI.Data.Mongodb.Models;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Bson;
using Xunit;

namespace Draveza.AI.Data.Mongodb.Tests;

public class TimestampProviderTests
{
    /// <summary>
    /// The stamp is a fixed UTC value, so every round trip can be compared with exact equality.
    /// </summary>
    private static readonly DateTime Stamp = new(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);

    /// <summary>
    /// The property name matches the default element name that the BsonDocument check below
    /// expects.
    /// </summary>
    private class WithProperty { public DateTime? __cacheTimestamp { get; set; } }

    /// <summary>
    /// The only way a value can reach CachedAt is by writing the private field named in the
    /// options.
    /// </summary>
    private class WithField { private DateTime? cachedAt; public DateTime? CachedAt => cachedAt; }

    private static ICacheTimestampProvider Provider(Action<CacheTimestampOptions>? configure = null) =>
        new ServiceCollection().AddLogging().AddCacheTimestampProvider(configure)
            .BuildServiceProvider().GetRequiredService<ICacheTimestampProvider>();

    [Fact]
    public void SetGetHasRemove_OnPocoBsonDocumentAndExpando()
    {
        var provider = Provider();
        var poco = new WithProperty();
        var document = new BsonDocument("name", "a");
        dynamic expando = new ExpandoObject();

        // The same steps run on each kind of object, and each starts without a stamp.
        foreach (object entity in new object[] { poco, document, expando })
        {
            Assert.False(provider.HasCacheTimestamp(entity));
            provider.SetCacheTimestamp(entity, Stamp);
            Assert.Equal(Stamp, provider.GetCacheTimestamp(entity));
            provider.RemoveCacheTimestamp(entity);
            Assert.Null(provider.GetCacheTimestamp(entity));
        }

        provider.SetCacheTimestamp(document, Stamp);
        // The element is read back with ToUniversalTime so that it compares with the UTC Stamp.
        Assert.Equal(Stamp, document["__cacheTimestamp"].ToUniversalTime());
    }

    [Fact]
    public void FieldNamedByOptions_IsUsed()
    {
        var provider = Provider(o => o.TimestampFieldName = "cachedAt");
        var entity = new WithField();
        var document = new BsonDocument();

        provider.SetCacheTimestamp(entity, Stamp);
        provider.SetCacheTimestamp(document, Stamp);

        Assert.Equal(Stamp, entity.CachedAt);
        Assert.True(document.Contains("cachedAt"));
    }

    [Fact]
    public void UpdatedAtFallback_FollowsTheOption()
    {
        // The Product has UpdatedAt but no cache stamp, so any value read comes from the fallback.
        var product = new Product { UpdatedAt = Stamp };
        var document = new BsonDocument("UpdatedAt", Stamp);

        Assert.Equal(Stamp, Provider().GetCacheTimestamp(product));
        Assert.Equal(Stamp, Provider().GetCacheTimestamp(document));
        // With the fallback turned off, the same product yields null.
        Assert.Null(Provider(o => o.UseTimestampedEntityFallback = false).GetCacheTimestamp(product));
    }

    [Fact]
    public void ExcludedTypesAndDisabledTimestamps_AreNotStamped()
    {
        var excluded = Provider(o => o.ExcludedTypes.Add(typeof(BsonDocument)));
        var disabled = Provider(o => o.EnableAutoTimestamps = false);
        var document = new BsonDocument();
        var poco = new WithProperty { __cacheTimestamp = Stamp };

        // Set and Remove are checked on separate objects, so a stamp that stays on poco cannot
        // hide whether Set wrote to fresh.
        var fresh = new WithProperty();
        excluded.SetCacheTimestamp(document, Stamp);
        disabled.SetCacheTimestamp(fresh, Stamp);
        disabled.RemoveCacheTimestamp(poco);

        Assert.False(document.Contains("__cacheTimestamp"));
        Assert.Null(fresh.__cacheTimestamp);
        // Disabling timestamps stops writes and removals but not reads: the existing stamp on poco
        // is still returned.
        Assert.Equal(Stamp, disabled.GetCacheTimestamp(poco));
    }
}
