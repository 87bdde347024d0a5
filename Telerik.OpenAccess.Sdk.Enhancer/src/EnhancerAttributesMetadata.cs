/*
 * Answers the enhancer's persistence questions for a type or field by reading custom attributes
 * through Mono.Cecil, matching each attribute by the full name of its constructor's declaring
 * type. GetPCInfo turns the Persistent attribute's properties into a PCInfo naming the identity
 * kind, identity class, identity fields and version field, and throws EnhancerException when a
 * named class or field cannot be found. The field queries combine naming, attributes and field
 * type, and GetProperty maps a field to the property that names it through an alias or storage
 * attribute. Some paths read typeOfObjectId, moduleDefinition and the attribute type definitions
 * that the base Init sets, so Init must run before them.
 */
using System;
using Mono.Cecil;
using Telerik.OpenAccess.RT;
using Telerik.OpenAccess.RT.OID;

namespace Telerik.OpenAccess.Sdk.Enhancer
{
	internal class EnhancerAttributesMetadata : IEnhancerMetadata
	{
		#region Persistent methods
		
		/// <summary>
		/// With no Persistent attribute, the result is internal identity with no identity class, an
		/// empty field array and no version field.
		/// </summary>
		public override PCInfo GetPCInfo(TypeDefinition type, ModuleDefinition module)
		{
			PCInfo.IDType idType = PCInfo.IDType.OpenaccessInternal;
			TypeDefinition idClass = null;
			FieldDefinition[] idFields = new FieldDefinition[0];
			FieldDefinition versionField = null;

			CustomAttribute attribute = GetPersistentAttribute( type );

			if ( attribute != null )
			{
				String userDefinedIdName = attribute.GetPropertyValue<string>( "IdentityClassName" );
				// specific user defined class
				// declaring it directly?
				idClass = attribute.GetPropertyValue<TypeDefinition>( "Identity" );
                
				// declared by name?
				if ( idClass == null && !String.IsNullOrEmpty( userDefinedIdName ) )
				{
					userDefinedIdName = userDefinedIdName.Trim();
					TypeReference id;
					// is it in the same library?
					if ( (id = module.GetType(userDefinedIdName)) != null )
					{
						idClass = id.Resolve();
					}
					else if ( module.TryGetTypeReference( userDefinedIdName, out id ) )
					{
						idClass = id.Resolve();
					}
					// Just incase they used the 'famous' + and used .NET representation of it
					else if ( (idClass = module.GetType( userDefinedIdName.Replace( '+', '/' ) )) == null )
					{
						// It could be in another library, let's use the Type loader. This requires
						// a reference inclusion. 
						Type testType = TypeResolver.ResolveTypeName( userDefinedIdName, false );
						// A type found at runtime is imported into the module so its definition
						// can be referenced from there; if no lookup succeeds, enhancement stops
						// with an exception.
						if ( testType != null)
							idClass = module.Import( testType ).Resolve();
						else
							throw new EnhancerException( "Cannot find identity class with specified name: '" + userDefinedIdName + "' (name is specified in the Persistent attribute of type '" + type.FullName + "')." );
					}

				}
                
				// Any resolved identity class marks the identity as user defined; an IdentityField
				// below replaces both the kind and the class.
				if ( idClass != null)
				{
					idType = PCInfo.IDType.UserDefined;
				}

				String singleIdName = attribute.GetPropertyValue<string>( "IdentityField" );
				if ( !string.IsNullOrEmpty(singleIdName) )
				{
					// field name can be split by comma in case of composite IDs
					if ( singleIdName.Contains( "," ) )
					{
						// Each comma-separated name is trimmed and searched on the type, then on
						// its base types; e.g. "Id, Region" gives two fields and the generic
						// object-id class.
						String[] names = singleIdName.Split( new char[] { ',' } );
						idFields = new FieldDefinition[ names.Length ];
						for( int name = 0; name < names.Length; ++name )
						{
							FieldReference idField = GetPersistentFieldRecursive( type, names[ name ].Trim() );
							if ( idField != null )
							{
								idFields[ name ] = idField.Resolve();
							}
						}
						idType = PCInfo.IDType.MultipleField;
						idClass = typeOfObjectId;
					}
					else
					{
						FieldReference idField = GetPersistentFieldRecursive( type, singleIdName.Trim() );
						if ( idField == null )
						{
							throw new EnhancerException("Cannot find identity field with specified name: '" + singleIdName + "' on type '" + type.FullName + "' (name is specified in the Persistent attribute).");
						}
						idFields = new FieldDefinition[]{ idField.Resolve() };
						
						// Allow single field id replacement...
						if ( SingleFieldIdentity.IsSupportedType( idField.FieldType.FullName ) )
						{
							// A supported field type is mapped to a single-field identity class,
							// imported into the module given to Init rather than the module
							// argument.
							Type storageIdType = SingleFieldIdentity.MapFieldType( idField.FieldType.FullName, idField.FullName );
							idClass = moduleDefinition.Import( storageIdType ).Resolve();
							idType = PCInfo.IDType.SingleField;
						}
						else
						{
							// Any other single field type is treated like a composite key of one
							// field and uses the generic object-id class.
							idType = PCInfo.IDType.MultipleField;
							idClass = typeOfObjectId;
						}
					}
				}
                
				// A named version field must exist on the type or on a base type, or enhancement
				// stops with an exception.
				String versionFieldName = attribute.GetPropertyValue<string>( "VersionField" );
				if ( !string.IsNullOrEmpty(versionFieldName) )
				{
					FieldReference vField = GetPersistentFieldRecursive( type, versionFieldName.Trim() );
					if ( vField != null )
					{
						versionField = vField.Resolve();
					}
					else
					{
						throw new EnhancerException("Cannot find version field with specified name: '" + versionFieldName + "' on type '" + type.FullName + "' (name is specified in the Persistent attribute).");
					}
				}
			}
			return new PCInfo( idType, idClass, idFields, versionField );
		}
	
