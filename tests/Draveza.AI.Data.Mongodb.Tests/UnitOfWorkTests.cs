/*
 * Tests the unit of work from a scoped container against the shared fixture's server. Writes made
 * through the repository from GetRepository inside a transaction must stay invisible to a
 * repository outside it until commit. Abort or disposal of the scope must discard them. The audit
 * log must record each transactional call in order, with its success and document count, and the
 * order rules on Begin and Commit must throw.
 */
using Draveza.AI.Data.Mongodb.Contracts;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Draveza.AI.Data.Mongodb.Tests;

[Collection("stub")]
public class UnitOfWorkTests(StubFixture stub)
{
    private readonly CancellationToken ct = CancellationToken.None;

    [Fact]
    public async Task Commit_MakesWritesVisibleToOthers_AndAuditsThem()
    {
        using var provider = stub.Services();
        using var scope = provider.CreateScope();
        var unitOfWork = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
        // Taken from the root provider rather than the scope, this repository works outside the
        // transaction and serves as the observer.
        var outside = provider.GetRequiredService<IGenericRepository<Product>>();

        await unitOfWork.BeginTransactionAsync();
        var repository = unitOfWork.GetRepository<Product>();
        Assert.IsType<TransactionAwareRepository<Product>>(repository);
        var product = new Product { Name = "Crate" };
        await repository.InsertAsync(product, ct);
        Assert.NotNull(await repository.GetByIdAsync(product.Id, ct));
        // The write can be read inside the transaction but not from outside before commit.
        Assert.Null(await outside.GetByIdAsync(product.Id, ct));

        await unitOfWork.CommitTransactionAsync();

        Assert.NotNull(await outside.GetByIdAsync(product.Id, ct));
        Assert.True(unitOfWork.AuditLog.IsCommitted);
        // Only calls made through the unit of work are logged; reads through the outside
        // repository add no entries.
        Assert.Equal(new[] { "BeginTransaction", "Insert", "GetById", "CommitTransaction" },
            unitOfWork.AuditLog.Entries.Select(e => e.Operation));
        Assert.Equal(4, unitOfWork.AuditLog.SuccessfulOperations);
    }

    [Fact]
    public async Task AbortAndDispose_DiscardWrites()
    {
        using var provider = stub.Services();
        var outside = provider.GetRequiredService<IGenericRepository<Product>>();
        var aborted = new Product { Name = "Aborted" };
        var disposed = new Product { Name = "Disposed" };

        // Leaving this scope disposes the unit of work while its second transaction is still open,
        // and that must discard the Disposed insert.
        using (var scope = provider.CreateScope())
        {
            var unitOfWork = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
            await unitOfWork.BeginTransactionAsync();
            await unitOfWork.GetRepository<Product>().InsertAsync(aborted, ct);
            await unitOfWork.AbortTransactionAsync();
            Assert.False(unitOfWork.AuditLog.IsCommitted);
            Assert.Equal("AbortTransaction", unitOfWork.AuditLog.Entries.Last().Operation);

            await unitOfWork.BeginTransactionAsync();
            await unitOfWork.GetRepository<Product>().InsertAsync(disposed, ct);
        }

        // Neither product is visible, so both the abort and the disposal dropped their writes.
        Assert.Empty(await outside.ListAsync(p => true, ct));
    }

    [Fact]
    public async Task Rules_BeginTwiceAndCommitWithoutTransactionThrow_FailuresAreAudited()
    {
        using var provider = stub.Services();
        using var unitOfWork = provider.CreateScope().ServiceProvider.GetRequiredService<IUnitOfWork>();

        // Commit with no transaction throws, while Abort with no transaction returns quietly.
        await Assert.ThrowsAsync<InvalidOperationException>(() => unitOfWork.CommitTransactionAsync());
        await unitOfWork.AbortTransactionAsync();
        await unitOfWork.BeginTransactionAsync();
        await Assert.ThrowsAsync<InvalidOperationException>(() => unitOfWork.BeginTransactionAsync());

        // A malformed id still raises ArgumentException inside the unit of work, and it is
        // recorded as a failed Delete carrying the bad id.
        await Assert.ThrowsAsync<ArgumentException>(() => unitOfWork.GetRepository<Product>().DeleteAsync("bad-id", ct));
        unitOfWork.LogOperation("Custom", "products", "Product", documentCount: 3);

        // There is exactly one failed entry, so the rejected Commit and the second Begin above
        // added no failure entries.
        var failed = Assert.Single(unitOfWork.AuditLog.Entries, e => !e.IsSuccess);
        Assert.Equal("Delete", failed.Operation);
        Assert.Equal("bad-id", failed.EntityId);
        Assert.Equal(1, unitOfWork.AuditLog.FailedOperations);
        // The manual LogOperation call is the newest entry, and it keeps the document count of 3
        // that was given to it.
        Assert.Equal(3, unitOfWork.AuditLog.Entries.Last().DocumentCount);
    }
}
