using Telerik.OpenAccess;

namespace Telerik.SalesDashboard.DAL
{
    /// <summary>
    /// The data context of the sales model.
    /// </summary>
    public class EntitiesModel : OpenAccessContext, IEntitiesModelUnitOfWork
    {
    }
}
