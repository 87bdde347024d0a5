/*
 * Extension methods over Mono.Cecil types used by the enhancer: hierarchy and interface checks,
 * attribute and member lookups, appending IL instructions to the end of a method body, and
 * building by-reference, array and generic instance types. Types and methods are compared by their
 * FullName or Name strings, not by resolved identity, so two references match whenever their
 * printed names match. Lookups return null when nothing matches, and the method lookups can throw
 * when a name is ambiguous in the ways described at each one.
 */
namespace Telerik.OpenAccess.Sdk.Enhancer {
    using System;
    using Mono.Cecil;
    using System.Reflection;

    internal static class CecilExtensions {

        /// <summary>
        /// Compares full names up the base chain, resolving each base. Reaching System.Object or a
        /// type with no base returns false, and the type itself never counts. For example, with C :
        /// B : A, C.IsSubclassOf("A") checks B, then recurses on B, whose base is A, and returns
        /// true.
        /// </summary>
        public static bool IsSubclassOf(this TypeReference typeref, string type) {
            TypeDefinition typedef = typeref.Resolve();

            if (typedef.BaseType == null || typedef.BaseType.FullName.Equals("System.Object")) {
                return false;
            }
            if (typedef.BaseType.FullName.Equals(type)) {
                return true;
            }
            return typedef.BaseType.IsSubclassOf(type);
        }

        /// <summary>
        /// Returns the first attribute whose constructor's declaring type has the same full name,
        /// or null if there is none.
        /// </summary>
        public static CustomAttribute GetCustomAttribute(this FieldDefinition fielddef, TypeReference type) {
            foreach (CustomAttribute ca in fielddef.CustomAttributes) {
                if (ca.Constructor.DeclaringType.FullName == type.FullName) {
                    return ca;
                }
            }
            return null;
        }

        /// <summary>
        /// Same full-name match as the field overload, applied to assembly-level attributes.
        /// </summary>
        public static CustomAttribute GetCustomAttribute(this AssemblyDefinition self, TypeReference type) {
            foreach (CustomAttribute ca in self.CustomAttributes)
            {
                if (ca.Constructor.DeclaringType.FullName == type.FullName)
                {
                    return ca;
                }
            }
            return null;
        }



        /// <summary>
        /// Equality of full names, so generic instances match only when their type arguments print
        /// the same way.
        /// </summary>
        public static bool IsOfType(this TypeReference typeref, TypeReference otherref) {
            return typeref.FullName.Equals(otherref.FullName);
        }

        public static TypeReference GetReturnType(this MethodReference methodref) {
            return methodref.ReturnType;
        }

        /// <summary>
        /// Returns equality of full signatures, not an ordering.
        /// </summary>
        public static bool CompareTo(this MethodReference methodref, MethodReference otherref) {
            return methodref.FullName.Equals(otherref.FullName);
        }

        /// <summary>
        /// Looks only at named property arguments, not fields or constructor arguments, and returns
        /// default(T) when the name is absent. The unboxing cast throws if the stored type differs,
        /// for example an int read as long.
        /// </summary>
        public static T GetPropertyValue<T>(this CustomAttribute ca, string propertyName) {
            foreach (Mono.Cecil.CustomAttributeNamedArgument property in ca.Properties) {
                if (property.Name == propertyName) {
                    return (T)property.Argument.Value;
                }
            }
            return default(T);
        }

        /// <summary>
        /// True both for a closed instance such as List&lt;int&gt; and for an open definition that
        /// declares parameters.
        /// </summary>
        public static bool IsGenericType(this TypeReference typeref) {
            return typeref.IsGenericInstance || typeref.HasGenericParameters;
        }

        /// <summary>
        /// Any other type gets a new empty collection, so adding to the result does not change
        /// typeref.
        /// </summary>
        public static Mono.Collections.Generic.Collection<TypeReference> GenericArguments(this TypeReference typeref) {
            if (typeref is GenericInstanceType) {
                return ((GenericInstanceType)typeref).GenericArguments;
            }
            return new Mono.Collections.Generic.Collection<TypeReference>();
        }

        /// <summary>
        /// Shallow copy: the elements are shared and only the collection is new.
        /// </summary>
        public static Mono.Collections.Generic.Collection<T> MakeCopy<T>(this Mono.Collections.Generic.Collection<T> self) {
            Mono.Collections.Generic.Collection<T> copy =
                new Mono.Collections.Generic.Collection<T>(self.Count);
            foreach (T t in self) {
                copy.Add(t);
            }
            return copy;
        }

        /// <summary>
        /// Every Emit overload appends at the end of the body, so instructions appear in the same
        /// order as the calls.
        /// </summary>
        public static void Emit(this MethodDefinition md, Mono.Cecil.Cil.OpCode opCode) {
            Mono.Cecil.Cil.ILProcessor processor = GetProcessor(md);
            processor.Append(processor.Create(opCode));
        }

