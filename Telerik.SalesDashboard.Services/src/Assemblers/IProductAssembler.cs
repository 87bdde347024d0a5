/*
 * Binds the generic assembler contract to Product DTOs and entities; adds no members.
 */
using Telerik.SalesDashboard.Services.Dto;
using DAL = Telerik.SalesDashboard.DAL;

namespace Telerik.SalesDashboard.Services.Assemblers
{
    public interface IProductAssembler : IAssembler<ProductDto, DAL.Product>
    {
    }
}
