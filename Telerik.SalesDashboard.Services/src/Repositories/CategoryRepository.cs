/*
 * Category repository; GetAll comes from Repository<T>, reading through the given unit of work.
 */
using Telerik.SalesDashboard.DAL;

namespace Telerik.SalesDashboard.Services.Repositories
{
    public class CategoryRepository : Repository<Category>, ICategoryRepository
    {
        public CategoryRepository(IEntitiesModelUnitOfWork unitOfWork)
            : base(unitOfWork) { }
    }
}
