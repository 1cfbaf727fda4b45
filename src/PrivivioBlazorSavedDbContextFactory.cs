using Anum.Blazor.JsStorage;
using Anum.Blazor.OriginPrivateFileSystem;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Privivio.Data.EntityFramework.Blazor
{
  /// <summary>
  /// Several tabs share one database; the local storage entry holds a tag that each save renews,
  /// and any instance that doesn't know the tag reloads from the stored copy before its next use.
  /// </summary>
  public class PrivivioBlazorSavedDbContextFactory<TContext> : AbstractPrivivioBlazorDbContextFactory<TContext>
    , IPrivivioBlazorSavedDbContextFactory<TContext>
    where TContext : DbContext
  {
    private readonly IOriginPrivateFileSystemService _opfsService;
    private readonly ILocalStorageService _localStorageService;
    /// <summary>
    /// Unique for each instance, so two tabs never claim each other's writes.
    /// </summary>
    private readonly string _contextId = Guid.NewGuid().ToString();
    /// <summary>
    /// The tag of the copy that this instance's file holds: the last one it saved or reloaded.
    /// </summary>
    private string _knownTag;
    private readonly SemaphoreSlim _semaphore = new(1);
    public PrivivioBlazorSavedDbContextFactory(IDbContextFactory<TContext> dbContextFactory, IOriginPrivateFileSystemService opfsService, ILocalStorageService localStorageService)
      : base(dbContextFactory)
    {
      _opfsService = opfsService;
      _localStorageService = localStorageService;
      // No stored tag equals a new instance's id, so the first context reloads the stored copy.
      _knownTag = _contextId;
    }

    /// <summary>
    /// The key has no version, so all tabs see the same entry whatever file version each holds.
    /// </summary>
    private string _UpdaterTag => _FileName + "_updater";
    private string _BackupFile => _VersionedFilename + "_bak";
    private string _BackupConnexionString => "Data Source=" + _BackupFile;

    public override async Task<TContext> CreateDbContextAsync(CancellationToken cancellationToken = default)
    {
      await _semaphore.WaitAsync(cancellationToken);
      TContext ctx = null;
      try
      {
        await CheckForStartupTaskAsync();

        // The old file is deleted before the version moves on; the stored copy is then restored and
        // written into the new versioned file, and this instance knows its tag from then on, which
        // it leaves as it is, so other instances don't reload a copy that only was read.
        if (UpdatedByAnotherOne(cancellationToken))
        {
          var tag = _localStorageService[_UpdaterTag];
          File.Delete(_VersionedFilename);
          _DbVersion++;
          await _opfsService.RestoreFileToLocalFs(_BackupFile, _FileName);
          await CopyDatabase(_BackupConnexionString, _ConnexionString, cancellationToken);
          File.Delete(_BackupFile);
          _knownTag = tag;
        }

        ctx = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        ctx.Database.SetConnectionString(_ConnexionString);


        bool migrate = false;
        var pending = await ctx.Database.GetPendingMigrationsAsync(cancellationToken);
        foreach (var p in pending)
        {
          Console.WriteLine("Not applied Migration : " + p);
          migrate = true;
        }
        if (migrate)
        {
          Console.WriteLine("Apply Migrations");
          await ctx.Database.MigrateAsync(cancellationToken);
        }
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

    public async Task SyncDbToCacheAsync(CancellationToken cancellationToken = default)
    {
      await _semaphore.WaitAsync(cancellationToken);
      try
      {
        await CheckForStartupTaskAsync();
        // A random suffix keeps each snapshot's temporary name apart from older ones.
        var backupName = _BackupFile + "-" + Guid.NewGuid().ToString().Split('-')[0];
        // SQLite's online backup gives a consistent copy of the live file; that copy, not the open
        // file, is what gets saved.
        try
        {
          await CopyDatabase(_ConnexionString, "Data Source=" + backupName, cancellationToken);
          await _opfsService.SaveFileFromLocalFs(backupName, _FileName);
        }
        finally
        {
          File.Delete(backupName);
        }
        _knownTag = _contextId + "_" + Guid.NewGuid();
        _localStorageService[_UpdaterTag] = _knownTag;
      }
      finally
      {
        _semaphore.Release(1);
      }
    }

    public override async Task LoadDatabase(Stream database, CancellationToken cancellationToken = default)
    {
      await CheckForStartupTaskAsync();
      // A new tag that no instance knows makes every instance, this one included, see a foreign
      // update and reload the new file.
      _localStorageService[_UpdaterTag] = Guid.NewGuid().ToString();
      await _opfsService.SaveFile(database, _FileName);
    }

    public override bool UpdatedByAnotherOne(CancellationToken cancellationToken = default)
    {
      return _localStorageService[_UpdaterTag] != _knownTag;
    }

    /// <summary>
    /// Copies a whole database from source to target with the SQLite backup API, overwriting the
    /// target.
    /// </summary>
    private static async Task CopyDatabase(string source, string target, CancellationToken cancellationToken = default)
    {
      await using var src = new SqliteConnection(source);
      await using var tgt = new SqliteConnection(target);
      await src.OpenAsync(cancellationToken);
      await tgt.OpenAsync(cancellationToken);
      src.BackupDatabase(tgt);
      await tgt.CloseAsync();
      await src.CloseAsync();
    }

  }
}
