/*
 * Contract the DAOs rely on: create contexts, replace the database from a stream, tell whether the
 * database was changed outside this instance, and expose the current file path.
 */
using Microsoft.EntityFrameworkCore;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Privivio.Data.EntityFramework.Blazor
{
  public interface IPrivivioBlazorDbContextFactory<TContext>
    where TContext : DbContext
  {
    Task<TContext> CreateDbContextAsync(CancellationToken cancellationToken = default);
    Task LoadDatabase(Stream database, CancellationToken cancellationToken = default);
    bool UpdatedByAnotherOne(CancellationToken cancellationToken = default);
    string CurrentDbFilePath { get; }
  }
}
