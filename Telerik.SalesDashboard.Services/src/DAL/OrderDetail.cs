/*
 * One line of an order, identified by the pair of orderID and productID fields; it carries price,
 * quantity and discount and links back to its order and product.
 */
using Telerik.OpenAccess;

namespace Telerik.SalesDashboard.DAL
{
    [Persistent(IdentityField = "orderID, productID")]
    public class OrderDetail
    {
        private int orderID;
        private int productID;

        public int OrderID
        {
            get { return orderID; }
            set { orderID = value; }
        }

        public int ProductID
        {
            get { return productID; }
            set { productID = value; }
        }

        public Order Order { get; set; }

        /// <summary>
        /// OrderRepository matches products and categories through this reference, not through
        /// ProductID.
        /// </summary>
        public Product Product { get; set; }

        public decimal UnitPrice { get; set; }

        public short Quantity { get; set; }

        /// <summary>
        /// The share taken off the price, 0.1 for ten percent.
        /// </summary>
        public double Discount { get; set; }
    }
}