        public static void Emit(this MethodDefinition md, Mono.Cecil.Cil.OpCode opCode, FieldReference value) {
            Mono.Cecil.Cil.ILProcessor processor = GetProcessor(md);
            processor.Append(processor.Create(opCode, value));
        }

        /// <summary>
        /// The sequence point is attached to a nop because it has to sit on an instruction; this
        /// debug location then precedes the instructions emitted next.
        /// </summary>
        public static void AddSequencePoint(this MethodDefinition md, Mono.Cecil.Cil.SequencePoint sequencePoint) {
            Mono.Cecil.Cil.ILProcessor processor = GetProcessor(md);
            Mono.Cecil.Cil.Instruction noop = processor.Create(Mono.Cecil.Cil.OpCodes.Nop);
            noop.SequencePoint = sequencePoint;
            processor.Append(noop);
        }

        public static void Emit(this MethodDefinition md, Mono.Cecil.Cil.OpCode opCode, byte value) {
            Mono.Cecil.Cil.ILProcessor processor = GetProcessor(md);
            processor.Append(processor.Create(opCode, value));
        }

        public static void Emit(this MethodDefinition md, Mono.Cecil.Cil.OpCode opCode, string value) {
            Mono.Cecil.Cil.ILProcessor processor = GetProcessor(md);
            processor.Append(processor.Create(opCode, value));
        }

        public static void Emit(this MethodDefinition md, Mono.Cecil.Cil.OpCode opCode, int value) {
            Mono.Cecil.Cil.ILProcessor processor = GetProcessor(md);
            processor.Append(processor.Create(opCode, value));
        }

        public static void Emit(this MethodDefinition md, Mono.Cecil.Cil.OpCode opCode, uint value) {
            Mono.Cecil.Cil.ILProcessor processor = GetProcessor(md);
            // The 32-bit constant opcodes take an int operand: the uint keeps its bits, so 4000000000
            // loads as the same 32-bit value.
            processor.Append(processor.Create(opCode, unchecked((int)value)));
        }

        public static void Emit(this MethodDefinition md, Mono.Cecil.Cil.OpCode opCode, MethodReference value) {
            Mono.Cecil.Cil.ILProcessor processor = GetProcessor(md);
            processor.Append(processor.Create(opCode, value));
        }

        public static void Emit(this MethodDefinition md, Mono.Cecil.Cil.OpCode opCode, TypeReference value) {
            Mono.Cecil.Cil.ILProcessor processor = GetProcessor(md);
            processor.Append(processor.Create(opCode, value));
        }

        /// <summary>
        /// The operand is a branch target, which may be an instruction appended later.
        /// </summary>
        public static void Emit(this MethodDefinition md, Mono.Cecil.Cil.OpCode opCode, Mono.Cecil.Cil.Instruction value) {
            Mono.Cecil.Cil.ILProcessor processor = GetProcessor(md);
            processor.Append(processor.Create(opCode, value));
        }

        /// <summary>
        /// The array is the jump table of a switch instruction.
        /// </summary>
        public static void Emit(this MethodDefinition md, Mono.Cecil.Cil.OpCode opCode, Mono.Cecil.Cil.Instruction[] value) {
            Mono.Cecil.Cil.ILProcessor processor = GetProcessor(md);
            processor.Append(processor.Create(opCode, value));
        }

        public static void Emit(this MethodDefinition md, Mono.Cecil.Cil.OpCode opCode, Mono.Cecil.Cil.VariableDefinition value) {
            Mono.Cecil.Cil.ILProcessor processor = GetProcessor(md);
            processor.Append(processor.Create(opCode, value));
        }

        /// <summary>
        /// A new processor is taken for each call; every one appends to the same body.
        /// </summary>
        private static Mono.Cecil.Cil.ILProcessor GetProcessor(MethodDefinition md) {
            return md.Body.GetILProcessor();
        }

        /// <summary>
        /// Exact name match, returning the first field found or null.
        /// </summary>
        public static FieldReference GetField(this TypeDefinition typedef, string fieldName) {
            foreach (FieldDefinition fielddef in typedef.Fields) {
                if (fielddef.Name == fieldName)
                    return fielddef;
            }
            return null;
        }

        /// <summary>
        /// Only an instance constructor with no parameters qualifies; null if the type has none.
        /// </summary>
        public static MethodDefinition GetDefaultCtor(this TypeDefinition typedef) {
            foreach (MethodDefinition methoddef in typedef.Methods) {
                if (methoddef.IsConstructor && methoddef.Parameters.Count == 0 && !methoddef.IsStatic) {
                    return methoddef;
                }
            }
            return null;
        }

        public static MethodDefinition GetStaticCtor(this TypeDefinition typedef) {
            foreach (MethodDefinition methoddef in typedef.Methods) {
                if (methoddef.IsConstructor && methoddef.IsStatic) {
                    return methoddef;
                }
            }
            return null;
        }

