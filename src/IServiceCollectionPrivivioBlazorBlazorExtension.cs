/*
 * Registers an Entity Framework context factory and one of two Blazor factory wrappers as the
 * singleton IPrivivioBlazorDbContextFactory, but only in the browser; anywhere else registration
 * throws SystemException. The saved variant also registers the origin private file system and JS
 * storage services its wrapper needs, and the unsaved one does not. Overloads taking only a
 * DbContextOptionsBuilder action, or nothing, adapt it to the two-argument form. The obsolete
 * AddPrivivioBlazorDbContextFactory overloads all forward to the saved variant.
 */
using Anum.Blazor.JsStorage.Extents;
using Anum.Blazor.OriginPrivateFileSystem.Extents;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace Privivio.Data.EntityFramework.Blazor
{
  public static class IServiceCollectionPrivivioBlazorBlazorExtension
  {
    [Obsolete("Use AddPrivivioBlazorSavedDbContextFactory instead")]
    public static IServiceCollection AddPrivivioBlazorDbContextFactory<TContext>(this IServiceCollection services, Action<IServiceProvider, DbContextOptionsBuilder> optionsAction)
    where TContext : DbContext
    => AddPrivivioBlazorSavedDbContextFactory<TContext>(services, optionsAction);
    public static IServiceCollection AddPrivivioBlazorSavedDbContextFactory<TContext>(this IServiceCollection services, Action<IServiceProvider, DbContextOptionsBuilder> optionsAction)
      where TContext : DbContext
    {
      // OperatingSystem.IsBrowser is true only when running as WebAssembly in a browser.
      if (OperatingSystem.IsBrowser())
      {
        services.RegisterOriginPrivateFileSystemServices();
        services.RegisterJsStorageServices();
        // A null options action is replaced by one that does nothing.
        services.AddDbContextFactory<TContext>(optionsAction ?? ((s, p) => { }));
        // Registered only under the base interface; AbstractBlazorDao finds the saved behaviour by
        // testing the instance's type.
        services.AddSingleton<IPrivivioBlazorDbContextFactory<TContext>, PrivivioBlazorSavedDbContextFactory<TContext>>();
      }
      else
        throw new SystemException("Unsupported OperatingSystem");

      return services;
    }
    public static IServiceCollection AddPrivivioBlazorUnsavedDbContextFactory<TContext>(this IServiceCollection services, Action<IServiceProvider, DbContextOptionsBuilder> optionsAction)
      where TContext : DbContext
    {
      if (OperatingSystem.IsBrowser())
      {
        // The unsaved wrapper's constructor takes only the context factory, so no file system or
        // storage services are registered here.
        services.AddDbContextFactory<TContext>(optionsAction ?? ((s, p) => { }));
        services.AddSingleton<IPrivivioBlazorDbContextFactory<TContext>, PrivivioBlazorUnsavedDbContextFactory<TContext>>();
      }
      else
        throw new SystemException("Unsupported OperatingSystem");

      return services;
    }
    [Obsolete("Use AddPrivivioBlazorSavedDbContextFactory<TContext> instead")]
    public static IServiceCollection AddPrivivioBlazorDbContextFactory<TContext>(this IServiceCollection services, Action<DbContextOptionsBuilder> optionsAction)
      where TContext : DbContext
    => AddPrivivioBlazorSavedDbContextFactory<TContext>(services, (s, p) => optionsAction?.Invoke(p));
    public static IServiceCollection AddPrivivioBlazorSavedDbContextFactory<TContext>(this IServiceCollection services, Action<DbContextOptionsBuilder> optionsAction)
      where TContext : DbContext
    => AddPrivivioBlazorSavedDbContextFactory<TContext>(services, (s, p) => optionsAction?.Invoke(p));
    public static IServiceCollection AddPrivivioBlazorUnsavedDbContextFactory<TContext>(this IServiceCollection services, Action<DbContextOptionsBuilder> optionsAction)
      where TContext : DbContext
    => AddPrivivioBlazorUnsavedDbContextFactory<TContext>(services, (s, p) => optionsAction?.Invoke(p));

    [Obsolete("Use AddPrivivioBlazorSavedDbContextFactory<TContext> instead")]
    public static IServiceCollection AddPrivivioBlazorDbContextFactory<TContext>(this IServiceCollection services)
      where TContext : DbContext
    => AddPrivivioBlazorSavedDbContextFactory<TContext>(services, options => { });
    public static IServiceCollection AddPrivivioBlazorSavedDbContextFactory<TContext>(this IServiceCollection services)
      where TContext : DbContext
    => AddPrivivioBlazorSavedDbContextFactory<TContext>(services, options => { });
    public static IServiceCollection AddPrivivioBlazorUnsavedDbContextFactory<TContext>(this IServiceCollection services)
      where TContext : DbContext
    => AddPrivivioBlazorUnsavedDbContextFactory<TContext>(services, options => { });
  }
}
