using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Privivio.Data.EntityFramework
{
  /// <summary>
  /// Base of the data access objects: every read and write runs BeforeRequest first, and every
  /// saved change runs AfterUpdate, once the transaction, if any, has committed.
  /// </summary>
  public abstract class AbstractEntityFrameworkDao<TDbContext>
    where TDbContext : DbContext, IDaoContext
  {
    protected TDbContext _dbContext;
    protected IDbContextTransaction _transaction;

    protected TDbContext Context => _dbContext;

    protected virtual Task BeforeRequest(CancellationToken cancellationToken = default) => Task.CompletedTask;
    protected virtual Task AfterUpdate(CancellationToken cancellationToken = default) => Task.CompletedTask;

    protected async Task<TResult> ReadAsync<TResult>(Func<TDbContext, Task<TResult>> query, CancellationToken cancellationToken = default)
    {
      await BeforeRequest(cancellationToken);
      return await query(Context);
    }

    protected async Task WriteAsync(Action<TDbContext> change, CancellationToken cancellationToken = default)
    {
      await BeforeRequest(cancellationToken);
      change(Context);
      await Context.SaveChangesAsync(cancellationToken);
      await AfterUpdate(cancellationToken);
    }

    public async Task BeginTransactionAsync(CancellationToken cancellationToken = default)
    {
      await BeforeRequest(cancellationToken);
      _transaction = await Context.Database.BeginTransactionAsync(cancellationToken);
    }

    public async Task CommitTransactionAsync(CancellationToken cancellationToken = default)
    {
      await _transaction.CommitAsync(cancellationToken);
      await _transaction.DisposeAsync();
      _transaction = null;
      await AfterUpdate(cancellationToken);
    }

    public async Task RollbackTransactionAsync(CancellationToken cancellationToken = default)
    {
      await _transaction.RollbackAsync(cancellationToken);
      await _transaction.DisposeAsync();
      _transaction = null;
      // What the transaction saved is gone from the database, so the context forgets it too.
      Context.ChangeTracker.Clear();
    }
  }
}
