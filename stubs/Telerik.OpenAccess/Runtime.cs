// Stand-in for the part of the ORM runtime that enhanced classes and the enhancer use (outside code
// that cannot be had here).
using System;
using System.Collections.Generic;

namespace Telerik.OpenAccess.RT
{
    /// <summary>
    /// Implemented by every enhanced persistent class.
    /// </summary>
    public interface PersistenceCapable
    {
        /// <summary>Attaches a state manager; null detaches it.</summary>
        void ReplaceStateManager(StateManager stateManager);
    }

    /// <summary>
    /// Receives the field reads and writes of an attached persistent object. The field number is
    /// the index into the field names that the class registered. A class registers the fields of its
    /// persistent base classes first, those of the topmost base first, and its own fields last.
    /// </summary>
    public interface StateManager
    {
        /// <summary>Called before a field outside the default fetch group is read.</summary>
        void LoadField(PersistenceCapable pc, int fieldNumber);

        /// <summary>Called after a persistent field was set.</summary>
        void MakeDirty(PersistenceCapable pc, int fieldNumber);
    }

    /// <summary>
    /// What an enhanced class registered about itself.
    /// </summary>
    public class PersistentClassInfo
    {
        public string[] FieldNames { get; internal set; }
        public string[] IdentityFieldNames { get; internal set; }
        public string VersionFieldName { get; internal set; }
    }

    /// <summary>
    /// Enhanced classes register themselves here from their type initializer.
    /// </summary>
    public static class PersistentClassesRegistry
    {
        /// <summary>The version of the contract between enhanced code and this runtime.</summary>
        public const short Version = 1;

        private static readonly Dictionary<Type, PersistentClassInfo> classes = new Dictionary<Type, PersistentClassInfo>();

        public static void Register(Type type, string[] fieldNames, string[] identityFieldNames, string versionFieldName)
        {
            lock (classes)
            {
                classes[type] = new PersistentClassInfo { FieldNames = fieldNames, IdentityFieldNames = identityFieldNames, VersionFieldName = versionFieldName };
            }
        }

        /// <summary>Returns null for a type that has not registered.</summary>
        public static PersistentClassInfo Lookup(Type type)
        {
            lock (classes)
            {
                PersistentClassInfo info;
                classes.TryGetValue(type, out info);
                return info;
            }
        }
    }

    /// <summary>
    /// Marks an assembly as enhanced; the fourth argument is the registry version it was enhanced for.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class EnhancedExAttribute : Attribute
    {
        public EnhancedExAttribute(string enhancerVersion, string runtimeVersion, string anchorType, short version)
        {
        }
    }

    /// <summary>
    /// The older enhancement mark, without a version.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class EnhancedAttribute : Attribute
    {
    }

    /// <summary>
    /// The identity of a class keyed by several fields.
    /// </summary>
    public class ObjectId
    {
    }

    public static class TypeResolver
    {
        /// <summary>
        /// Finds a type by its full (or assembly-qualified) name in the assemblies loaded in this
        /// domain; returns null or throws when there is none, as throwOnError says.
        /// </summary>
        public static Type ResolveTypeName(string typeName, bool throwOnError)
        {
            Type type = Type.GetType(typeName);
            foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (type != null)
                {
                    break;
                }
                type = assembly.GetType(typeName);
            }
            if (type == null && throwOnError)
            {
                throw new TypeLoadException("Cannot resolve type '" + typeName + "'.");
            }
            return type;
        }
    }
}

namespace Telerik.OpenAccess.RT.OID
{
    /// <summary>
    /// The identity of a class keyed by one field; one subclass for each supported key type.
    /// </summary>
    public abstract class SingleFieldIdentity
    {
        private static readonly Dictionary<string, Type> identityTypes = new Dictionary<string, Type>
        {
            { typeof(short).FullName, typeof(ShortIdentity) },
            { typeof(int).FullName, typeof(IntIdentity) },
            { typeof(long).FullName, typeof(LongIdentity) },
            { typeof(string).FullName, typeof(StringIdentity) },
            { typeof(Guid).FullName, typeof(GuidIdentity) },
        };

        public static bool IsSupportedType(string fieldTypeName)
        {
            return identityTypes.ContainsKey(fieldTypeName);
        }

        /// <summary>
        /// The identity class for a key field of the given type; throws for an unsupported type.
        /// </summary>
        public static Type MapFieldType(string fieldTypeName, string fieldName)
        {
            Type identityType;
            if (!identityTypes.TryGetValue(fieldTypeName, out identityType))
            {
                throw new ArgumentException("The type '" + fieldTypeName + "' of the identity field '" + fieldName + "' is not supported.");
            }
            return identityType;
        }
    }

    public sealed class ShortIdentity : SingleFieldIdentity
    {
    }

    public sealed class IntIdentity : SingleFieldIdentity
    {
    }

    public sealed class LongIdentity : SingleFieldIdentity
    {
    }

    public sealed class StringIdentity : SingleFieldIdentity
    {
    }

    public sealed class GuidIdentity : SingleFieldIdentity
    {
    }
}
