/*
 * The example's entity model: Item rows with an Id key and a Name, in a context that the DAO base
 * accepts through IDaoContext.
 */
using Microsoft.EntityFrameworkCore;

namespace Privivio.Data.EntityFramework.Blazor.Example
{
  public class Item
  {
    public int Id { get; set; }
    public string Name { get; set; }
  }

  public class ShoppingContext : DbContext, IDaoContext
  {
    public ShoppingContext(DbContextOptions<ShoppingContext> options)
      : base(options)
    {
    }

    public DbSet<Item> Items { get; set; }
  }
}
