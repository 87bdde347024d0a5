/*
 * Provides order detail DTOs through the generic service base by handing it the order detail
 * assembler and repository; it declares nothing of its own.
 */
using Telerik.SalesDashboard.DAL;
using Telerik.SalesDashboard.Services.Dto;
using Telerik.SalesDashboard.Services.Assemblers;
using Telerik.SalesDashboard.Services.Repositories;

namespace Telerik.SalesDashboard.Services.Services
{
    public class OrderDetailService : Service<OrderDetailDto, OrderDetail>, IOrderDetailService
    {
        public OrderDetailService(IOrderDetailAssembler assembler, IOrderDetailRepository repository)
            : base(assembler, repository) { }
    }
}
