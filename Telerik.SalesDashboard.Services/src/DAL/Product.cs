/*
 * Persistent product, identified by the productID field; apart from the name and the Discontinued
 * flag its value columns are nullable.
 */
using Telerik.OpenAccess;

namespace Telerik.SalesDashboard.DAL
{
    [Persistent(IdentityField = "productID")]
    public class Product
    {
        private int productID;

        public int ProductID
        {
            get { return productID; }
            set { productID = value; }
        }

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
        /// OrderRepository reads category names through this reference, not CategoryID; null means
        /// the product has no category name.
        /// </summary>
        public Category Category { get; set; }
    }
}
