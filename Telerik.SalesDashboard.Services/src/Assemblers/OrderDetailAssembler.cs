using Telerik.SalesDashboard.Services.Converters;
using Telerik.SalesDashboard.Services.Dto;
using DAL = Telerik.SalesDashboard.DAL;

namespace Telerik.SalesDashboard.Services.Assemblers
{
    /// <summary>
    /// DTO-Entity assembler class used to assemble source entitities into corresponding Data Transfer Objects and vice-versa.
    /// </summary>
    public class OrderDetailAssembler : Assembler<OrderDetailDto, DAL.OrderDetail>, IOrderDetailAssembler
    {
        /// <summary>
        /// Copies the DTO's scalar members onto the entity, a new one when none is given.
        /// </summary>
        public override DAL.OrderDetail Assemble(DAL.OrderDetail entity, OrderDetailDto dto)
        {
            if (entity == null)
            {
                entity = new DAL.OrderDetail();
            }
            entity.OrderID = dto.OrderID;
            entity.ProductID = dto.ProductID;
            entity.UnitPrice = dto.UnitPrice;
            entity.Quantity = dto.Quantity;
            entity.Discount = dto.Discount;
            return entity;
        }

        /// <summary>
        /// Copies the entity's key and scalar members into a new DTO; a null entity gives null.
        /// </summary>
        public override OrderDetailDto Assemble(DAL.OrderDetail entity)
        {
            if (entity == null)
            {
                return null;
            }
            var dto = new OrderDetailDto();
            dto.DtoKey = KeyUtility.Instance.Convert(KeyUtility.Instance.Create(entity));
            dto.OrderID = entity.OrderID;
            dto.ProductID = entity.ProductID;
            dto.UnitPrice = entity.UnitPrice;
            dto.Quantity = entity.Quantity;
            dto.Discount = entity.Discount;
            return dto;
        }
    }
}
