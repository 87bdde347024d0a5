// Stand-in for the mapping attributes of the ORM runtime (outside code that cannot be had here).
using System;

namespace Telerik.OpenAccess
{
    /// <summary>
    /// Marks a persistent class. IdentityField names the key field (several separated by commas),
    /// VersionField the version field; Identity or IdentityClassName name a user-defined key class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface)]
    public sealed class PersistentAttribute : Attribute
    {
        public string IdentityClassName { get; set; }
        public Type Identity { get; set; }
        public string IdentityField { get; set; }
        public string VersionField { get; set; }
    }

    /// <summary>The field is not stored.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TransientAttribute : Attribute
    {
    }

    /// <summary>The field's value is stored serialized in one column.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeToBlobAttribute : Attribute
    {
    }

    /// <summary>Puts the field into the default fetch group (true) or loads it on first read (false).</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class DefaultFetchGroupAttribute : Attribute
    {
        public DefaultFetchGroupAttribute() : this(true)
        {
        }

        public DefaultFetchGroupAttribute(bool isInDefaultFetchGroup)
        {
            IsInDefaultFetchGroup = isInDefaultFetchGroup;
        }

        public bool IsInDefaultFetchGroup { get; private set; }
    }

    /// <summary>Names the field that a property stands for.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class FieldAliasAttribute : Attribute
    {
        public FieldAliasAttribute(string fieldName)
        {
        }
    }

    /// <summary>Names the field in which a property's value is stored.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class StorageAttribute : Attribute
    {
        public StorageAttribute(string fieldName)
        {
        }
    }
}
