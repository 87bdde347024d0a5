using Telerik.OpenAccess;

namespace Telerik.SalesDashboard.DAL
{
    /// <summary>
    /// The unit of work of the sales model, as the repositories take it.
    /// </summary>
    public interface IEntitiesModelUnitOfWork : IUnitOfWork
    {
    }
}
