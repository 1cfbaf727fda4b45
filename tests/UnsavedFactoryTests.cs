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
    /// Cancels its token once the first bytes are read, so the copy stops half way.
    /// </summary>
    private class CancellingStream(byte[] bytes, CancellationTokenSource source) : MemoryStream(bytes)
    {
      public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
      {
        source.Cancel();
        return base.ReadAsync(buffer, CancellationToken.None);
      }
    }

    [Fact]
    public async Task ACancelledLoadLeavesNoPartialFileAndTheFactoryGoesOn()
    {
      var factory = _Unsaved();
      using var source = new CancellationTokenSource();

      await Assert.ThrowsAnyAsync<OperationCanceledException>(() => factory.LoadDatabase(new CancellingStream(new byte[4096], source), source.Token));

      Assert.False(File.Exists(_DataSource + "_v1"));
      Assert.Empty(await _Names(factory.CreateDbContextAsync()));
      Assert.Equal(_DataSource + "_v0", factory.CurrentDbFilePath);
    }
  }
}
