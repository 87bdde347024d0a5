using System.Linq;
using Telerik.OpenAccess;
using Telerik.SalesDashboard.Services.Dto;
using Telerik.SalesDashboard.Services.Converters;
using DAL = Telerik.SalesDashboard.DAL;

namespace Telerik.SalesDashboard.Services.Assemblers
{
	/// <summary>
	/// DTO-Entity assembler class used to assemble source entitities into corresponding Data Transfer Objects and vice-versa.
	/// </summary>
	public class ProductAssembler : ProductAssemblerBase, IProductAssembler
	{
		#region Custom code
		/// <summary>
		/// Holds the CategoryAssembler object.
		/// </summary>
		private CategoryAssembler _catAssembler;
        /// <summary>
        /// Gets the category assembler.
        /// </summary>
		public CategoryAssembler CategoryAssembler
		{
			get
			{
				// Created lazily on first use and then reused for every product this assembler
				// handles.
				if(_catAssembler == null)
                {
					_catAssembler = new CategoryAssembler();
                }
				return _catAssembler;
			}
		}

		/// <summary>
		/// Assembles the specified Entity into its corresponding Data Transfer Object.
		/// </summary>
		/// <param name="entity">The Entity to be assembled into a corresponding DTO</param>
		/// <returns>The Data Transfer Object assembled from the passed Entity</returns>
		public override ProductDto Assemble(DAL.Product entity)
		{
			var dto =  base.Assemble(entity);
			// This runs after the base copy, so the nested category is added on top of the scalar
			// fields; entity.Category is passed exactly as loaded, even when no category is set.
			dto.Category = this.CategoryAssembler.Assemble(entity.Category);
			return dto;
		}
		#endregion
	}
}
