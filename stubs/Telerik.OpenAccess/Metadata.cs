// Stand-in for the ORM runtime's mapping metadata model and its attribute, XML and aggregate
// sources (outside code that cannot be had here). The XML form is this stand-in's own (README.md).
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml.Linq;

namespace Telerik.OpenAccess.Metadata
{
    public enum LoadBehavior
    {
        Default,
        Eager,
        Lazy
    }

    public class MetaMember
    {
        /// <summary>The field name, optionally prefixed ("Order.customer").</summary>
        public string Name { get; set; }
        public string PropertyName { get; set; }
        public LoadBehavior LoadingBehavior { get; set; }
    }

    public class MetaPrimitiveMember : MetaMember
    {
        public bool IsIdentity { get; set; }
        public bool IsVersion { get; set; }
        public bool IsSerializedToBlob { get; set; }
    }

    public class MetaType
    {
        /// <summary>The type's full name, nested types separated by '/'.</summary>
        public string FullName { get; set; }
        public IList<MetaMember> Members { get; } = new List<MetaMember>();
    }

    public class MetaPersistentType : MetaType
    {
        public string IdentityClassTypeName { get; set; }
    }

    public class MetadataContainer
    {
        public IList<MetaPersistentType> PersistentTypes { get; } = new List<MetaPersistentType>();
        public IList<MetaType> Structs { get; } = new List<MetaType>();
        public IList<MetaType> Interfaces { get; } = new List<MetaType>();
    }

    public interface IValidationDetail
    {
        string Message { get; }
    }

    public class ValidationDetail : IValidationDetail
    {
        public ValidationDetail(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }
    }

    public class ValidationResult
    {
        public IList<IValidationDetail> Details { get; } = new List<IValidationDetail>();
    }

    /// <summary>
    /// A source of mapping metadata; the model is built once, on the first GetModel.
    /// </summary>
    public abstract class MetadataSource
    {
        private MetadataContainer model;

        public MetadataContainer GetModel()
        {
            if (model == null)
            {
                model = CreateModel();
            }
            return model;
        }

        protected abstract MetadataContainer CreateModel();

        /// <summary>Null until Validate ran.</summary>
        public ValidationResult ValidationResult { get; protected set; }

        /// <summary>A source that has nothing to check gives a result with no details.</summary>
        public virtual void Validate()
        {
            ValidationResult = new ValidationResult();
        }

        protected static MetaPrimitiveMember CreateMember(string name, bool identity, bool version, bool blob, LoadBehavior loading)
        {
            return new MetaPrimitiveMember { Name = name, IsIdentity = identity, IsVersion = version, IsSerializedToBlob = blob, LoadingBehavior = loading };
        }
    }

    /// <summary>
    /// The model of two sources together.
    /// </summary>
    public class AggregateMetadataSource : MetadataSource
    {
        private readonly MetadataSource first;
        private readonly MetadataSource second;

        public AggregateMetadataSource(MetadataSource first, MetadataSource second)
        {
            this.first = first;
            this.second = second;
        }

        protected override MetadataContainer CreateModel()
        {
            MetadataContainer container = new MetadataContainer();
            foreach (MetadataSource source in new[] { first, second })
            {
                MetadataContainer part = source.GetModel();
                foreach (MetaPersistentType type in part.PersistentTypes)
                {
                    container.PersistentTypes.Add(type);
                }
                foreach (MetaType type in part.Structs)
                {
                    container.Structs.Add(type);
                }
                foreach (MetaType type in part.Interfaces)
                {
                    container.Interfaces.Add(type);
                }
            }
            return container;
        }
    }

    /// <summary>
    /// Reads the Persistent, Transient, SerializeToBlob and DefaultFetchGroup attributes of a loaded
    /// assembly's types.
    /// </summary>
    public class AttributesMetadataSource : MetadataSource
    {
        private readonly Assembly assembly;

