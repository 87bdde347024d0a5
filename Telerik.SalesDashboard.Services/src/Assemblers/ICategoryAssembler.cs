/*
 * Binds the generic assembler contract to Category DTOs and entities; adds no members.
 */
using Telerik.SalesDashboard.Services.Dto;
using DAL = Telerik.SalesDashboard.DAL;

namespace Telerik.SalesDashboard.Services.Assemblers
{
    public interface ICategoryAssembler : IAssembler<CategoryDto, DAL.Category>
    {
    }
}
