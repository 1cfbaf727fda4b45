/*
 * Tests the unsaved factory, which is built with no storage services. Each load moves it to the
 * next version file. A load that fails or is cancelled part way must leave no file for the new
 * version. It must also keep the previous database in use.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Privivio.Data.EntityFramework.Blazor.Tests
{
  public class UnsavedFactoryTests : FolderTest
  {
    [Fact]
    public async Task TheNextContextReadsTheLoadedDatabaseOnTheNextVersion()
    {
      var factory = _Unsaved();
      Assert.Empty(await _Names(factory.CreateDbContextAsync()));
      Assert.Equal(_DataSource + "_v0", factory.CurrentDbFilePath);

      await factory.LoadDatabase(_Database("eggs"));

      Assert.Equal(["eggs"], await _Names(factory.CreateDbContextAsync()));
      Assert.Equal(_DataSource + "_v1", factory.CurrentDbFilePath);
    }

    /// <summary>
    /// Fails once the first bytes are read, so the copy stops half way.
    /// </summary>
    private class FailingStream(byte[] bytes, Action fail) : MemoryStream(bytes)
    {
      /// <summary>
      /// Fail runs before the read, and the read ignores the caller's token. A cancelled read
      /// therefore still returns bytes, and the load itself must notice the cancellation.
      /// </summary>
      public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
      {
        fail();
        return base.ReadAsync(buffer, CancellationToken.None);
      }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task AFailedOrCancelledLoadLeavesNoPartialFileAndTheFactoryGoesOn(bool cancelled)
    {
      var factory = _Unsaved();
      using var source = new CancellationTokenSource();
      // Source.Cancel produces a cancellation, while the lambda produces an IOException on the
      // first read.
      Action fail = cancelled ? source.Cancel : () => throw new IOException();

      var thrown = await Assert.ThrowsAnyAsync<Exception>(() => factory.LoadDatabase(new FailingStream(new byte[4096], fail), source.Token));
      // IsAssignableFrom also accepts subclasses such as TaskCanceledException.
      Assert.IsAssignableFrom(cancelled ? typeof(OperationCanceledException) : typeof(IOException), thrown);

      // The failed load would have written shopping.db_v1, and that file must not be there.
      Assert.False(File.Exists(_DataSource + "_v1"));
      Assert.Empty(await _Names(factory.CreateDbContextAsync().WaitAsync(TimeSpan.FromSeconds(10))));
      // The factory stays on v0, the empty database it had before the load.
      Assert.Equal(_DataSource + "_v0", factory.CurrentDbFilePath);
    }
  }
}
