// Stand-in for the ORM's fluent mapping source (outside code that cannot be had here). A model
// describes its mapping in a subclass that overrides PrepareMapping.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Telerik.OpenAccess.Metadata.Fluent
{
    public abstract class FluentMetadataSource : MetadataSource
    {
        /// <summary>
        /// One instance of each concrete subclass that the assembly declares.
        /// </summary>
        public static IList<FluentMetadataSource> FromAssembly(Assembly assembly)
        {
            List<FluentMetadataSource> sources = new List<FluentMetadataSource>();
            foreach (Type type in assembly.GetTypes())
            {
                if (!type.IsAbstract && typeof(FluentMetadataSource).IsAssignableFrom(type))
                {
                    sources.Add((FluentMetadataSource)Activator.CreateInstance(type));
                }
            }
            return sources;
        }

        /// <summary>
        /// The mapped types with their members.
        /// </summary>
        protected abstract IList<MetaPersistentType> PrepareMapping();

        protected override MetadataContainer CreateModel()
        {
            MetadataContainer container = new MetadataContainer();
            foreach (MetaPersistentType type in PrepareMapping())
            {
                container.PersistentTypes.Add(type);
            }
            return container;
        }

        /// <summary>
        /// Reports each mapped type that the subclass's assembly does not declare and each mapped
        /// member that is no field of its type.
        /// </summary>
        public override void Validate()
        {
            ValidationResult = new ValidationResult();
            Assembly assembly = GetType().Assembly;
            foreach (MetaPersistentType metaType in GetModel().PersistentTypes)
            {
                Type type = assembly.GetType(metaType.FullName.Replace('/', '+'));
                if (type == null)
                {
                    ValidationResult.Details.Add(new ValidationDetail("The type '" + metaType.FullName + "' is not declared in '" + assembly.GetName().Name + "'."));
                    continue;
                }
                foreach (MetaMember member in metaType.Members)
                {
                    string fieldName = member.Name.Substring(member.Name.LastIndexOf('.') + 1);
                    if (type.GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) == null)
                    {
                        ValidationResult.Details.Add(new ValidationDetail("The member '" + member.Name + "' is no field of type '" + metaType.FullName + "'."));
                    }
                }
            }
        }
    }
}
