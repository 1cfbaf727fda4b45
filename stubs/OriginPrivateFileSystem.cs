// Stand-in for the browser package Anum.Blazor.OriginPrivateFileSystem, which wraps the site's
// origin private file system. Here the stored files live on disk under one folder, so every
// instance and every run on that folder sees the same files, as every tab of a site does.
using Microsoft.Extensions.DependencyInjection;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Anum.Blazor.OriginPrivateFileSystem
{
  public interface IOriginPrivateFileSystemService
  {
    Task SaveFile(Stream stream, string name);
    Task SaveFileFromLocalFs(string localPath, string name);
    /// <summary>
    /// A name that storage does not hold leaves the local path as it is.
    /// </summary>
    Task RestoreFileToLocalFs(string localPath, string name);
  }

  public class OriginPrivateFileSystemService : IOriginPrivateFileSystemService
  {
    private readonly string _folder;

    public OriginPrivateFileSystemService(string folder = "browser-storage/opfs")
    {
      _folder = folder;
      Directory.CreateDirectory(folder);
    }

    public async Task SaveFile(Stream stream, string name)
    {
      await using var file = File.Create(_PathOf(name));
      await stream.CopyToAsync(file);
    }

    public Task SaveFileFromLocalFs(string localPath, string name)
    {
      File.Copy(localPath, _PathOf(name), true);
      return Task.CompletedTask;
    }

    public Task RestoreFileToLocalFs(string localPath, string name)
    {
      if (File.Exists(_PathOf(name)))
      {
        File.Copy(_PathOf(name), localPath, true);
      }
      return Task.CompletedTask;
    }

    /// <summary>
    /// A name that holds folders, such as a Data Source path, is escaped into one file name, so it
    /// stays inside the storage folder.
    /// </summary>
    private string _PathOf(string name) => Path.Combine(_folder, Uri.EscapeDataString(name));
  }
}

namespace Anum.Blazor.OriginPrivateFileSystem.Extents
{
  public static class IServiceCollectionOriginPrivateFileSystemExtension
  {
    public static IServiceCollection RegisterOriginPrivateFileSystemServices(this IServiceCollection services)
      => services.AddSingleton<IOriginPrivateFileSystemService, OriginPrivateFileSystemService>();
  }
}
