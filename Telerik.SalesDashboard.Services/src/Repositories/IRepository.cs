/*
 * Base repository contract: every entity of type T as a query.
 */
using System.Linq;

namespace Telerik.SalesDashboard.Services.Repositories
{
    public interface IRepository<T>
    {
        IQueryable<T> GetAll();
    }
}
