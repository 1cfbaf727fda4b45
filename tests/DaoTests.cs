/*
 * Tests ItemDao over saved factories that share one folder. One test checks that a DAO sees a
 * database loaded by another factory. The other checks that transactional writes reach storage
 * only on commit.
 */
using Privivio.Data.EntityFramework.Blazor.Example;
using System.Threading.Tasks;
using Xunit;

namespace Privivio.Data.EntityFramework.Blazor.Tests
{
  public class DaoTests : FolderTest
  {
    [Fact]
    public async Task AKeptContextIsDroppedWhenAnotherWriterMovedTheDatabaseOn()
    {
      var dao = new ItemDao(_Saved());
      await dao.AddAsync("milk");
      Assert.Equal(["milk"], await dao.ListAsync());

      // A second factory on the same folder loads the database, so the DAO's own factory can learn
      // of it only through shared storage.
      await _Saved().LoadDatabase(_Database("eggs"));

      Assert.Equal(["eggs"], await dao.ListAsync());
    }

    [Fact]
    public async Task AWriteInATransactionIsPublishedOnlyOnCommitAndARollbackPublishesNothing()
    {
      var dao = new ItemDao(_Saved());
      await dao.AddAsync("milk");

      await dao.BeginTransactionAsync();
      await dao.AddAsync("eggs");
      // _StoredNames reads the stored copy, which does not yet hold eggs, even though eggs was
      // saved inside the transaction.
      Assert.Equal(["milk"], await _StoredNames());

      await dao.CommitTransactionAsync();
      Assert.Equal(["milk", "eggs"], await _StoredNames());

      await dao.BeginTransactionAsync();
      await dao.AddAsync("bread");
      await dao.RollbackTransactionAsync();
      await dao.AddAsync("butter");
      // Bread was rolled back and never stored, and butter shows that the DAO keeps working after
      // the rollback.
      Assert.Equal(["milk", "eggs", "butter"], await _StoredNames());
    }
  }
}
