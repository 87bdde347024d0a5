/*
 * Answers the enhancer's questions about persistence from an array of metadata containers. On
 * first use it builds a single lookup from full type name to metadata, filling it from each
 * container's persistent types, its structs (deduplicated by name) and its interfaces, and a name
 * that appears twice anywhere throws. Field-level answers (transient, blob, fetch group, property)
 * find the field's metadata member by comparing the field name with the member name after its last
 * dot. GetPCInfo uses the same lookup to work out the identity kind, the identity class, the
 * identity fields and the version field of a persistent type.
 */
using System;
using System.Collections.Generic;
using Mono.Cecil.Cil;
using Mono.Cecil;

using Telerik.OpenAccess.RT;
using Telerik.OpenAccess;
using Telerik.OpenAccess.Sdk.Enhancer;
using Telerik.OpenAccess.Metadata;

namespace Telerik.OpenAccess.Sdk.Enhancer
{
    class EnhancerContainerMetadata : IEnhancerMetadata
    {
        /// <summary>
        /// Kept as passed in, not copied, and read only when the lookup is first built.
        /// </summary>
        readonly MetadataContainer[] metadataContainer;

        public EnhancerContainerMetadata(MetadataContainer[] container)
        {
            metadataContainer = container;
        }

        /// <summary>
        /// Null until the first GetMetaType call, which runs Init; after that it holds every type
        /// from every container, keyed by full name.
        /// </summary>
        Dictionary<string, MetaType> dict;

        /// <summary>
        /// Runs only once, because a non-null dictionary returns at once. Within each container it
        /// adds persistent types, then structs, then interfaces, so a type listed in more than one
        /// of these groups, or in two containers, throws from AddWithCheck.
        /// </summary>
        void Init()
        {
            if (dict != null)
            {
                return;
            }

            dict = new Dictionary<string, MetaType>();
            foreach (MetadataContainer metadataContainer in this.metadataContainer)
            {
                foreach (MetaType mt in metadataContainer.PersistentTypes)
                {
                    AddWithCheck(dict, mt);
                }
                // Only repeats within one container's struct list are collapsed here; the same
                // struct name in another group or another container still throws.
                foreach (MetaType mt in GetDistinctStructs(metadataContainer))
                {
                    AddWithCheck(dict, mt);
                }
                foreach (MetaType mt in metadataContainer.Interfaces)
                {
                    AddWithCheck(dict, mt);
                }
            }
        }

        /// <summary>
        /// Keeps the first struct of each full name in container order, using a linear scan per
        /// struct; for example structs A, B, A give A, B.
        /// </summary>
        IEnumerable<MetaType> GetDistinctStructs(MetadataContainer container)
        {
            List<MetaType> added = new List<MetaType>();
            foreach (MetaType type in container.Structs)
            {
                string structName = type.FullName;
                if (!EnumerableHelper.Any<MetaType>(added, new EnumerableHelper.Func<MetaType, bool>(delegate(MetaType x)
                {
                    return x.FullName == structName;
                })))
                {
                    added.Add(type);
                }
            }
            return added;
        }

        /// <summary>
        /// Throws instead of overwriting, so the first registration is never silently replaced.
        /// </summary>
        void AddWithCheck(Dictionary<string, MetaType> dict, MetaType mt)
        {
            MetaType dummy;
            if (dict.TryGetValue(mt.FullName, out dummy))
            {
                throw new EnhancerException("Duplicated Metadata entries found for type " + mt.FullName + ". Please use only one way of mapping.");
            }

            dict.Add(mt.FullName, mt);
        }

