using Telerik.SalesDashboard.Services.Converters;
using Telerik.SalesDashboard.Services.Dto;
using DAL = Telerik.SalesDashboard.DAL;

namespace Telerik.SalesDashboard.Services.Assemblers
{
    /// <summary>
    /// DTO-Entity assembler class used to assemble source entitities into corresponding Data Transfer Objects and vice-versa.
    /// </summary>
    public class CategoryAssembler : Assembler<CategoryDto, DAL.Category>, ICategoryAssembler
    {
        /// <summary>
        /// Copies the DTO's scalar members onto the entity, a new one when none is given.
        /// </summary>
        public override DAL.Category Assemble(DAL.Category entity, CategoryDto dto)
        {
            if (entity == null)
            {
                entity = new DAL.Category();
            }
            entity.CategoryID = dto.CategoryID;
            entity.CategoryName = dto.CategoryName;
            entity.Description = dto.Description;
            return entity;
        }

        /// <summary>
        /// Copies the entity's key and scalar members into a new DTO; a null entity gives null.
        /// </summary>
        public override CategoryDto Assemble(DAL.Category entity)
        {
            if (entity == null)
            {
                return null;
            }
            var dto = new CategoryDto();
            dto.DtoKey = KeyUtility.Instance.Convert(KeyUtility.Instance.Create(entity));
            dto.CategoryID = entity.CategoryID;
            dto.CategoryName = entity.CategoryName;
            dto.Description = entity.Description;
            return dto;
        }
    }
}