        private AttributesMetadataSource(Assembly assembly)
        {
            this.assembly = assembly;
        }

        public static AttributesMetadataSource FromAssembly(Assembly assembly)
        {
            return new AttributesMetadataSource(assembly);
        }

        protected override MetadataContainer CreateModel()
        {
            MetadataContainer container = new MetadataContainer();
            foreach (Type type in assembly.GetTypes())
            {
                PersistentAttribute persistent = (PersistentAttribute)Attribute.GetCustomAttribute(type, typeof(PersistentAttribute));
                if (persistent == null)
                {
                    continue;
                }
                List<string> identity = new List<string>();
                foreach (string name in (persistent.IdentityField ?? "").Split(','))
                {
                    identity.Add(name.Trim());
                }
                MetaPersistentType persistentType = new MetaPersistentType();
                persistentType.IdentityClassTypeName = persistent.Identity != null ? persistent.Identity.FullName : persistent.IdentityClassName;
                MetaType metaType = type.IsValueType || type.IsInterface ? new MetaType() : persistentType;
                metaType.FullName = type.FullName.Replace('+', '/');
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsDefined(typeof(TransientAttribute), false))
                    {
                        continue;
                    }
                    DefaultFetchGroupAttribute fetch = (DefaultFetchGroupAttribute)Attribute.GetCustomAttribute(field, typeof(DefaultFetchGroupAttribute));
                    LoadBehavior loading = fetch == null ? LoadBehavior.Default : fetch.IsInDefaultFetchGroup ? LoadBehavior.Eager : LoadBehavior.Lazy;
                    metaType.Members.Add(CreateMember(field.Name, identity.Contains(field.Name), field.Name == (persistent.VersionField ?? "").Trim(),
                        field.IsDefined(typeof(SerializeToBlobAttribute), false), loading));
                }
                if (type.IsInterface)
                {
                    container.Interfaces.Add(metaType);
                }
                else if (type.IsValueType)
                {
                    container.Structs.Add(metaType);
                }
                else
                {
                    container.PersistentTypes.Add(persistentType);
                }
            }
            return container;
        }
    }

    /// <summary>
    /// Reads a mapping file of this form:
    /// &lt;mapping&gt;&lt;type name="Ns.Customer" identityClass="..."&gt;
    /// &lt;member name="id" identity="true" /&gt; &lt;member name="notes" loading="Lazy" property="Notes" /&gt;
    /// (also version="true", blob="true") &lt;/type&gt;&lt;/mapping&gt;
    /// </summary>
    public class XmlMetadataSource : MetadataSource
    {
        private readonly string url;

        private XmlMetadataSource(string url)
        {
            this.url = url;
        }

        public static XmlMetadataSource FromUrl(string url)
        {
            return new XmlMetadataSource(url);
        }

        protected override MetadataContainer CreateModel()
        {
            MetadataContainer container = new MetadataContainer();
            foreach (XElement typeElement in XDocument.Load(url).Root.Elements("type"))
            {
                MetaPersistentType type = new MetaPersistentType();
                type.FullName = (string)typeElement.Attribute("name");
                type.IdentityClassTypeName = (string)typeElement.Attribute("identityClass");
                foreach (XElement memberElement in typeElement.Elements("member"))
                {
                    string loading = (string)memberElement.Attribute("loading");
                    MetaMember member = CreateMember((string)memberElement.Attribute("name"),
                        (bool?)memberElement.Attribute("identity") ?? false, (bool?)memberElement.Attribute("version") ?? false,
                        (bool?)memberElement.Attribute("blob") ?? false,
                        loading == null ? LoadBehavior.Default : (LoadBehavior)Enum.Parse(typeof(LoadBehavior), loading));
                    member.PropertyName = (string)memberElement.Attribute("property");
                    type.Members.Add(member);
                }
                container.PersistentTypes.Add(type);
            }
            return container;
        }
    }
}
