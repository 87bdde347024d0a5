/*
 * Order detail repository; GetAll comes from Repository<T>, reading through the given unit of
 * work.
 */
using Telerik.SalesDashboard.DAL;

namespace Telerik.SalesDashboard.Services.Repositories
{
    public class OrderDetailRepository : Repository<OrderDetail>, IOrderDetailRepository
    {
        public OrderDetailRepository(IEntitiesModelUnitOfWork unitOfWork)
            : base(unitOfWork) { }
    }
}
