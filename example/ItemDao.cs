/*
 * Example data access object over the Items table: adding goes through the base WriteAsync and
 * listing through ReadAsync, so each first runs the base class's BeforeRequest hook.
 */
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Privivio.Data.EntityFramework.Blazor.Example
{
  public class ItemDao : AbstractBlazorDao<ShoppingContext>
  {
    public ItemDao(IPrivivioBlazorDbContextFactory<ShoppingContext> blazorFactory)
      : base(blazorFactory)
    {
    }

    public Task AddAsync(string name)
      => WriteAsync(context => context.Items.Add(new Item { Name = name }));

    public Task<List<string>> ListAsync()
      => ReadAsync(context => context.Items.OrderBy(item => item.Id).Select(item => item.Name).ToListAsync());
  }
}
