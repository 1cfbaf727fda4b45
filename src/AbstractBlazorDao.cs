/*
 * Keeps a DAO's Entity Framework context in step with a Blazor context factory. Before each
 * request it drops the context if the factory reports a change made elsewhere, then creates one
 * lazily. After an update outside a transaction it drops the context and, for factories that save,
 * pushes the file to the saved copy.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Privivio.Data.EntityFramework.Blazor
{
  public abstract class AbstractBlazorDao<TDbContext> : AbstractEntityFrameworkDao<TDbContext>
    where TDbContext : DbContext, IDaoContext
  {
    private IPrivivioBlazorDbContextFactory<TDbContext> _blazorFactory;

    protected AbstractBlazorDao(IPrivivioBlazorDbContextFactory<TDbContext> blazorFactory)
    {
      _blazorFactory = blazorFactory;
    }

    protected override async Task BeforeRequest(CancellationToken cancellationToken = default)
    {
      // Only an existing context can be stale; disposal errors are logged and ignored so a fresh
      // context is still created.
      if (_dbContext != null && _blazorFactory.UpdatedByAnotherOne(cancellationToken))
      {
        try
        {
          await Context.Database.CloseConnectionAsync();
          await Context.DisposeAsync();
        }
        catch (Exception ei) { Console.WriteLine(ei); }

        _dbContext = null;
      }
      if (_dbContext == null)
      {
        _dbContext = await _blazorFactory.CreateDbContextAsync(cancellationToken);
      }
    }
    protected override async Task AfterUpdate(CancellationToken cancellationToken = default)
    {
      // Inside a transaction the context stays open and no sync happens.
      if (_transaction != null) return;
      await base.AfterUpdate(cancellationToken);
      if (_blazorFactory is IPrivivioBlazorSavedDbContextFactory<TDbContext> blazorSavedFactory)
      {
        // The context is closed before syncing so this DAO holds no connection on the file while
        // it is copied.
        if (_dbContext != null)
        {
          await Context.Database.CloseConnectionAsync();
          await Context.DisposeAsync();
          _dbContext = null;
        }
        await blazorSavedFactory.SyncDbToCacheAsync(cancellationToken);
      }
    }
  }
}
