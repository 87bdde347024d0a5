/*
 * Customer entity whose identity is the private string field customerID, exposed through
 * CustomerID.
 */
using Telerik.OpenAccess;

namespace Telerik.SalesDashboard.DAL
{
    /// <summary>
    /// KeyUtility looks this name up by reflection, so it must match the field exactly.
    /// </summary>
    [Persistent(IdentityField = "customerID")]
    public class Customer
    {
        private string customerID;

        public string CustomerID
        {
            get { return customerID; }
            set { customerID = value; }
        }

        public string CompanyName { get; set; }

        public string Country { get; set; }
    }
}
