/*
 * Service contract for customers as CustomerDto, with only IService's GetAll.
 */
using Telerik.SalesDashboard.DAL;
using Telerik.SalesDashboard.Services.Dto;

namespace Telerik.SalesDashboard.Services.Services
{
    public interface ICustomerService : IService<CustomerDto, Customer>
    {
    }
}
