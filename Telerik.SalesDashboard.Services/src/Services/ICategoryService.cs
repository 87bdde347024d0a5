/*
 * Service contract for categories as CategoryDto, with only IService's GetAll.
 */
using Telerik.SalesDashboard.DAL;
using Telerik.SalesDashboard.Services.Dto;

namespace Telerik.SalesDashboard.Services.Services
{
    public interface ICategoryService : IService<CategoryDto, Category>
    {
    }
}
