/*
 * PCInfo describes how a persistent class is identified: its identity kind, identity class,
 * identity fields and optional version field. IEnhancerMetadata is the base for the sources that
 * answer persistence questions per type and per field. Init stores the module and helper type
 * definitions that subclasses read, and the shared helpers compare fields by name against a
 * PCInfo.
 */
using System;
using Mono.Cecil;

namespace Telerik.OpenAccess.Sdk.Enhancer
{
	[CLSCompliant( false )]
	public struct PCInfo
	{
		public enum IDType
		{
			OpenaccessInternal,
			UserDefined,
			SingleField,
			MultipleField
		}
		public PCInfo.IDType IdType;
		public TypeDefinition IdClass;
		public FieldDefinition[] IdFields;
		public FieldDefinition VersionField;

		public PCInfo(PCInfo.IDType idType, TypeDefinition idClass, FieldDefinition[] idFields, FieldDefinition versionField)
		{
			this.IdType = idType;
			this.IdClass = idClass;
			this.IdFields = idFields;
			this.VersionField = versionField;
		}

		/// <summary>
		/// Matching is by name only; a null or empty identity field list matches nothing.
		/// </summary>
		public bool IsPrimaryKeyField(FieldReference field)
		{
			if (IdFields == null || IdFields.Length == 0)
			{
				return false;
			}
			foreach (FieldDefinition idField in IdFields)
			{
				if (idField.Name == field.Name)
				{
					return true;
				}
			}
			return false;
		}

	}

	[CLSCompliant( false )]
	public abstract class IEnhancerMetadata
	{
		#region Initialization

		protected TypeDefinition typeOfPersistenceCapable;
		protected TypeDefinition typeOfObjectId;
		protected TypeDefinition typeOfSingleFieldIdentity;
		protected TypeDefinition typeOfFieldAliasAttribute;
		protected TypeDefinition typeOfStorageAttribute;
		protected ModuleDefinition moduleDefinition;

		public abstract bool IsPersistent( TypeReference typeref );

		public abstract bool IsTransient(FieldDefinition field);

		public abstract bool IsSerializeToBlob(FieldDefinition field);

		public abstract bool IsInDefaultFetchGroup( FieldDefinition field, ModuleDefinition module, PCInfo info );

		public void Init( ModuleDefinition moduleDefinition, TypeDefinition typeOfPersistenceCapable, TypeDefinition typeOfSingleFieldIdentity, TypeDefinition typeOfObjectId, TypeDefinition typeOfFieldAliasAttribute, TypeDefinition typeOfStorageAttribute )
		{
			this.typeOfPersistenceCapable = typeOfPersistenceCapable;
			this.typeOfObjectId = typeOfObjectId;
			this.moduleDefinition = moduleDefinition;
			this.typeOfSingleFieldIdentity = typeOfSingleFieldIdentity;
			this.typeOfFieldAliasAttribute = typeOfFieldAliasAttribute;
			this.typeOfStorageAttribute = typeOfStorageAttribute;
		}

		/// <summary>
		/// A field is a key field when it is one of the identity fields or, for a user-defined
		/// identity class, when that class has a field with the same name.
		/// </summary>
		public bool IsPrimaryKeyField( FieldDefinition field, ModuleDefinition module, PCInfo info )
		{
			if ( info.IsPrimaryKeyField( field ) )
			{
				return true;
			}
			if ( info.IdType == PCInfo.IDType.UserDefined )
			{
				foreach ( FieldDefinition idField in info.IdClass.Fields )
				{
					if ( field.Name == idField.Name )
					{
						return true;
					}
				}
			}
			return false;
		}

		public bool IsVersionField( FieldDefinition field, ModuleDefinition module, PCInfo info )
		{
			if ( info.VersionField != null )
			{
				if ( field.Name == info.VersionField.Name )
				{
					return true;
				}
			}
			return false;
		}


		/// <summary>
		/// Searches the type's own fields first, then each base type in turn, and returns the match
		/// nearest the type; e.g. Id declared on a base Entity is found from a derived Person.
		/// Returns null once the chain ends without a match.
		/// </summary>
		protected FieldReference GetPersistentFieldRecursive( TypeDefinition typedef, string fieldname )
		{
			foreach ( FieldDefinition fielddef in typedef.Fields )
			{
				if ( fielddef.Name == fieldname )
				{
					return fielddef;
				}
			}
			if ( typedef.BaseType != null )
			{
				return GetPersistentFieldRecursive( typedef.BaseType.Resolve(), fieldname );
			}
			return null;
		}


		#endregion

		#region Field related methods
		
		public abstract PropertyDefinition GetProperty(FieldDefinition fieldDefinition);

		#endregion

		#region Persistent methods

		public abstract PCInfo GetPCInfo( TypeDefinition typeref, ModuleDefinition module );

		#endregion
	}

}
