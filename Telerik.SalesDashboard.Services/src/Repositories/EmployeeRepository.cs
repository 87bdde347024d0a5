/*
 * Queries employees with LINQ over the base GetAll sequence: one by ID, those whose Country is in
 * a given set, and the distinct non-empty countries.
 */
using System.Collections.Generic;
using System.Linq;
using Telerik.OpenAccess;
using Telerik.SalesDashboard.DAL;

namespace Telerik.SalesDashboard.Services.Repositories
{
    public class EmployeeRepository : Repository<Employee>, IEmployeeRepository
    {

        public Employee GetEmployeeByID(int employeeID)
        {
            return this.GetAll().Where(e => e.EmployeeID == employeeID).FirstOrDefault();
        }

        public List<Employee> GetRepresentatives(IEnumerable<string> regions)
        {
            // Employees are matched by Country, so the region names here are the same country
            // strings that GetRegions returns.
            return this.GetAll().Where(e => regions.Contains(e.Country)).ToList();
        }

        public List<string> GetRegions()
        {
            return this.GetAll()
                .Where(resp => !string.IsNullOrEmpty(resp.Country))
                .Select(resp => resp.Country)
                .Distinct()
                .ToList();
        }

        public EmployeeRepository(IEntitiesModelUnitOfWork unitOfWork)
            : base(unitOfWork) { }
    }
}