		/// <summary>
		/// A type counts as persistent exactly when its resolved definition carries the Persistent
		/// attribute.
		/// </summary>
		public override bool IsPersistent(TypeReference typeref)
		{
			return GetPersistentAttribute(typeref) != null;
		}
		#endregion

		#region Transient Methods

		/// <summary>
		/// Checks run in order: a name starting with '~', then a Transient attribute, then
		/// delegate-typed fields, which are transient unless their delegate type is itself
		/// persistent; any other field is not transient.
		/// </summary>
		public override bool IsTransient( FieldDefinition field )
		{
			if ( (field.Name[ 0 ]).Equals( '~' ) )
			{
				return true;
			}

			foreach ( CustomAttribute customAttribute in field.CustomAttributes )
			{
				String t = typeof(TransientAttribute).FullName;
				if ( customAttribute.Constructor.DeclaringType.FullName.Equals(t) )
				{
					return true;
				}
			}
			
			String d = typeof(Delegate).FullName;
			if (field.FieldType.FullName == d || field.FieldType.IsSubclassOf(d))
			{
				return !IsPersistent(field.FieldType);
			}
			return false;
		}

		#endregion

		/// <summary>
		/// Matches the attribute by name only; its arguments are ignored.
		/// </summary>
		public override bool IsSerializeToBlob( FieldDefinition field )
		{
			foreach ( CustomAttribute customAttribute in field.CustomAttributes )
			{
				String t = typeof(SerializeToBlobAttribute).FullName;
				if ( customAttribute.Constructor.DeclaringType.FullName.Equals(t) )
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Identity fields are never in the default fetch group, even when they carry the
		/// attribute. An explicit DefaultFetchGroup attribute decides next; without one, blob
		/// fields are excluded and value types and strings are included, so int Age and string Name
		/// are fetched by default but a reference-typed Address field is not.
		/// </summary>
		public override bool IsInDefaultFetchGroup( FieldDefinition field, ModuleDefinition module, PCInfo info )
		{
			if ( this.IsPrimaryKeyField( field, module, info ) )
			{
				return false;
			}
			foreach ( CustomAttribute customAttribute in field.CustomAttributes )
			{
				String t = typeof(DefaultFetchGroupAttribute).FullName;
				if ( customAttribute.Constructor.DeclaringType.FullName.Equals(t) )
				{
					// No arguments means included; a single bool argument gives its value; any
					// other argument list throws.
					if ( customAttribute.ConstructorArguments.Count == 0 )
					{
						return true;
					}
					if ( customAttribute.ConstructorArguments.Count == 1 )
					{
						CustomAttributeArgument argument = customAttribute.ConstructorArguments[ 0 ];
						if ( argument.Type.FullName.Equals( typeof(bool).FullName) )
						{
							return (bool) argument.Value;
						}
					}
					throw new Exception( "DefaultFetchGroupAttribute ctor with invalid arguments." );
				}
			}

			if ( this.IsSerializeToBlob( field ) )
			{
				return false;
			}

			if ( field.FieldType.IsValueType || field.FieldType.FullName.Equals("System.String") )
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Returns null for a null reference and, without resolving, for TypeBuilderInstantiation;
		/// otherwise it resolves the reference and returns the first Persistent attribute on the
		/// definition, or null if there is none.
		/// </summary>
		private CustomAttribute GetPersistentAttribute(TypeReference typedef)
		{
			if (typedef == null)
			{
				return null;
			}
			if (typedef.FullName.Equals("System.Reflection.Emit.TypeBuilderInstantiation"))
			{
				return null;
			}
			String persAttrName = typeof(PersistentAttribute).FullName;

			Mono.Collections.Generic.Collection<CustomAttribute> customAttributeCollection = typedef.Resolve().CustomAttributes;
			if (customAttributeCollection != null)
			{
				foreach ( CustomAttribute customAttribute in customAttributeCollection )
				{
					if ( customAttribute.Constructor.DeclaringType.FullName.Equals(persAttrName) ) 
					{
						return customAttribute;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Non-string values, including null, become an empty string, so the comparisons in
		/// GetProperty need no type check.
		/// </summary>
		private static string GetTrimmedString(object x)
		{
			string result = x as string;
			if (result != null)
			{
				return result.Trim();
			}
			else
			{
				return "";
			}
		}

		/// <summary>
		/// Scans the properties of the field's declaring type and returns the first one with a
		/// field-alias or storage attribute whose trimmed first constructor argument equals the
		/// field name, e.g. an alias of " name " matches field name; returns null when no property
		/// matches.
		/// </summary>
		public override PropertyDefinition GetProperty(FieldDefinition fieldDefinition )
		{
			foreach ( PropertyDefinition propertyDefinition in fieldDefinition.DeclaringType.Properties )
			{
				foreach ( CustomAttribute customAttribute in propertyDefinition.CustomAttributes )
				{
					if ( typeOfFieldAliasAttribute.IsOfType( customAttribute.AttributeType ) )
					{
						if ( !(fieldDefinition.Name).Equals( GetTrimmedString( customAttribute.ConstructorArguments[ 0 ].Value ) ) )
						{
							continue;
						}
						return propertyDefinition;
					}
					else if ( this.typeOfStorageAttribute.IsOfType( customAttribute.AttributeType ) )
					{
						if ( fieldDefinition.Name.Equals( GetTrimmedString( customAttribute.ConstructorArguments[ 0 ].Value ) ) )
						{
							return propertyDefinition;
						}
					}
				}
			}
			return null;
            
		}
	}
}
