/*
 * Repository contract for order details, adding nothing to IRepository's GetAll.
 */
using Telerik.SalesDashboard.DAL;

namespace Telerik.SalesDashboard.Services.Repositories
{
    public interface IOrderDetailRepository : IRepository<OrderDetail>
    {
    }
}
