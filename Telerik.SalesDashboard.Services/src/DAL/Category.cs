/*
 * Category entity whose identity is the private categoryID field, exposed through CategoryID.
 */
using Telerik.OpenAccess;

namespace Telerik.SalesDashboard.DAL
{
    /// <summary>
    /// KeyUtility looks this name up by reflection, so it must match the field exactly.
    /// </summary>
    [Persistent(IdentityField = "categoryID")]
    public class Category
    {
        private int categoryID;

        public int CategoryID
        {
            get { return categoryID; }
            set { categoryID = value; }
        }

        public string CategoryName { get; set; }

        public string Description { get; set; }
    }
}
