using Telerik.OpenAccess;
using Telerik.SalesDashboard.Services.Converters;
using Telerik.SalesDashboard.Services.Dto;
using DAL = Telerik.SalesDashboard.DAL;

namespace Telerik.SalesDashboard.Services.Assemblers
{
	/// <summary>
	/// DTO-Entity assembler class used to assemble source entitities into corresponding Data Transfer Objects and vice-versa.
	/// </summary>
	public class ProductAssemblerBase : Assembler<ProductDto, DAL.Product>
	{
		#region IAssembler<ProductDto,Product> Members
		/// <summary>
		/// Assembles the specified source DataTransferObject into a target Entity. The assembly is performed on the specified instance.
		/// </summary>
		/// <param name="entity">The target Entity assembled from the passed Dto.</param>
		/// <param name="dto">The source Data Transfer Object to be assembled into its corresponding Entity.</param>
		public override DAL.Product Assemble(DAL.Product entity, ProductDto dto)
		{
			// With no target instance, a new entity is created so the method can both build and
			// update.
			if (entity == null) {
				entity = new DAL.Product();
			}
			// The key and every scalar field are copied over whatever the entity held; the
			// Category navigation is left as it is.
			entity.ProductID = dto.ProductID;
			entity.ProductName = dto.ProductName;
			entity.SupplierID = dto.SupplierID;
			entity.CategoryID = dto.CategoryID;
			entity.QuantityPerUnit = dto.QuantityPerUnit;
			entity.UnitPrice = dto.UnitPrice;
			entity.UnitsInStock = dto.UnitsInStock;
			entity.UnitsOnOrder = dto.UnitsOnOrder;
			entity.ReorderLevel = dto.ReorderLevel;
			entity.Discontinued = dto.Discontinued;
			return entity;
		}

		/// <summary>
		/// Assembles the specified Entity into its corresponding Data Transfer Object.
		/// </summary>
		/// <param name="entity">The Entity to be assembled into a corresponding DTO</param>
		/// <returns>The Data Transfer Object assembled from the passed Entity</returns>
		public override ProductDto Assemble(DAL.Product entity)
		{
			// Copies only scalar fields; the Category reference is filled by the derived
			// assembler.
			var dto = new ProductDto();
			// The DTO carries the entity's ORM object key in converted form so that it can later
			// be linked back to the same record.
			dto.DtoKey = KeyUtility.Instance.Convert(KeyUtility.Instance.Create(entity));
			dto.ProductID = entity.ProductID;
			dto.ProductName = entity.ProductName;
			dto.SupplierID = entity.SupplierID;
			dto.CategoryID = entity.CategoryID;
			dto.QuantityPerUnit = entity.QuantityPerUnit;
			dto.UnitPrice = entity.UnitPrice;
			dto.UnitsInStock = entity.UnitsInStock;
			dto.UnitsOnOrder = entity.UnitsOnOrder;
			dto.ReorderLevel = entity.ReorderLevel;
			dto.Discontinued = entity.Discontinued;
			return dto;
		}
		#endregion
	}
}
