/*
 * Checks that factories recover from failure. A context over a loaded 4096-byte buffer throws
 * SqliteException for both kinds of factory. A sync into storage fails while the storage folder is
 * missing. In each case the same factory must work on the next call.
 */
using Microsoft.Data.Sqlite;
using Privivio.Data.EntityFramework.Blazor.Example;
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace Privivio.Data.EntityFramework.Blazor.Tests
{
  public class FailedContextTests : FolderTest
  {
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task AFailedContextLeavesTheFactoryWorking(bool saved)
    {
      IPrivivioBlazorDbContextFactory<ShoppingContext> factory = saved ? _Saved() : _Unsaved();
      await factory.LoadDatabase(new MemoryStream(new byte[4096]));
      await Assert.ThrowsAsync<SqliteException>(() => factory.CreateDbContextAsync());

      // Running on another thread with a ten-second limit turns a hang left by the failure into a
      // failed test instead of a stuck run.
      var next = Task.Run(async () =>
      {
        await factory.LoadDatabase(_Database("eggs"));
        return await _Names(factory.CreateDbContextAsync());
      });

      Assert.Equal(["eggs"], await next.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task AFailedSyncLeavesNoSnapshotAndTheFactoryWorking()
    {
      var factory = _Saved();
      await new ItemDao(factory).AddAsync("milk");
      // Deleting the opfs folder makes copying into storage fail with DirectoryNotFoundException.
      Directory.Delete(Path.Combine(_folder, "opfs"), true);

      await Assert.ThrowsAsync<DirectoryNotFoundException>(() => factory.SyncDbToCacheAsync());
      // The failed sync must leave no file matching *_bak-* in the test folder.
      Assert.Empty(Directory.GetFiles(_folder, "*_bak-*"));

      Directory.CreateDirectory(Path.Combine(_folder, "opfs"));
      // Once the folder is back, the same factory syncs within ten seconds, and storage then holds
      // milk.
      await factory.SyncDbToCacheAsync().WaitAsync(TimeSpan.FromSeconds(10));
      Assert.Equal(["milk"], await _StoredNames());
    }
  }
}
