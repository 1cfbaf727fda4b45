namespace Privivio.Data.EntityFramework
{
  /// <summary>
  /// Marks the contexts that a data access object works on.
  /// </summary>
  public interface IDaoContext
  {
  }
}
