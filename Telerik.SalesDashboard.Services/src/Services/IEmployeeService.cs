/*
 * Employee service contract over EmployeeDto, matching IEmployeeRepository's queries but taking
 * regions as a List instead of an IEnumerable.
 */
using System.Collections.Generic;
using Telerik.SalesDashboard.DAL;
using Telerik.SalesDashboard.Services.Dto;

namespace Telerik.SalesDashboard.Services.Services
{
    public interface IEmployeeService : IService<EmployeeDto, Employee>
    {
        EmployeeDto GetEmployeeByID(int employeeID);

        List<EmployeeDto> GetRepresentatives(List<string> regions);

        List<string> GetRegions();
    }
}
