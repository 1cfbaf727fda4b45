/*
 * Base for Blazor context factories that point each Entity Framework context at a versioned SQLite
 * file. The file name is read once, asynchronously, from the connection string of a context made
 * by the registered factory. Derived classes await that startup task before use. They then set
 * each new context's connection string to the file name plus the current version, so moving to a
 * new version switches to a new file.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Privivio.Data.EntityFramework.Blazor
{
  public abstract class AbstractPrivivioBlazorDbContextFactory<TContext> : IPrivivioBlazorDbContextFactory<TContext>
    where TContext : DbContext
  {
    public abstract Task<TContext> CreateDbContextAsync(CancellationToken cancellationToken = default);
    public abstract Task LoadDatabase(Stream database, CancellationToken cancellationToken = default);
    public abstract bool UpdatedByAnotherOne(CancellationToken cancellationToken = default);
    public virtual string CurrentDbFilePath => _VersionedFilename;

    protected readonly IDbContextFactory<TContext> _dbContextFactory;
    protected string _FileName { get; set; }
    protected int _DbVersion { get; set; }
    /// <summary>
    /// With file "app.db" and version 2 this gives "app.db_v2"; the version starts at 0.
    /// </summary>
    protected string _VersionedFilename => $"{_FileName}_v{_DbVersion}";
    protected string _ConnexionString => "Data Source=" + _VersionedFilename;
    protected Task _initializationTask;

    protected AbstractPrivivioBlazorDbContextFactory(IDbContextFactory<TContext> dbContextFactory)
    {
      _dbContextFactory = dbContextFactory;
      // Started in the constructor without awaiting; CheckForStartupTaskAsync must run before
      // _FileName is used.
      _initializationTask = LoadFilename();
    }
    protected async Task CheckForStartupTaskAsync()
    {
      if (_initializationTask != null)
      {
        await _initializationTask;
        _initializationTask?.Dispose();
        _initializationTask = null;
      }
    }

    protected async Task ApplyMigrations(TContext ctx, CancellationToken cancellationToken)
    {
      bool migrate = false;
      var pending = await ctx.Database.GetPendingMigrationsAsync(cancellationToken);
      foreach (var p in pending)
      {
        Console.WriteLine("Not applied Migration : " + p);
        migrate = true;
      }
      // MigrateAsync only runs when at least one pending migration was listed.
      if (migrate)
      {
        Console.WriteLine("Apply Migrations");
        await ctx.Database.MigrateAsync(cancellationToken);
      }
    }


    protected async Task LoadFilename(CancellationToken cancellationToken = default)
    {
      if (_FileName == null)
      {
        TContext ctx = null;
        try
        {
          ctx = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
          // The context exists only to read the configured connection string and is disposed in
          // the finally block.
          var cstr = ctx.Database.GetConnectionString();

          await ctx.Database.CloseConnectionAsync();

          // For "Data Source=app.db;Cache=Shared" the pair with key "data source" matches and
          // gives "app.db". A null string or no matching key falls back to "file_not_found.db".
          _FileName = cstr?.Split(';')
             .Select(s => s.Split('='))
             .Where(split => split.Length > 1)
             .Select(split => new { key = split[0].ToLowerInvariant(), value = split[1] })
             .Where(kv => kv.key.Contains("data source") || kv.key.Contains("datasource") || kv.key.Contains("filename"))
             .Select(kv => kv.value)
             .FirstOrDefault() ?? "file_not_found.db";
        }
        finally
        {
          if (ctx != null)
          {
            await ctx.DisposeAsync();
          }
        }
      }
    }
  }
}
