using Privivio.Data.EntityFramework.Blazor.Example;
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
      Assert.Equal(_DataSource + "_v1", first.CurrentDbFilePath);
      await new ItemDao(first).AddAsync("milk");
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
      Assert.Equal(["eggs"], await _Names(other.CreateDbContextAsync()));
    }

    [Fact]
    public async Task AConnectionStringWithNoDataSourceFallsBackToFileNotFound()
    {
      var factory = new PrivivioBlazorSavedDbContextFactory<ShoppingContext>(_EfFactory("Mode=Memory"), _Opfs, _LocalStorage);
      await factory.LoadDatabase(Stream.Null);
      Assert.Equal("file_not_found.db_v0", factory.CurrentDbFilePath);
    }

    [Fact]
    public async Task TheEarlierSavedFactoryPublishesThroughADao()
    {
      await new ItemDao(new PrivivioBlazorDbContextFactory<ShoppingContext>(_EfFactory("Data Source=" + _DataSource), _Opfs, _LocalStorage)).AddAsync("milk");
      Assert.Equal(["milk"], await _StoredNames());
    }
  }
}
