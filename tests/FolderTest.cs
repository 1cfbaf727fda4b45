using Anum.Blazor.JsStorage;
using Anum.Blazor.OriginPrivateFileSystem;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Privivio.Data.EntityFramework.Blazor.Example;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Privivio.Data.EntityFramework.Blazor.Tests
{
  /// <summary>
  /// Each test runs in a folder of its own: the database files and the stand-ins' storage, shared
  /// by every factory that the test makes, as a site's storage is shared by its tabs.
  /// </summary>
  public abstract class FolderTest : IDisposable
  {
    protected readonly string _folder = Directory.CreateTempSubdirectory().FullName;
    protected string _DataSource => Path.Combine(_folder, "shopping.db");
    protected OriginPrivateFileSystemService _Opfs => new(Path.Combine(_folder, "opfs"));
    protected LocalStorageService _LocalStorage => new(Path.Combine(_folder, "local-storage"));

    protected static IDbContextFactory<ShoppingContext> _EfFactory(string connectionString)
      => new ServiceCollection()
        .AddDbContextFactory<ShoppingContext>(options => options.UseSqlite(connectionString))
        .BuildServiceProvider()
        .GetRequiredService<IDbContextFactory<ShoppingContext>>();

    protected PrivivioBlazorSavedDbContextFactory<ShoppingContext> _Saved()
      => new(_EfFactory("Data Source=" + _DataSource), _Opfs, _LocalStorage);

    protected PrivivioBlazorUnsavedDbContextFactory<ShoppingContext> _Unsaved()
      => new(_EfFactory("Data Source=" + _DataSource));

    /// <summary>
    /// A migrated database file holding these items, to load into a factory.
    /// </summary>
    protected Stream _Database(params string[] names)
    {
      var path = Path.Combine(_folder, Guid.NewGuid() + ".db");
      using (var context = _EfFactory("Data Source=" + path).CreateDbContext())
      {
        context.Database.Migrate();
        context.Items.AddRange(names.Select(name => new Item { Name = name }));
        context.SaveChanges();
      }
      SqliteConnection.ClearAllPools();
      return File.OpenRead(path);
    }

    protected static async Task<List<string>> _Names(Task<ShoppingContext> creation)
    {
      await using var context = await creation;
      return await context.Items.OrderBy(item => item.Id).Select(item => item.Name).ToListAsync();
    }

    /// <summary>
    /// What another tab would load: the copy that storage holds now.
    /// </summary>
    protected async Task<List<string>> _StoredNames()
    {
      var copy = Path.Combine(_folder, Guid.NewGuid() + ".db");
      await _Opfs.RestoreFileToLocalFs(copy, _DataSource);
      return await _Names(_EfFactory("Data Source=" + copy).CreateDbContextAsync());
    }

    /// <summary>
    /// Every tab has its own local files: dropping this one's leaves only what storage holds.
    /// </summary>
    protected void _ForgetLocalFiles()
    {
      SqliteConnection.ClearAllPools();
      foreach (var file in Directory.GetFiles(_folder, "shopping.db_v*"))
        File.Delete(file);
    }

    public void Dispose()
    {
      SqliteConnection.ClearAllPools();
      Directory.Delete(_folder, true);
    }
  }
}
