/*
 * Serves employees as DTOs: lookups go to the employee repository and the resulting entities pass
 * through the base assembler, except GetRegions, which returns the repository's country list
 * unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using Telerik.SalesDashboard.DAL;
using Telerik.SalesDashboard.Services.Dto;
using Telerik.SalesDashboard.Services.Assemblers;
using Telerik.SalesDashboard.Services.Repositories;

namespace Telerik.SalesDashboard.Services.Services
{
    public class EmployeeService : Service<EmployeeDto, Employee>, IEmployeeService
    {
        #region Properties

        public IEmployeeRepository EmployeeRepository
        {
            get
            {
                // The as cast gives null instead of throwing if the base Repository is not an
                // IEmployeeRepository.
                return this.Repository as IEmployeeRepository;
            }
        }

        #endregion

        #region Methods

        public EmployeeDto GetEmployeeByID(int employeeID)
        {
            return this.Assembler.Assemble(this.EmployeeRepository.GetEmployeeByID(employeeID));
        }

        public List<EmployeeDto> GetRepresentatives(List<string> regions)
        {
            // ToList copies the assembled sequence into a new list on each call.
            return this.Assembler.Assemble(this.EmployeeRepository.GetRepresentatives(regions)).ToList();
        }

        public List<string> GetRegions()
        {
            return this.EmployeeRepository.GetRegions();
        }
        #endregion
        #region constructor
        public EmployeeService(IEmployeeAssembler assembler, IEmployeeRepository repository)
            : base(assembler, repository) { }
        #endregion
    }
}
