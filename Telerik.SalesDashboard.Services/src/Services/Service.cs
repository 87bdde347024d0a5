using System.Collections.Generic;
using System.Linq;
using Telerik.SalesDashboard.Services.Assemblers;
using Telerik.SalesDashboard.Services.Repositories;

namespace Telerik.SalesDashboard.Services.Services
{
    /// <summary>
    /// The generic operations of a service: entities come from the repository and go to the client
    /// as DTOs made by the assembler.
    /// </summary>
    public class Service<TDto, TEntity> : IService<TDto, TEntity>
    {
        public Service(IAssembler<TDto, TEntity> assembler, IRepository<TEntity> repository)
        {
            this.Assembler = assembler;
            this.Repository = repository;
        }

        public IAssembler<TDto, TEntity> Assembler { get; private set; }

        public IRepository<TEntity> Repository { get; private set; }

        /// <summary>
        /// Every entity of the repository, as a DTO.
        /// </summary>
        public List<TDto> GetAll()
        {
            return this.Assembler.Assemble(this.Repository.GetAll()).ToList();
        }
    }
}
