using System.Linq;
using Telerik.SalesDashboard.DAL;

namespace Telerik.SalesDashboard.Services.Repositories
{
    /// <summary>
    /// Gives access to the entities of one type through the unit of work it is built with.
    /// </summary>
    public class Repository<T> : IRepository<T>
    {
        public Repository(IEntitiesModelUnitOfWork unitOfWork)
        {
            this.UnitOfWork = unitOfWork;
        }

        protected IEntitiesModelUnitOfWork UnitOfWork { get; private set; }

        public IQueryable<T> GetAll()
        {
            return this.UnitOfWork.GetAll<T>();
        }
    }
}
