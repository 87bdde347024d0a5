using Telerik.SalesDashboard.Services.Converters;
using Telerik.SalesDashboard.Services.Dto;
using DAL = Telerik.SalesDashboard.DAL;

namespace Telerik.SalesDashboard.Services.Assemblers
{
    /// <summary>
    /// DTO-Entity assembler class used to assemble source entitities into corresponding Data Transfer Objects and vice-versa.
    /// </summary>
    public class OrderAssembler : Assembler<OrderDto, DAL.Order>, IOrderAssembler
    {
        /// <summary>
        /// Copies the DTO's scalar members onto the entity, a new one when none is given.
        /// </summary>
        public override DAL.Order Assemble(DAL.Order entity, OrderDto dto)
        {
            if (entity == null)
            {
                entity = new DAL.Order();
            }
            entity.OrderID = dto.OrderID;
            entity.OrderDate = dto.OrderDate;
            entity.ShipCountry = dto.ShipCountry;
            return entity;
        }

        /// <summary>
        /// Copies the entity's key and scalar members into a new DTO; a null entity gives null. The employee is carried as its ID.
        /// </summary>
        public override OrderDto Assemble(DAL.Order entity)
        {
            if (entity == null)
            {
                return null;
            }
            var dto = new OrderDto();
            dto.DtoKey = KeyUtility.Instance.Convert(KeyUtility.Instance.Create(entity));
            dto.OrderID = entity.OrderID;
            dto.OrderDate = entity.OrderDate;
            dto.ShipCountry = entity.ShipCountry;
            dto.EmployeeID = entity.Employee == null ? (int?)null : entity.Employee.EmployeeID;
            return dto;
        }
    }
}
