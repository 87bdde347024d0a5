using System;
using System.Collections.Generic;
using System.Reflection;
using Telerik.OpenAccess;

namespace Telerik.SalesDashboard.Services.Converters
{
    /// <summary>
    /// Converts between entities, their ORM object keys and the keys that DTOs carry.
    /// </summary>
    public class KeyUtility
    {
        private static readonly KeyUtility instance = new KeyUtility();

        public static KeyUtility Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Builds the entity's object key from its type and the values of the identity fields that
        /// its Persistent attribute names.
        /// </summary>
        public ObjectKey Create(object entity)
        {
            Type type = entity.GetType();
            PersistentAttribute persistent = (PersistentAttribute)Attribute.GetCustomAttribute(type, typeof(PersistentAttribute));
            List<object> values = new List<object>();
            foreach (string fieldName in persistent.IdentityField.Split(','))
            {
                FieldInfo field = type.GetField(fieldName.Trim(), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                values.Add(field.GetValue(entity));
            }
            return new ObjectKey(type.FullName, values.ToArray());
        }

        /// <summary>
        /// Gives the DTO's key: the type name, a colon and the identity values separated by commas,
        /// e.g. "Telerik.SalesDashboard.DAL.Product:3".
        /// </summary>
        public string Convert(ObjectKey key)
        {
            return key.TypeName + ":" + string.Join(",", key.KeyValues);
        }
    }
}
