/*
 * Adds SyncDbToCacheAsync, which AbstractBlazorDao calls after an update when the factory
 * implements this interface.
 */
using Microsoft.EntityFrameworkCore;
using System.Threading;
using System.Threading.Tasks;

namespace Privivio.Data.EntityFramework.Blazor
{
  public interface IPrivivioBlazorSavedDbContextFactory<TContext> : IPrivivioBlazorDbContextFactory<TContext>
    where TContext : DbContext
  {
    Task SyncDbToCacheAsync(CancellationToken cancellationToken = default);
  }
}
