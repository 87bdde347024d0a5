/*
 * Provides customer DTOs through the generic service base by handing it the customer assembler and
 * repository; it declares nothing of its own.
 */
using Telerik.SalesDashboard.DAL;
using Telerik.SalesDashboard.Services.Dto;
using Telerik.SalesDashboard.Services.Assemblers;
using Telerik.SalesDashboard.Services.Repositories;

namespace Telerik.SalesDashboard.Services.Services
{
    public class CustomerService : Service<CustomerDto, Customer>, ICustomerService
    {
        public CustomerService(ICustomerAssembler assembler, ICustomerRepository repository)
            : base(assembler, repository) { }
    }
}
