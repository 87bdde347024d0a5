/*
 * Carries a product's scalar values, its nullable supplier and category IDs, and its category as a
 * nested DTO between the services and their callers.
 */
namespace Telerik.SalesDashboard.Services.Dto
{
    /// <summary>
    /// Data Transfer Object of Product; DtoKey is the entity's converted object key.
    /// </summary>
    public class ProductDto
    {
        public string DtoKey { get; set; }

        public int ProductID { get; set; }

        public string ProductName { get; set; }

        public int? SupplierID { get; set; }

        public int? CategoryID { get; set; }

        public string QuantityPerUnit { get; set; }

        public decimal? UnitPrice { get; set; }

        public short? UnitsInStock { get; set; }

        public short? UnitsOnOrder { get; set; }

        public short? ReorderLevel { get; set; }

        public bool Discontinued { get; set; }

        /// <summary>
        /// Held alongside CategoryID, and nothing in this class keeps the two in agreement.
        /// </summary>
        public CategoryDto Category { get; set; }
    }
}
