/*
 * Customer repository; GetAll comes from Repository<T>, reading through the given unit of work.
 */
using Telerik.SalesDashboard.DAL;

namespace Telerik.SalesDashboard.Services.Repositories
{
    public class CustomerRepository : Repository<Customer>, ICustomerRepository
    {
        public CustomerRepository(IEntitiesModelUnitOfWork unitOfWork)
            : base(unitOfWork) { }
    }
}
