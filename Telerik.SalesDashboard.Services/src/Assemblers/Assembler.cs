using System.Collections.Generic;

namespace Telerik.SalesDashboard.Services.Assemblers
{
    /// <summary>
    /// Base of the DTO-Entity assemblers: the two directions for one object are left to the derived
    /// class, the sequence form applies the entity-to-DTO direction to each entity in order.
    /// </summary>
    public abstract class Assembler<TDto, TEntity> : IAssembler<TDto, TEntity>
    {
        public abstract TEntity Assemble(TEntity entity, TDto dto);

        public abstract TDto Assemble(TEntity entity);

        public IEnumerable<TDto> Assemble(IEnumerable<TEntity> entities)
        {
            foreach (TEntity entity in entities)
            {
                yield return this.Assemble(entity);
            }
        }
    }
}
