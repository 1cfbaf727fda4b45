using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System;
using Xunit;

namespace Privivio.Data.EntityFramework.Blazor.Tests
{
  public class RegistrationTests
  {
    private class PlainContext : DbContext, IDaoContext
    {
    }

    [Fact]
    public void BothRegistrationsRefuseOutsideABrowser()
    {
      var saved = Assert.Throws<SystemException>(() => new ServiceCollection().AddPrivivioBlazorSavedDbContextFactory<PlainContext>());
      var unsaved = Assert.Throws<SystemException>(() => new ServiceCollection().AddPrivivioBlazorUnsavedDbContextFactory<PlainContext>());
      Assert.Equal("Unsupported OperatingSystem", saved.Message);
      Assert.Equal("Unsupported OperatingSystem", unsaved.Message);
    }
  }
}
