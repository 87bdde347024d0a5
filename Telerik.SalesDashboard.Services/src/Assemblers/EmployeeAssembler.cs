using Telerik.SalesDashboard.Services.Converters;
using Telerik.SalesDashboard.Services.Dto;
using DAL = Telerik.SalesDashboard.DAL;

namespace Telerik.SalesDashboard.Services.Assemblers
{
    /// <summary>
    /// DTO-Entity assembler class used to assemble source entitities into corresponding Data Transfer Objects and vice-versa.
    /// </summary>
    public class EmployeeAssembler : Assembler<EmployeeDto, DAL.Employee>, IEmployeeAssembler
    {
        /// <summary>
        /// Copies the DTO's scalar members onto the entity, a new one when none is given.
        /// </summary>
        public override DAL.Employee Assemble(DAL.Employee entity, EmployeeDto dto)
        {
            if (entity == null)
            {
                entity = new DAL.Employee();
            }
            entity.EmployeeID = dto.EmployeeID;
            entity.FirstName = dto.FirstName;
            entity.LastName = dto.LastName;
            entity.Country = dto.Country;
            return entity;
        }

        /// <summary>
        /// Copies the entity's key and scalar members into a new DTO; a null entity gives null.
        /// </summary>
        public override EmployeeDto Assemble(DAL.Employee entity)
        {
            if (entity == null)
            {
                return null;
            }
            var dto = new EmployeeDto();
            dto.DtoKey = KeyUtility.Instance.Convert(KeyUtility.Instance.Create(entity));
            dto.EmployeeID = entity.EmployeeID;
            dto.FirstName = entity.FirstName;
            dto.LastName = entity.LastName;
            dto.Country = entity.Country;
            return dto;
        }
    }
}
