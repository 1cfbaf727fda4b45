/*
 * Tests the saved factory, where several instances on one folder share storage. They cover the
 * migrated first context on version 1, publishing by one instance and reading by another, and that
 * a reload is marked only by another instance's write. They also cover the file name used without
 * a Data Source, and PrivivioBlazorDbContextFactory working through a DAO and after a failed
 * context.
 */
using Microsoft.Data.Sqlite;
using Privivio.Data.EntityFramework.Blazor.Example;
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace Privivio.Data.EntityFramework.Blazor.Tests
{
  public class SavedFactoryTests : FolderTest
  {
    [Fact]
    public async Task FirstContextIsMigratedOnV1AndWhatOneInstancePublishesANewOneReads()
    {
      var first = _Saved();
      Assert.Empty(await _Names(first.CreateDbContextAsync()));
      // The saved factory starts on version 1, where the unsaved one starts on version 0.
      Assert.Equal(_DataSource + "_v1", first.CurrentDbFilePath);
      await new ItemDao(first).AddAsync("milk");
      // Deleting this instance's shopping.db_v* files leaves the stored copy as the only source,
      // so the next instance must restore from storage.
      _ForgetLocalFiles();

      Assert.Equal(["milk"], await new ItemDao(_Saved()).ListAsync());
    }

    [Fact]
    public async Task EveryInstanceReadsTheLoadedDatabase()
    {
      var loading = _Saved();
      var other = _Saved();
      Assert.Empty(await _Names(loading.CreateDbContextAsync()));
      Assert.Empty(await _Names(other.CreateDbContextAsync()));

      await loading.LoadDatabase(_Database("eggs"));

      Assert.Equal(["eggs"], await _Names(loading.CreateDbContextAsync()));
      // Other made no load of its own, yet its next context reads eggs.
      Assert.Equal(["eggs"], await _Names(other.CreateDbContextAsync()));

      await loading.LoadDatabase(_Database("bread"));
      // A second load reaches the other instance in the same way, replacing eggs with bread.
      Assert.Equal(["bread"], await _Names(other.CreateDbContextAsync()));
    }

    [Fact]
    public async Task ReadingWhatAnotherPublishedMakesNoOneReloadButTheNextWriteDoes()
    {
      var writer = _Saved();
      var reader = _Saved();
      await new ItemDao(writer).AddAsync("milk");
      _ForgetLocalFiles();

      Assert.Equal(["milk"], await _Names(reader.CreateDbContextAsync()));
      // Reader only restored what writer had published, so writer is not marked as updated by
      // another.
      Assert.False(writer.UpdatedByAnotherOne());

      await new ItemDao(writer).AddAsync("eggs");
      // A new write by writer then marks reader as updated by another one.
      Assert.True(reader.UpdatedByAnotherOne());
    }

    [Fact]
    public async Task AConnectionStringWithNoDataSourceFallsBackToFileNotFound()
    {
      var factory = new PrivivioBlazorSavedDbContextFactory<ShoppingContext>(_EfFactory("Mode=Memory"), _Opfs, _LocalStorage);
      await factory.LoadDatabase(Stream.Null);
      // Without a Data Source the name falls back to file_not_found.db, and after loading an empty
      // stream it is on version 0.
      Assert.Equal("file_not_found.db_v0", factory.CurrentDbFilePath);
    }

    [Fact]
    public async Task TheEarlierSavedFactoryPublishesThroughADaoAndOutlivesAFailedContext()
    {
      var factory = new PrivivioBlazorDbContextFactory<ShoppingContext>(_EfFactory("Data Source=" + _DataSource), _Opfs, _LocalStorage);
      await new ItemDao(factory).AddAsync("milk");
      Assert.Equal(["milk"], await _StoredNames());

      // A zero-filled 4096-byte buffer loads, but the context created over it then throws
      // SqliteException.
      await factory.LoadDatabase(new MemoryStream(new byte[4096]));
      await Assert.ThrowsAsync<SqliteException>(() => factory.CreateDbContextAsync());
      await factory.LoadDatabase(_Database("eggs"));
      // The ten-second limit turns a hang left by the failed context into a test failure.
      Assert.Equal(["eggs"], await _Names(factory.CreateDbContextAsync().WaitAsync(TimeSpan.FromSeconds(10))));
    }
  }
}
