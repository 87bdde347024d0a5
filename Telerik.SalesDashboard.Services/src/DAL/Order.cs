/*
 * Persistent order, identified by the orderID field, linking its employee and holding the detail
 * lines that OrderRepository sums into the order's amount.
 */
using System;
using System.Collections.Generic;
using Telerik.OpenAccess;

namespace Telerik.SalesDashboard.DAL
{
    [Persistent(IdentityField = "orderID")]
    public class Order
    {
        private int orderID;

        public Order()
        {
            OrderDetails = new List<OrderDetail>();
        }

        public int OrderID
        {
            get { return orderID; }
            set { orderID = value; }
        }

        /// <summary>
        /// Nullable; an order without a date falls outside every date range, since comparisons with
        /// null are false.
        /// </summary>
        public DateTime? OrderDate { get; set; }

        public string ShipCountry { get; set; }

        public Employee Employee { get; set; }

        public IList<OrderDetail> OrderDetails { get; private set; }
    }
}
