using System.Collections.Generic;

namespace Telerik.SalesDashboard.Services.Assemblers
{
    /// <summary>
    /// Assembles entities into Data Transfer Objects and vice-versa.
    /// </summary>
    public interface IAssembler<TDto, TEntity>
    {
        TEntity Assemble(TEntity entity, TDto dto);

        TDto Assemble(TEntity entity);

        IEnumerable<TDto> Assemble(IEnumerable<TEntity> entities);
    }
}