        /// <summary>
        /// Without a parameter filter, a second method with the same name makes the lookup throw.
        /// </summary>
        public static MethodReference GetMethod(this TypeDefinition typedef, string name) {
            return GetMethod(typedef, name, null);
        }

        /// <summary>
        /// With param null, the only match is returned, or an exception is thrown when the name
        /// appears twice. With param given, metdef stays null, so the first method whose parameter
        /// types match by simple Name is returned and the duplicate check never fires; for example,
        /// param [Int32] picks Foo(Int32) over Foo(String). No match returns null.
        /// </summary>
        public static MethodReference GetMethod(this TypeDefinition typedef, string name, TypeReference[] param) {
            MethodReference metdef = null;
            foreach (MethodDefinition methoddef in typedef.Methods) {
                if (methoddef.Name == name) {
                    if (metdef != null) {
                        throw new Exception("duplicate method found: TypeName: '" + typedef.FullName +
                            "' Methodname: '" + name + "'.");
                    }
                    if (param != null) {
                        if (param.Length != methoddef.Parameters.Count)
                            continue;
                        bool same = true;
                        for (int i = 0; i < param.Length; i++) {
                            if (param[i].Name != methoddef.Parameters[i].ParameterType.Name) {
                                same = false;
                            }
                        }
                        if (!same) {
                            continue;
                        }
                        return methoddef;
                    }
                    metdef = methoddef;
                }
            }
            return metdef;
        }

        /// <summary>
        /// True for structs and primitive value types, false for enums and reference types.
        /// </summary>
        public static bool IsEmbedded(this TypeDefinition typedef) {
          return typedef.IsValueType && !typedef.IsEnum;
        }

        /// <summary>
        /// Builds a new wrapper around self; nothing is imported into a module here.
        /// </summary>
        public static ByReferenceType MakeByReferenceType(this TypeReference self) {
          return new ByReferenceType(self);
        }

        public static ArrayType MakeArrayType(this TypeReference self) {
          return new ArrayType(self);
        }

        /// <summary>
        /// A compiled enum's only instance field holds its value, so that field's type is the
        /// underlying type; static fields are the named constants. A type with no instance field
        /// throws ArgumentException.
        /// </summary>
        public static TypeReference GetEnumUnderlyingType(this TypeDefinition self) {
          var fields = self.Fields;
          for (int i = 0; i < fields.Count; ++i) {
            var field = fields[i];
            if (field.IsStatic)
              continue;
            return field.FieldType;
          }
          throw new ArgumentException();
        }

        /// <summary>
        /// Follows the same matching rules as GetMethod, but on the resolved definition of typeref,
        /// and imports the match into moduleDefinition so that module's IL can reference it. It
        /// returns null when nothing matches.
        /// </summary>
        public static MethodReference ResolveMethod(this ModuleDefinition moduleDefinition, TypeReference typeref, string name, TypeReference[] param) {
            MethodDefinition metdef = null;
            foreach (MethodDefinition methoddef in typeref.Resolve().Methods) {
                if (methoddef.Name == name) {
                    if (metdef != null) {
                        throw new Exception("duplicate method found: TypeName: '" + typeref.FullName +
                            "' Methodname: '" + name + "'.");
                    }
                    if (param != null) {
                        if (param.Length != methoddef.Parameters.Count)
                            continue;
                        bool same = true;
                        for (int i = 0; i < param.Length; i++) {
                            if (param[i].Name != methoddef.Parameters[i].ParameterType.Name) {
                                same = false;
                            }
                        }
                        if (!same) {
                            continue;
                        }
                        return moduleDefinition.Import(methoddef);
                    }
                    metdef = methoddef;
                }
            }
            if (metdef == null)
                return null;
            return moduleDefinition.Import(metdef);
        }

        /// <summary>
        /// Checks the interfaces listed on each class up the base chain by full name; interfaces
        /// inherited only through other interfaces are not followed.
        /// </summary>
        public static bool ImplementsInterface(this TypeDefinition self, TypeReference ifc) {
            if (self.Interfaces != null) {
                foreach (TypeReference ti in self.Interfaces) {
                    if (ti.IsOfType(ifc))
                        return true;
                }
            }
            if (self.BaseType == null)
                return false;
            return self.BaseType.Resolve().ImplementsInterface(ifc);
        }

        /// <summary>
        /// The number of arguments must equal the number of generic parameters; for example, List`1
        /// takes exactly one argument, and passing two throws ArgumentException.
        /// </summary>
        public static TypeReference MakeGeneric(this TypeReference self, params TypeReference[] arguments) {
          if (self.GenericParameters.Count != arguments.Length)
            throw new ArgumentException();

          var instance = new GenericInstanceType(self);
          foreach (var argument in arguments)
            instance.GenericArguments.Add(argument);

          return instance;
        }
    }
}
