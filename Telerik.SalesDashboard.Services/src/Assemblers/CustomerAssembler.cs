using Telerik.SalesDashboard.Services.Converters;
using Telerik.SalesDashboard.Services.Dto;
using DAL = Telerik.SalesDashboard.DAL;

namespace Telerik.SalesDashboard.Services.Assemblers
{
    /// <summary>
    /// DTO-Entity assembler class used to assemble source entitities into corresponding Data Transfer Objects and vice-versa.
    /// </summary>
    public class CustomerAssembler : Assembler<CustomerDto, DAL.Customer>, ICustomerAssembler
    {
        /// <summary>
        /// Copies the DTO's scalar members onto the entity, a new one when none is given.
        /// </summary>
        public override DAL.Customer Assemble(DAL.Customer entity, CustomerDto dto)
        {
            if (entity == null)
            {
                entity = new DAL.Customer();
            }
            entity.CustomerID = dto.CustomerID;
            entity.CompanyName = dto.CompanyName;
            entity.Country = dto.Country;
            return entity;
        }

        /// <summary>
        /// Copies the entity's key and scalar members into a new DTO; a null entity gives null.
        /// </summary>
        public override CustomerDto Assemble(DAL.Customer entity)
        {
            if (entity == null)
            {
                return null;
            }
            var dto = new CustomerDto();
            dto.DtoKey = KeyUtility.Instance.Convert(KeyUtility.Instance.Create(entity));
            dto.CustomerID = entity.CustomerID;
            dto.CompanyName = entity.CompanyName;
            dto.Country = entity.Country;
            return dto;
        }
    }
}
