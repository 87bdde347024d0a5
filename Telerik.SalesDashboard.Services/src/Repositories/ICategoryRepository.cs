/*
 * Repository contract for categories, adding nothing to IRepository's GetAll.
 */
using Telerik.SalesDashboard.DAL;

namespace Telerik.SalesDashboard.Services.Repositories
{
    public interface ICategoryRepository : IRepository<Category>
    {
    }
}