        /// <summary>
        /// Metadata for the type's full name makes it persistent; otherwise it falls back to
        /// whether the resolved type implements typeOfPersistenceCapable, and only when that is
        /// set.
        /// </summary>
        public override bool IsPersistent(TypeReference typeref)
        {
            MetaType type = GetMetaType(typeref);
            if (type != null)
            {
                return true;
            }

            if (typeOfPersistenceCapable != null)
            {
                if (typeref.Resolve().ImplementsInterface(typeOfPersistenceCapable))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns null for a null reference or an unknown name, and triggers the lazy build of the
        /// lookup.
        /// </summary>
        MetaType GetMetaType(TypeReference type)
        {
            if (type == null)
            {
                return null;
            }

            Init();

            MetaType metaType;
            if (dict.TryGetValue(type.FullName, out metaType))
            {
                return metaType;
            }
            return null;
        }

        /// <summary>
        /// A field counts as transient when its declaring type has no metadata or when no member of
        /// that type matches its name.
        /// </summary>
        public override bool IsTransient(FieldDefinition field)
        {
            return GetMember(field) == null;
        }

        /// <summary>
        /// Member names may be qualified, so only the part after the last dot is compared,
        /// case-sensitively, with the field name, and the first match wins; for example member
        /// "Ns.Person.name" matches field "name".
        /// </summary>
        MetaMember GetMember(FieldDefinition fieldInfo)
        {
            MetaType metaType = GetMetaType(fieldInfo.DeclaringType);
            if (metaType == null)
            {
                return null;
            }

            String defname;
            foreach (MetaMember member in metaType.Members)
            {
                defname = GetFieldNameWithoutPrefix(member.Name);
                if (defname != null && defname.Equals(fieldInfo.Name))
                {
                    return member;
                }
            }
            return null;
        }

        /// <summary>
        /// Gives false when no member matches or when the member is not a primitive member.
        /// </summary>
        public override bool IsSerializeToBlob(FieldDefinition field)
        {
            MetaMember member = GetMember(field);
            MetaPrimitiveMember mpm = member as MetaPrimitiveMember;

            if (mpm != null)
            {
                if (mpm.IsSerializedToBlob)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// An explicit LoadingBehavior decides on its own: Eager gives true and any other
        /// non-default value gives false. Under Default, primary key fields and blob fields are
        /// left out, and what remains is in only for value types and strings; for example a non-key
        /// int field gives true and a List field gives false.
        /// </summary>
        public override bool IsInDefaultFetchGroup(FieldDefinition field, ModuleDefinition module, PCInfo info)
        {
            MetaMember member = GetMember(field);

            LoadBehavior behav = member.LoadingBehavior;
            if (behav != LoadBehavior.Default)
            {
                return behav == LoadBehavior.Eager;
            }

            if (IsPrimaryKeyField(field, module, info))
            {
                return false;
            }

            if (IsSerializeToBlob(field))
            {
                return false;
            }

            if (field.FieldType.IsValueType || field.FieldType.FullName.Equals("System.String"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Without persistent-type metadata it returns OpenaccessInternal with no identity class,
        /// an empty identity field array and no version field.
        /// </summary>
        public override PCInfo GetPCInfo(TypeDefinition typeref, ModuleDefinition module)
        {
            PCInfo.IDType idType = PCInfo.IDType.OpenaccessInternal;
            //defaults:
            TypeDefinition idclasstd = null;
            FieldDefinition[] idfields = new FieldDefinition[0];
            FieldDefinition versionfield = null;

            MetaPersistentType meta = GetMetaType(typeref) as MetaPersistentType;

            if (meta != null)
            {
                //Get idclass if there is any
                if (!string.IsNullOrEmpty(meta.IdentityClassTypeName))
                {
                    // The ObjectId name maps straight to typeOfObjectId without a module lookup.
                    if (string.Equals(typeof(ObjectId).FullName, meta.IdentityClassTypeName))
                    {
                        idclasstd = typeOfObjectId;
                    }
                    else
                    {
                        //Resolve the idclasstype as name translation is handled in the visitor.
                        String resolvedType = meta.IdentityClassTypeName.Replace('+', '/');
                        // Metadata writes nested types with '+', while Cecil module lookup expects
                        // '/', so "Ns.Outer+Key" is looked up as "Ns.Outer/Key".
                        idclasstd = module.GetType(resolvedType);
                        if (idclasstd == null)
                        {
                            throw new EnhancerException("Cannot find identity class with specified name: '" + resolvedType + "'.");
                        }
                    }
                }

                //Get all identities:
                List<FieldDefinition> identities = new List<FieldDefinition>();
                // Identity fields are collected in member order and found through the type
                // hierarchy; a member whose field cannot be found is skipped.
                foreach (MetaMember member in meta.Members)
                {
                    MetaPrimitiveMember pm = member as MetaPrimitiveMember;

                    if (pm != null)
                    {
                        if (pm.IsIdentity)
                        {
                            FieldReference fInfo = GetPersistentFieldRecursive(typeref, GetFieldNameWithoutPrefix(pm.Name));
                            if (fInfo != null)
                            {
                                identities.Add(fInfo.Resolve());
                            }
                        }
                    }
                }
                idfields = identities.ToArray();
                //Deduce if user type or openacess internal keytype:

                if (idclasstd == null)
                {
                    //No defined IdClass
                    if (idfields.Length > 1)
                    {
                        // With no declared identity class, two or more identity fields use the
                        // multiple-field ObjectId. With zero fields the class stays null, so the
                        // kind stays OpenaccessInternal.
                        idclasstd = typeOfObjectId;
                    }
                    else if (idfields.Length == 1)
                    {
                        // A single identity field of a supported type gets the matching
                        // single-field identity type imported into the module; any other field
                        // type falls back to ObjectId.
                        FieldDefinition idfield = idfields[0];
                        if (RT.OID.SingleFieldIdentity.IsSupportedType(idfield.FieldType.FullName))
                        {
                            Type type = RT.OID.SingleFieldIdentity.MapFieldType(idfield.FieldType.FullName, idfield.FullName);
                            idclasstd = moduleDefinition.Import(type).Resolve();
                        }
                        else
                        {
                            idclasstd = typeOfObjectId;
                        }
                    }
                }

                //define idType
                if (idclasstd != null)
                {
                    // UserDefined is the starting value for any resolved class; the later checks
                    // override it, and the SingleField check runs last, so it wins if both checks
                    // match.
                    idType = PCInfo.IDType.UserDefined;
                    if (idclasstd.IsOfType(typeOfObjectId))
                        idType = PCInfo.IDType.MultipleField;
                    if (idclasstd.IsSubclassOf(typeof(RT.OID.SingleFieldIdentity).FullName))
                        idType = PCInfo.IDType.SingleField;
                }

                //Get Version field
                foreach (MetaMember member in meta.Members)
                {
                    // If several members are marked as version, the last one whose field is found
                    // wins.
                    if (member is MetaPrimitiveMember && ((MetaPrimitiveMember)member).IsVersion)
                    {
                        FieldReference fInfo = GetPersistentFieldRecursive(typeref, GetFieldNameWithoutPrefix(member.Name));
                        if (fInfo != null)
                        {
                            versionfield = fInfo.Resolve();
                        }
                    }
                }
            }

            return new PCInfo(idType, idclasstd, idfields, versionfield);
        }

        /// <summary>
        /// Returns the text after the last dot: "A.B.c" gives "c", "c" stays "c", null stays null
        /// and "A." gives an empty string.
        /// </summary>
        private String GetFieldNameWithoutPrefix(String name)
        {
            if (name == null)
                return name;

            int pos = name.LastIndexOf('.');
            if (pos < 0)
                return name;

            return name.Substring(pos + 1);
        }
        /// <summary>
        /// Looks only at the declaring type's own properties, by exact name, and returns null when
        /// the member has no property name or when no property matches.
        /// </summary>
        public override PropertyDefinition GetProperty(FieldDefinition fieldDefinition)
        {
            MetaMember member = GetMember(fieldDefinition);
            if (member.PropertyName != null)
            {
                foreach (PropertyDefinition definition in fieldDefinition.DeclaringType.Properties)
                {
                    if (definition.Name == member.PropertyName)
                    {
                        return definition;
                    }
                }
            }
            return null;
        }
    }
}
