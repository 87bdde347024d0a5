// Stand-in for the ORM runtime's context, unit of work and object key (outside code that cannot be
// had here): an in-memory store with no database behind it.
using System.Collections.Generic;
using System.Linq;

namespace Telerik.OpenAccess
{
    /// <summary>
    /// The operations of a data context that repositories work through.
    /// </summary>
    public interface IUnitOfWork
    {
        void Add(object entity);

        void SaveChanges();

        IQueryable<T> GetAll<T>();
    }

    /// <summary>
    /// In-memory context: added objects become visible to GetAll after SaveChanges.
    /// </summary>
    public class OpenAccessContext : IUnitOfWork
    {
        private readonly List<object> added = new List<object>();
        private readonly List<object> saved = new List<object>();

        public void Add(object entity)
        {
            added.Add(entity);
        }

        public void SaveChanges()
        {
            saved.AddRange(added);
            added.Clear();
        }

        public IQueryable<T> GetAll<T>()
        {
            return saved.OfType<T>().AsQueryable();
        }
    }

    /// <summary>
    /// Identifies a persistent object by its type's full name and its identity values.
    /// </summary>
    public class ObjectKey
    {
        public ObjectKey(string typeName, params object[] keyValues)
        {
            TypeName = typeName;
            KeyValues = keyValues;
        }

        public string TypeName { get; private set; }

        public object[] KeyValues { get; private set; }
    }
}
