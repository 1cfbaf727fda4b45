/*
 * Command-line driver for the example. It wires ShoppingContext over shopping.db, the local and
 * file storage services, one of the two factories and ItemDao into one provider, then runs the
 * arguments as commands from left to right. A leading --unsaved picks the unsaved factory. The
 * commands are add NAME, list, load FILE and path.
 */
using Anum.Blazor.JsStorage.Extents;
using Anum.Blazor.OriginPrivateFileSystem.Extents;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Privivio.Data.EntityFramework.Blazor;
using Privivio.Data.EntityFramework.Blazor.Example;
using System;
using System.IO;

// Does an app's part: the registration extensions refuse outside a browser, so the services they
// would register are registered here by hand, over the stand-ins of the browser's storage.
var unsaved = args.Length > 0 && args[0] == "--unsaved";
var services = new ServiceCollection();
services.AddDbContextFactory<ShoppingContext>(options => options.UseSqlite("Data Source=shopping.db"));
services.RegisterJsStorageServices();
services.RegisterOriginPrivateFileSystemServices();
if (unsaved)
  services.AddSingleton<IPrivivioBlazorDbContextFactory<ShoppingContext>, PrivivioBlazorUnsavedDbContextFactory<ShoppingContext>>();
else
  services.AddSingleton<IPrivivioBlazorDbContextFactory<ShoppingContext>, PrivivioBlazorSavedDbContextFactory<ShoppingContext>>();
services.AddTransient<ItemDao>();

// Disposing the provider at the end also disposes the singletons it created.
using var provider = services.BuildServiceProvider();
var factory = provider.GetRequiredService<IPrivivioBlazorDbContextFactory<ShoppingContext>>();
var dao = provider.GetRequiredService<ItemDao>();
// Starting at 1 skips the --unsaved flag, so it is not read as a command.
for (int i = unsaved ? 1 : 0; i < args.Length; i++)
{
  switch (args[i])
  {
    case "add":
      // ++i takes the following argument as the item name and moves past it.
      await dao.AddAsync(args[++i]);
      break;
    case "list":
      foreach (var name in await dao.ListAsync())
        Console.WriteLine(name);
      break;
    case "load":
      // The file stream stays open only until the factory has read it.
      await using (var database = File.OpenRead(args[++i]))
        await factory.LoadDatabase(database);
      break;
    case "path":
      // Prints the versioned file that the factory currently uses, such as shopping.db_v1.
      Console.WriteLine(factory.CurrentDbFilePath);
      break;
    default:
      // Any unknown word ends the run with exit code 1, and commands after it never run.
      Console.Error.WriteLine("Unknown command: " + args[i]);
      return 1;
  }
}
return 0;
