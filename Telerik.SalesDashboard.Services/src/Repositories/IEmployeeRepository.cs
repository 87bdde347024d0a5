/*
 * Employee repository contract: lookup by ID, representatives for a set of regions, and the list
 * of regions.
 */
using System.Collections.Generic;
using Telerik.SalesDashboard.DAL;

namespace Telerik.SalesDashboard.Services.Repositories
{
    public interface IEmployeeRepository : IRepository<Employee>
    {
        Employee GetEmployeeByID(int employeeID);

        List<Employee> GetRepresentatives(IEnumerable<string> regions);

        List<string> GetRegions();
    }
}
