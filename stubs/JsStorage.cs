// Stand-in for the browser package Anum.Blazor.JsStorage, which wraps the site's local storage.
// Here the storage lives on disk, one file a key under one folder, so every instance and every run
// on that folder sees the same keys, as every tab of a site does.
using Microsoft.Extensions.DependencyInjection;
using System;
using System.IO;

namespace Anum.Blazor.JsStorage
{
  public interface ILocalStorageService
  {
    /// <summary>
    /// A key that was never set reads as null.
    /// </summary>
    string this[string key] { get; set; }
  }

  public class LocalStorageService : ILocalStorageService
  {
    private readonly string _folder;

    public LocalStorageService(string folder = "browser-storage/local-storage")
    {
      _folder = folder;
      Directory.CreateDirectory(folder);
    }

    public string this[string key]
    {
      get => File.Exists(_PathOf(key)) ? File.ReadAllText(_PathOf(key)) : null;
      set => File.WriteAllText(_PathOf(key), value);
    }

    private string _PathOf(string key) => Path.Combine(_folder, Uri.EscapeDataString(key));
  }
}

namespace Anum.Blazor.JsStorage.Extents
{
  public static class IServiceCollectionJsStorageExtension
  {
    public static IServiceCollection RegisterJsStorageServices(this IServiceCollection services)
      => services.AddSingleton<ILocalStorageService, LocalStorageService>();
  }
}
