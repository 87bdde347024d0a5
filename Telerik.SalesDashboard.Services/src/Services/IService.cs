/*
 * Base service contract returning all entities of TEntity as TDto objects.
 */
using System.Collections.Generic;

namespace Telerik.SalesDashboard.Services.Services
{
    public interface IService<TDto, TEntity>
    {
        List<TDto> GetAll();
    }
}
