/*
 * Persistent employee record; the Persistent attribute makes the private employeeID field, which
 * EmployeeID wraps, the identity.
 */
using Telerik.OpenAccess;

namespace Telerik.SalesDashboard.DAL
{
    [Persistent(IdentityField = "employeeID")]
    public class Employee
    {
        private int employeeID;

        public int EmployeeID
        {
            get { return employeeID; }
            set { employeeID = value; }
        }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string Country { get; set; }
    }
}
