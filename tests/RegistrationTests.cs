/*
 * Checks that both registration extensions throw SystemException with the message Unsupported
 * OperatingSystem outside a browser. That is why the example registers their services by hand.
 */
using Microsoft.Extensions.DependencyInjection;
using Privivio.Data.EntityFramework.Blazor.Example;
using System;
using Xunit;

namespace Privivio.Data.EntityFramework.Blazor.Tests
{
  public class RegistrationTests
  {
    [Fact]
    public void BothRegistrationsRefuseOutsideABrowser()
    {
      var saved = Assert.Throws<SystemException>(() => new ServiceCollection().AddPrivivioBlazorSavedDbContextFactory<ShoppingContext>());
      var unsaved = Assert.Throws<SystemException>(() => new ServiceCollection().AddPrivivioBlazorUnsavedDbContextFactory<ShoppingContext>());
      Assert.Equal("Unsupported OperatingSystem", saved.Message);
      Assert.Equal("Unsupported OperatingSystem", unsaved.Message);
    }
  }
}
