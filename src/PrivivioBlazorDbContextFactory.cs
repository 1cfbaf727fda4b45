/*
 * Keeps an EF Core SQLite database in a local file and mirrors it to the browser's origin private
 * file system, using a tag in local storage to detect when another tab saved a newer copy. The
 * constructor starts reading the file name from the wrapped factory's connection string, and each
 * public method awaits that once before touching files. CreateDbContextAsync reloads a newer
 * stored copy into a fresh versioned file, then returns a migrated context on it.
 * SyncDbToCacheAsync pushes the local file out and publishes a new tag. File name, version and
 * tags are static, so all factories of one context type share them.
 */
using System.Data.Common;
using Anum.Blazor.JsStorage;
using Anum.Blazor.OriginPrivateFileSystem;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Privivio.Data.EntityFramework.Blazor;

public class PrivivioBlazorDbContextFactory<TContext> : IPrivivioBlazorSavedDbContextFactory<TContext> where TContext : DbContext
{
    /// <summary>
    /// Static, so there is one id per running app for this context type; it prefixes the tags this
    /// instance writes.
    /// </summary>
    private static readonly string _contextId = Guid.NewGuid().ToString();
    /// <summary>
    /// The tag of the copy that this tab's file holds: the last one it saved or reloaded. It starts
    /// as the tab's id, which no stored tag equals, so the first context reloads the stored copy.
    /// </summary>
    private static string _knownTag = _contextId;
    private readonly IDbContextFactory<TContext> _dbContextFactory;
    private readonly IOriginPrivateFileSystemService _opfsService;
    private readonly ILocalStorageService _localStorageService;
    private Task _initializationTask;
    /// <summary>
    /// Serialises context creation and syncing within this instance, so a reload cannot run while
    /// the file is being copied out.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new(1);

    public PrivivioBlazorDbContextFactory(IDbContextFactory<TContext> dbContextFactory, IOriginPrivateFileSystemService opfsService, ILocalStorageService localStorageService)
    {
        _dbContextFactory = dbContextFactory;
        _opfsService = opfsService;
        _localStorageService = localStorageService;
        _initializationTask = LoadFilename();
    }

    public static string FileName { get; protected set; }

    private static int DbVersion { get; set; } = 0;

    private static string UpdaterTag => FileName + "_updater";

    /// <summary>
    /// The live local file: FileName "app.db" at version 2 gives "app.db_v2". Each reload moves to
    /// the next version rather than overwriting.
    /// </summary>
    private static string VersionedFilename => $@"{FileName}_v{DbVersion}";

    public string CurrentDbFilePath => VersionedFilename;

    private static string ConnexionString => "Data Source=" + VersionedFilename;

    private static string BackupFile => VersionedFilename + "_bak";

    private static string BackupConnexionString => "Data Source=" + BackupFile;

