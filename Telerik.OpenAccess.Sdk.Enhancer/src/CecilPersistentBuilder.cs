namespace Telerik.OpenAccess.Sdk.Enhancer {
    using System;
    using System.Collections.Generic;
    using Mono.Cecil;
    using Mono.Cecil.Cil;
    using Mono.Cecil.Rocks;
    using Telerik.OpenAccess.RT;
    using Telerik.OpenAccess.RT.OID;

    /// <summary>
    /// Makes the persistent types of one module persistence capable: every persistent field gets a
    /// getter and a setter that talk to an attached state manager, and every access to such a field
    /// is routed through them.
    /// </summary>
    internal class CecilPersistentBuilder {

        /// <summary>
        /// The field that holds the attached state manager. The leading '~' keeps it transient for
        /// the attribute metadata and out of reach of source code.
        /// </summary>
        private const string StateManagerFieldName = "~stateManager";

        public IEnhancerMetadata Metadata { get; set; }
        public EnhancerErrorList Errors { get; set; }
        public ModuleDefinition ModuleDefinition { get; set; }
        public bool HasDebugInfo { get; set; }
        public string LicenseKey { get; set; }
        public string LicenseString { get; set; }
        public int VerboseMode { get; set; }
        public AssemblyDefinition MscorlibDll { get; set; }
        public AssemblyDefinition SystemDll { get; set; }
        public AssemblyDefinition OpenAccessDll { get; set; }

        /// <summary>
        /// System.Void of the module's own core library.
        /// </summary>
        public TypeReference TypeOfVoid { get; private set; }

        private TypeReference typeOfPersistenceCapable;
        private TypeReference typeOfStateManager;
        private MethodReference replaceStateManager;
        private MethodReference loadField;
        private MethodReference makeDirty;
        private MethodReference register;
        private MethodReference getTypeFromHandle;

        /// <summary>
        /// Accessors by the full name of their field, the persistent fields of each type in field
        /// number order, and every generated accessor.
        /// </summary>
        private readonly Dictionary<string, MethodDefinition> getters = new Dictionary<string, MethodDefinition>();
        private readonly Dictionary<string, MethodDefinition> setters = new Dictionary<string, MethodDefinition>();
        private readonly Dictionary<TypeDefinition, List<FieldDefinition>> persistentFields = new Dictionary<TypeDefinition, List<FieldDefinition>>();
        private readonly HashSet<MethodDefinition> accessors = new HashSet<MethodDefinition>();

        /// <summary>
        /// Imports the runtime types and members that the generated code uses, and initializes the
        /// metadata with the runtime's types.
        /// </summary>
        public void Init() {
            TypeOfVoid = ModuleDefinition.TypeSystem.Void;
            TypeDefinition persistenceCapable = RuntimeType(typeof(PersistenceCapable));
            typeOfPersistenceCapable = ModuleDefinition.Import(persistenceCapable);
            typeOfStateManager = ModuleDefinition.Import(RuntimeType(typeof(StateManager)));
            replaceStateManager = ModuleDefinition.ResolveMethod(typeOfPersistenceCapable, "ReplaceStateManager", null);
            loadField = ModuleDefinition.ResolveMethod(typeOfStateManager, "LoadField", null);
            makeDirty = ModuleDefinition.ResolveMethod(typeOfStateManager, "MakeDirty", null);
            register = ModuleDefinition.ResolveMethod(RuntimeType(typeof(PersistentClassesRegistry)), "Register", null);
            getTypeFromHandle = ModuleDefinition.ResolveMethod(MscorlibDll.MainModule.GetType("System.Type"), "GetTypeFromHandle", null);

            Metadata.Init(ModuleDefinition, persistenceCapable, RuntimeType(typeof(SingleFieldIdentity)), RuntimeType(typeof(ObjectId)),
                RuntimeType(typeof(FieldAliasAttribute)), RuntimeType(typeof(StorageAttribute)));
        }

        private TypeDefinition RuntimeType(Type type) {
            return OpenAccessDll.MainModule.GetType(type.FullName);
        }

        /// <summary>
        /// Declares an empty getter and setter for each persistent field of the type: instance
        /// methods with the field's access, the getter returning the value, the setter taking it.
        /// </summary>
        public void AddFunctionsDefinitions(TypeDefinition typedef) {
            List<FieldDefinition> fields = GetPersistentFields(typedef);
            foreach (FieldDefinition field in fields) {
                getters[field.FullName] = AddAccessor(typedef, field, "OpenAccessGet_", field.FieldType);
                MethodDefinition setter = AddAccessor(typedef, field, "OpenAccessSet_", TypeOfVoid);
                setter.Parameters.Add(new ParameterDefinition("value", ParameterAttributes.None, field.FieldType));
                setters[field.FullName] = setter;
            }
            persistentFields[typedef] = fields;
        }

        private List<FieldDefinition> GetPersistentFields(TypeDefinition typedef) {
            List<FieldDefinition> fields = new List<FieldDefinition>();
            foreach (FieldDefinition field in typedef.Fields) {
                if (!field.IsStatic && !field.IsLiteral && !Metadata.IsTransient(field)) {
                    fields.Add(field);
                }
            }
            return fields;
        }

        /// <summary>
        /// The persistent fields of the type's persistent base classes, those of the topmost first.
        /// </summary>
        private List<FieldDefinition> GetInheritedFields(TypeDefinition typedef) {
            List<FieldDefinition> fields = new List<FieldDefinition>();
            for (TypeDefinition type = typedef.BaseType == null ? null : typedef.BaseType.Resolve(); type != null; type = type.BaseType == null ? null : type.BaseType.Resolve()) {
                if (Metadata.IsPersistent(type)) {
                    fields.InsertRange(0, GetPersistentFields(type));
                }
            }
            return fields;
        }

        private MethodDefinition AddAccessor(TypeDefinition typedef, FieldDefinition field, string prefix, TypeReference returnType) {
            MethodAttributes access = (MethodAttributes)(field.Attributes & FieldAttributes.FieldAccessMask);
            MethodDefinition accessor = new MethodDefinition(prefix + field.Name, access | MethodAttributes.HideBySig, returnType);
            typedef.Methods.Add(accessor);
            accessors.Add(accessor);
            return accessor;
        }

        public MethodReference GetGetterForField(FieldReference fieldref) {
            MethodDefinition getter;
            getters.TryGetValue(fieldref.FullName, out getter);
            return getter;
        }

        public MethodReference GetSetterForField(FieldReference fieldref) {
            MethodDefinition setter;
            setters.TryGetValue(fieldref.FullName, out setter);
            return setter;
        }

        /// <summary>
        /// Fills the type's accessors and registers the type with the runtime. The call that
        /// receives the list of all persistent types first makes each of them that has no
        /// persistent base class implement the persistence-capable interface, so that the state
        /// manager field exists before any accessor needs it. Value types get plain accessors. The
        /// type's own fields are numbered after the inherited ones, and it registers them all.
        /// </summary>
        public void Enhance(TypeDefinition typedef, List<TypeDefinition> persistentTypes) {
            if (persistentTypes != null) {
                foreach (TypeDefinition type in persistentTypes) {
                    if (type.IsClass && !type.IsValueType && !Metadata.IsPersistent(type.BaseType)) {
                        AddPersistenceCapable(type);
                    }
                }
            }

            PCInfo info = Metadata.GetPCInfo(typedef, ModuleDefinition);
            FieldReference stateManager = typedef.IsValueType ? null : GetStateManagerField(typedef);
            List<FieldDefinition> fields = GetInheritedFields(typedef);
            int inherited = fields.Count;
            fields.AddRange(persistentFields[typedef]);
            for (int number = inherited; number < fields.Count; number++) {
                FieldDefinition field = fields[number];

                MethodDefinition getter = getters[field.FullName];
                Instruction read = getter.Body.GetILProcessor().Create(OpCodes.Ldarg_0);
                if (stateManager != null && !Metadata.IsInDefaultFetchGroup(field, ModuleDefinition, info)) {
                    EmitStateManagerCall(getter, stateManager, loadField, number, read);
                }
                getter.Body.GetILProcessor().Append(read);
                getter.Emit(OpCodes.Ldfld, field);
                getter.Emit(OpCodes.Ret);

                MethodDefinition setter = setters[field.FullName];
                Instruction ret = setter.Body.GetILProcessor().Create(OpCodes.Ret);
                setter.Emit(OpCodes.Ldarg_0);
                setter.Emit(OpCodes.Ldarg_1);
                setter.Emit(OpCodes.Stfld, field);
                if (stateManager != null) {
                    EmitStateManagerCall(setter, stateManager, makeDirty, number, ret);
                }
                setter.Body.GetILProcessor().Append(ret);
            }
            AddRegistration(typedef, fields, info);
        }

        /// <summary>
        /// Emits: if (this.stateManager != null) this.stateManager.call(this, number); the code
        /// goes on at next, which the caller appends.
        /// </summary>
        private static void EmitStateManagerCall(MethodDefinition accessor, FieldReference stateManager, MethodReference call, int number, Instruction next) {
            accessor.Emit(OpCodes.Ldarg_0);
            accessor.Emit(OpCodes.Ldfld, stateManager);
            accessor.Emit(OpCodes.Brfalse, next);
            accessor.Emit(OpCodes.Ldarg_0);
            accessor.Emit(OpCodes.Ldfld, stateManager);
            accessor.Emit(OpCodes.Ldarg_0);
            accessor.Emit(OpCodes.Ldc_I4, number);
            accessor.Emit(OpCodes.Callvirt, call);
        }

        /// <summary>
        /// Adds the state manager field and an explicit implementation of the interface that sets it.
        /// </summary>
        private void AddPersistenceCapable(TypeDefinition typedef) {
            FieldDefinition stateManager = new FieldDefinition(StateManagerFieldName, FieldAttributes.Family | FieldAttributes.NotSerialized, typeOfStateManager);
            typedef.Fields.Add(stateManager);
            typedef.Interfaces.Add(typeOfPersistenceCapable);

            MethodDefinition replace = new MethodDefinition(typeof(PersistenceCapable).FullName + ".ReplaceStateManager",
                MethodAttributes.Private | MethodAttributes.Final | MethodAttributes.Virtual | MethodAttributes.NewSlot | MethodAttributes.HideBySig, TypeOfVoid);
            replace.Parameters.Add(new ParameterDefinition("stateManager", ParameterAttributes.None, typeOfStateManager));
            replace.Overrides.Add(replaceStateManager);
            replace.Emit(OpCodes.Ldarg_0);
            replace.Emit(OpCodes.Ldarg_1);
            replace.Emit(OpCodes.Stfld, stateManager);
            replace.Emit(OpCodes.Ret);
            typedef.Methods.Add(replace);
        }

        /// <summary>
        /// The state manager field of the type or of its nearest base type that has one.
        /// </summary>
        private FieldReference GetStateManagerField(TypeDefinition typedef) {
            for (TypeDefinition type = typedef; type != null; type = type.BaseType == null ? null : type.BaseType.Resolve()) {
                FieldReference field = type.GetField(StateManagerFieldName);
                if (field != null) {
                    return ModuleDefinition.Import(field);
                }
            }
            return null;
        }

        /// <summary>
        /// Puts at the start of the type initializer (made when there is none) the call
        /// PersistentClassesRegistry.Register(type, persistent field names, identity field names,
        /// version field name or null). The type loses beforefieldinit, so the registration runs
        /// before the first instance is made.
        /// </summary>
        private void AddRegistration(TypeDefinition typedef, List<FieldDefinition> fields, PCInfo info) {
            MethodDefinition cctor = typedef.GetStaticCtor();
            if (cctor == null) {
                cctor = new MethodDefinition(".cctor", MethodAttributes.Private | MethodAttributes.HideBySig | MethodAttributes.SpecialName
                    | MethodAttributes.RTSpecialName | MethodAttributes.Static, TypeOfVoid);
                cctor.Emit(OpCodes.Ret);
                typedef.Methods.Add(cctor);
            }
            typedef.IsBeforeFieldInit = false;

            ILProcessor il = cctor.Body.GetILProcessor();
            List<Instruction> code = new List<Instruction>();
            code.Add(il.Create(OpCodes.Ldtoken, typedef));
            code.Add(il.Create(OpCodes.Call, getTypeFromHandle));
            AddStringArray(il, code, fields.ConvertAll(delegate(FieldDefinition f) { return f.Name; }));
            AddStringArray(il, code, new List<FieldDefinition>(info.IdFields).ConvertAll(delegate(FieldDefinition f) { return f == null ? null : f.Name; }));
            code.Add(info.VersionField == null ? il.Create(OpCodes.Ldnull) : il.Create(OpCodes.Ldstr, info.VersionField.Name));
            code.Add(il.Create(OpCodes.Call, register));

            Instruction first = cctor.Body.Instructions[0];
            foreach (Instruction instr in code) {
                il.InsertBefore(first, instr);
            }
        }

        private void AddStringArray(ILProcessor il, List<Instruction> code, List<string> values) {
            code.Add(il.Create(OpCodes.Ldc_I4, values.Count));
            code.Add(il.Create(OpCodes.Newarr, ModuleDefinition.TypeSystem.String));
            for (int i = 0; i < values.Count; i++) {
                code.Add(il.Create(OpCodes.Dup));
                code.Add(il.Create(OpCodes.Ldc_I4, i));
                code.Add(values[i] == null ? il.Create(OpCodes.Ldnull) : il.Create(OpCodes.Ldstr, values[i]));
                code.Add(il.Create(OpCodes.Stelem_Ref));
            }
        }

        /// <summary>
        /// Rewrites each ldfld and stfld of a persistent field into a call of its getter or setter,
        /// and hands each ldflda of one to CecilValueTypeAwareness. The accessors themselves are
        /// left alone. Returns the number of rewritten accesses.
        /// </summary>
        public int Intercept(MethodDefinition method) {
            if (!method.HasBody || accessors.Contains(method)) {
                return 0;
            }
            Mono.Collections.Generic.Collection<Instruction> instructions = method.Body.Instructions;
            CecilValueTypeAwareness valueTypeAwareness = new CecilValueTypeAwareness(ModuleDefinition, method, instructions, Errors, method.DeclaringType, this);
            Dictionary<Instruction, List<Instruction>> insertList = new Dictionary<Instruction, List<Instruction>>();
            int count = 0;

            // Long branch forms, so that inserted code cannot push a short branch out of range.
            method.Body.SimplifyMacros();
            for (int i = 0; i < instructions.Count; i++) {
                Instruction instr = instructions[i];
                FieldReference field = instr.Operand as FieldReference;
                if (field == null) {
                    continue;
                }
                if (instr.OpCode == OpCodes.Ldfld || instr.OpCode == OpCodes.Stfld) {
                    MethodReference accessor = instr.OpCode == OpCodes.Ldfld ? GetGetterForField(field) : GetSetterForField(field);
                    if (accessor != null) {
                        instr.OpCode = OpCodes.Call;
                        instr.Operand = ModuleDefinition.Import(accessor);
                        count++;
                    }
                } else if (instr.OpCode == OpCodes.Ldflda && GetGetterForField(field) != null) {
                    valueTypeAwareness.LoadFieldAddress(field, insertList, ref i);
                    count++;
                }
            }

            ILProcessor il = method.Body.GetILProcessor();
            foreach (KeyValuePair<Instruction, List<Instruction>> insert in insertList) {
                Instruction after = insert.Key;
                foreach (Instruction instr in insert.Value) {
                    il.InsertAfter(after, instr);
                    after = instr;
                }
            }
            method.Body.OptimizeMacros();
            return count;
        }

        /// <summary>
        /// Marks the assembly as enhanced with EnhancedExAttribute(enhancer version, runtime
        /// version, anchor type name or null, registry version).
        /// </summary>
        public void AddAssemblyLevelAttributes(TypeDefinition anchor) {
            MethodReference ctor = ModuleDefinition.Import(RuntimeType(typeof(EnhancedExAttribute)).GetMethod(".ctor"));
            CustomAttribute enhanced = new CustomAttribute(ctor);
            TypeReference stringType = ModuleDefinition.TypeSystem.String;
            enhanced.ConstructorArguments.Add(new CustomAttributeArgument(stringType, GetType().Assembly.GetName().Version.ToString()));
            enhanced.ConstructorArguments.Add(new CustomAttributeArgument(stringType, OpenAccessDll.Name.Version.ToString()));
            enhanced.ConstructorArguments.Add(new CustomAttributeArgument(stringType, anchor == null ? null : anchor.FullName));
            enhanced.ConstructorArguments.Add(new CustomAttributeArgument(ModuleDefinition.TypeSystem.Int16, PersistentClassesRegistry.Version));
            ModuleDefinition.Assembly.CustomAttributes.Add(enhanced);
        }
    }
}
