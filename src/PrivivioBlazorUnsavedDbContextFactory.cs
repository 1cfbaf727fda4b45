/*
 * Context factory that keeps the database only as versioned files on the local file system; this
 * class makes no saved copy. LoadDatabase writes the incoming stream into the next version's file
 * and raises a flag. The next CreateDbContextAsync sees the flag, deletes the current file and
 * moves the version on, so contexts open the loaded file. Both methods take one semaphore, so a
 * load and a switch never overlap.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Privivio.Data.EntityFramework.Blazor
{
  public class PrivivioBlazorUnsavedDbContextFactory<TContext> : AbstractPrivivioBlazorDbContextFactory<TContext>
    where TContext : DbContext
  {
    public PrivivioBlazorUnsavedDbContextFactory(IDbContextFactory<TContext> dbContextFactory)
      : base(dbContextFactory)
    {
    }
    private bool _updated = false;
    private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1);
    /// <summary>
    /// With version 0 and file "app.db", a load writes "app.db_v1", which becomes current once the
    /// version is incremented.
    /// </summary>
    private string _UpdatedFile => $"{_FileName}_v{_DbVersion + 1}";
    public override async Task<TContext> CreateDbContextAsync(CancellationToken cancellationToken = default)
    {
      await _semaphore.WaitAsync(cancellationToken);
      TContext ctx = null;
      try
      {
        await CheckForStartupTaskAsync();
        if (UpdatedByAnotherOne(cancellationToken))
        {
          File.Delete(_VersionedFilename);
          _DbVersion++;
          _updated = false;
        }
        ctx = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        ctx.Database.SetConnectionString(_ConnexionString);
        await ApplyMigrations(ctx, cancellationToken);
        return ctx;
      }
      catch
      {
        if (ctx != null)
        {
          await ctx.DisposeAsync();
        }
        throw;
      }
      finally
      {
        _semaphore.Release(1);
      }
    }

    public override async Task LoadDatabase(Stream database, CancellationToken cancellationToken = default)
    {
      await _semaphore.WaitAsync(cancellationToken);
      await CheckForStartupTaskAsync();
      // File.OpenWrite does not truncate, so an older, longer file would leave trailing bytes.
      if (File.Exists(_UpdatedFile))
      {
        File.Delete(_UpdatedFile);
      }
      try
      {
        using var file = File.OpenWrite(_UpdatedFile);
        await database.CopyToAsync(file, cancellationToken);
      }
      catch
      {
        // The partly written file is removed and the semaphore released by hand, since no finally
        // block does it.
        File.Delete(_UpdatedFile);
        _semaphore.Release(1);
        throw;
      }
      _updated = true;
      _semaphore.Release(1);
    }
    public override bool UpdatedByAnotherOne(CancellationToken cancellationToken = default)
    {
      return _updated;
    }
  }
}