    public async Task<TContext> CreateDbContextAsync(CancellationToken cancellationToken = default)
    {
        await _semaphore.WaitAsync(cancellationToken);
        TContext ctx = null;
        try
        {
            await CheckForStartupTaskAsync();

            // The tag changes with every save, so a tag other than the one this tab knows means the
            // stored copy is newer than the local file.
            if (UpdatedByAnotherOne(cancellationToken))
            {
                string tag = _localStorageService[UpdaterTag];
                // The old file is deleted before DbVersion++ so the delete hits the old name, and
                // the restore and copy then target the new "_vN" and "_vN_bak" names.
                File.Delete(VersionedFilename);
                DbVersion++;
                await _opfsService.RestoreFileToLocalFs(BackupFile, FileName);
                // SQLite's backup API copies the restored file into the new live file, then the
                // temporary backup is removed.
                await CopyDatabase(BackupConnexionString, ConnexionString, cancellationToken);
                File.Delete(BackupFile);
                // Knowing the tag stops the next call from reloading the same copy; the tag itself
                // stays, so other tabs don't reload a copy that only was read.
                _knownTag = tag;
            }

            ctx = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

            // Points the context at the versioned file, whatever data source the wrapped factory
            // configured.
            ctx.Database.SetConnectionString(ConnexionString);

            bool migrate = false;

            foreach (string pendingMigration in await ctx.Database.GetPendingMigrationsAsync(cancellationToken))
            {
                System.Console.WriteLine("Not applied Migration : " + pendingMigration);
                migrate = true;
            }

            if (migrate)
            {
                System.Console.WriteLine("Apply Migrations");
                await ctx.Database.MigrateAsync(cancellationToken);
            }

            return ctx;
        }
        catch
        {
            if (ctx != null)
                await ctx.DisposeAsync();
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

            // A temporary name such as "app.db_v0_bak-1a2b3c4d", built from the first group of a
            // new GUID, so it differs from the backup name a reload uses.
            string backupName = BackupFile + "-" + Guid.NewGuid().ToString().Split('-')[0];

            try
            {
                await CopyDatabase(ConnexionString, "Data Source=" + backupName, cancellationToken);
                await _opfsService.SaveFileFromLocalFs(backupName, FileName);
            }
            finally
            {
                // The temporary copy is deleted even when the save fails, and the tag below is
                // published only after a successful save.
                File.Delete(backupName);
            }

            // Storing the same new tag locally and in local storage stops this tab from reloading
            // its own save, while other tabs see a changed tag.
            _knownTag = _contextId + "_" + Guid.NewGuid();
            _localStorageService[UpdaterTag] = _knownTag;
        }
        finally
        {
            _semaphore.Release(1);
        }
    }

    public async Task LoadDatabase(Stream database, CancellationToken cancellationToken = default)
    {
        // Takes no semaphore and leaves _knownTag unchanged, so this tab also reloads on its next
        // context.
        await CheckForStartupTaskAsync();
        // A new tag that no tab knows makes every tab reload the stored file on its next context.
        _localStorageService[UpdaterTag] = Guid.NewGuid().ToString();
        await _opfsService.SaveFile(database, FileName);
    }

    public bool UpdatedByAnotherOne(CancellationToken cancellationToken = default)
    {
        return _localStorageService[UpdaterTag] != _knownTag;
    }

    private static async Task CopyDatabase(string source, string target, CancellationToken cancellationToken = default)
    {
        await using var src = new SqliteConnection(source);
        await using var tgt = new SqliteConnection(target);
        await src.OpenAsync(cancellationToken);
        await tgt.OpenAsync(cancellationToken);
        // Copies the whole source database into the target, replacing its content.
        src.BackupDatabase(tgt);
        await tgt.CloseAsync();
        await src.CloseAsync();
    }

    private async Task LoadFilename(CancellationToken cancellationToken = default)
    {
        // FileName is static, so once it is set, later factories of this context type return at
        // once.
        if (FileName != null)
            return;
        await using TContext ctx = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        string connectionString = ctx.Database.GetConnectionString();
        await ctx.Database.CloseConnectionAsync();
        // "Data Source=app.db;Cache=Shared" yields "app.db", with a case-insensitive key match; a
        // null connection string or one without a matching key falls back to "file_not_found.db".
        FileName = connectionString?
                       .Split(';')
                       .Select(s => s.Split('='))
                       .Where(split => split.Length > 1)
                       .Select(split => new { key = split[0].ToLowerInvariant(), value = split[1] })
                       .Where(kv => kv.key.Contains("data source") || kv.key.Contains("datasource") || kv.key.Contains("filename"))
                       .Select(kv => kv.value)
                       .FirstOrDefault()
                   ?? "file_not_found.db";
    }

    private async Task CheckForStartupTaskAsync()
    {
        if (_initializationTask != null)
        {
            await _initializationTask;
            // The task has completed here, so it can be disposed; clearing the field makes later
            // calls skip the await.
            _initializationTask?.Dispose();
            _initializationTask = null;
        }
    }
}
