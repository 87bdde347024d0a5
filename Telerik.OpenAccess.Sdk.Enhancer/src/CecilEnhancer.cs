/*
 * Rewrites a compiled assembly with Mono.Cecil so that its persistent classes get persistence
 * support, then writes the result to a destination file. ProcessAssembly runs the steps in a fixed
 * order: load the module and resolve mscorlib, System and the OpenAccess assembly; build a
 * CecilPersistentBuilder from that cached state; enhance the persistent types; intercept field
 * access in every method of every type; add assembly-level attributes; save. The module and the
 * builder are held in properties that these steps share, and they are cleared when the run ends,
 * whether or not it succeeded. A separate lightweight check only reads an assembly to see whether
 * it carries an enhancement marker, and whether the version recorded in that marker matches the
 * loaded runtime.
 */
namespace Telerik.OpenAccess.Sdk.Enhancer {
    using System;
    using System.Collections.Generic;
    using System.Text;
    using Mono.Cecil;
    using System.Reflection.Emit;
    using Mono.Cecil.Cil;
    using System.Reflection;
    using Mono.Cecil.Pdb;
    using Telerik.OpenAccess.RT;

    /// <summary>
    /// Callers set the input properties, which are the file names, Metadata, Errors and
    /// ReferencedAssemblies, before calling ProcessAssembly. Each step reads state that an earlier
    /// step left in fields, so the steps only work in the order ProcessAssembly calls them.
    /// </summary>
    internal class CecilEnhancer {

        #region Cecil enhancer initialization

        public ModuleDefinition ModuleDefinition { get; set;}
        public String SourceAssemblyFileName { get; set; }
        public String SourceAssemblyFolder { get; set; }
        public String DestAssemblyFileName { get; set; }
        public String LicenseKey { get; set; }
        public string LicenseString { get; set; }
        public IEnhancerMetadata Metadata { get; set; }
        public CecilPersistentBuilder PersistentBuilder { get; set; }
        /// <summary>
        /// Must be set before a run: ProcessAssembly adds warnings to it and reads NumberOfErrors
        /// to get its result, and the builder reports into the same list.
        /// </summary>
        public EnhancerErrorList Errors { get; set; }
        /// <summary>
        /// When this is null and the source module is strong-name signed, SaveAssembly removes the
        /// public key instead of re-signing.
        /// </summary>
        public StrongNameKeyPair StrongNameKeyPair { get; set; }
        /// <summary>
        /// Must not be null: the resolver constructor reads every path in it immediately, so an
        /// unreadable path fails the load step.
        /// </summary>
        public List<String> ReferencedAssemblies { get; set; }
        /// <summary>
        /// A value of 99 or more switches on DBG output, which includes per-class progress and the
        /// timing summary.
        /// </summary>
        public int VerboseMode { get; set; }

        #region Cached system assemblies

        /// <summary>
        /// These three definitions are resolved once in LoadAssembly and handed to the builder in
        /// InitBuilder.
        /// </summary>
        private AssemblyDefinition mscorlibReference;
        private AssemblyDefinition systemReference;
        private AssemblyDefinition openaccessReference;

	    /// <summary>
	    /// Set only when the module was read with the PDB symbol reader; it decides HasDebugInfo on
	    /// the builder and whether SaveAssembly writes symbols.
	    /// </summary>
	    bool pdbFileLoaded;

        #endregion Cached system assemblies

        #endregion Cecil enhancer initialization


        #region Counters

        public int EnhancedClassesCount { get; set; }
        public int InterceptedFieldAccessCount { get; set; }

        #endregion Counters

        #region Timing counters

		/// <summary>
		/// Holds the wall-clock milliseconds spent in each phase of one ProcessAssembly call; the
		/// summary is printed only when DBG is enabled.
		/// </summary>
		private struct TimesUsed {
	        public int Load { get; set;}
	        public int Inject { get; set;}
	        public int Intercept { get; set;}
	        public int Save { get; set;}

			public override string ToString() {
				var sb = new StringBuilder();
				sb.AppendLine("Enhancer runtime information:");
				sb.Append("Load:      ").AppendLine(Load.ToString());
				sb.Append("Inject:    ").AppendLine(Inject.ToString());
				sb.Append("Intercept: ").AppendLine(Intercept.ToString());
				sb.Append("Save:      ").AppendLine(Save.ToString());
				return sb.ToString();
			}
		}

        #endregion Timing counters


        #region Public API

        /// <summary>
        /// Returns true when Errors holds no errors after the run. Any exception from a step is
        /// rethrown wrapped in EnhancerException. The counters are reset first so a second call
        /// does not add to the previous totals.
        /// </summary>
        public bool ProcessAssembly() {
            EnhancedClassesCount = 0;
            InterceptedFieldAccessCount = 0;

            if (VerboseMode >= 99) {
                DBG.Enabled = true;
            }

			TimesUsed times = new TimesUsed();
            try {
                DateTime start = DateTime.Now;
                LoadAssembly();
                // InitBuilder must follow LoadAssembly, because it copies ModuleDefinition,
                // pdbFileLoaded and the three resolved references into the builder.
                InitBuilder();
                DateTime end = DateTime.Now;
                // runtime information
                times.Load = (int)(end - start).TotalMilliseconds;

                start = DateTime.Now;
                // The anchor is the first persistent type found, or null when the module has none.
                TypeDefinition anchor = InjectPersistenceAwareness();
                end = DateTime.Now;
                // runtime information
                times.Inject = (int)(end - start).TotalMilliseconds;

                start = DateTime.Now;
                InterceptPersistentFieldAccess();
                end = DateTime.Now;
                // runtime information
                times.Intercept = (int)(end - start).TotalMilliseconds;

                // Receives the anchor even when it is null, that is, when no persistent type was
                // found.
                PersistentBuilder.AddAssemblyLevelAttributes(anchor);

                start = DateTime.Now;
                SaveAssembly();
                end = DateTime.Now;
                // runtime information
                times.Save = (int)(end - start).TotalMilliseconds;

                // log any warnings about enhanced classes
                if (EnhancedClassesCount == 0 && InterceptedFieldAccessCount == 0) {
                    // This is recorded as a warning, not an error, so an assembly with nothing to
                    // enhance is still saved and the method still returns true.
                    var errorString = "No persistent classes found. Is the metadata information missing?";
                    var error = new EnhancerError(null, errorString, -1, null, null, null, null, EnhancerError.MessageType.TypeWarning);
                    Errors.Add(error);
                }
                if (DBG.Enabled) {
                    DBG.WriteLine("Enhanced classes count:         " + EnhancedClassesCount);
                    DBG.WriteLine("Intercepted field access count: " + InterceptedFieldAccessCount);
				    DBG.WriteLine(times.ToString());
                }
            } catch (Exception ex) {
                // An EnhancerException thrown inside the steps, such as the missing-mscorlib
                // error, is wrapped a second time here and keeps its message.
                throw new EnhancerException(ex.Message, ex);
            } finally {
                // Clearing these releases the loaded module whether the run succeeded or failed,
                // so every call starts again from LoadAssembly.
                ModuleDefinition = null;
                PersistentBuilder = null;
            }
            return Errors.NumberOfErrors == 0;
        }

        /// <summary>
        /// Init is called only after every property has been copied, so the builder sees the
        /// complete state from the load step.
        /// </summary>
        private void InitBuilder() {
            PersistentBuilder = new CecilPersistentBuilder();
            PersistentBuilder.Metadata = Metadata;
            PersistentBuilder.Errors = Errors;
            PersistentBuilder.ModuleDefinition = ModuleDefinition;
            PersistentBuilder.HasDebugInfo = pdbFileLoaded;
            PersistentBuilder.LicenseKey = LicenseKey;
            PersistentBuilder.LicenseString = LicenseString;
            PersistentBuilder.MscorlibDll = mscorlibReference;
            PersistentBuilder.SystemDll = systemReference;
            PersistentBuilder.OpenAccessDll = openaccessReference;
            PersistentBuilder.VerboseMode = VerboseMode;
            PersistentBuilder.Init();
        }
        #endregion Public API

        #region Module level analysis

        /// <summary>
        /// Matches the module's references by simple name only. If no mscorlib reference exists, it
        /// throws an EnhancerException that carries an error-type EnhancerError.
        /// </summary>
        AssemblyNameReference GetMscorlibDll() {
            foreach (AssemblyNameReference mr in ModuleDefinition.AssemblyReferences) {
                if (mr.Name.Equals("mscorlib")) {
                    return mr;
                }
            }
            throw new EnhancerException(new EnhancerError(null, "Cannot find reference to mscorlib.dll.", -1, null, null, null, null, EnhancerError.MessageType.TypeError));
        }

        /// <summary>
        /// When the module has no direct reference to System, this builds one with the same version
        /// as the resolved mscorlib and a fixed public key token. It therefore needs
        /// mscorlibReference to be set first, which LoadAssembly ensures.
        /// </summary>
        AssemblyNameReference GetSystemDll() {
            foreach (AssemblyNameReference mr in ModuleDefinition.AssemblyReferences) {
                if (mr.Name.Equals("System")) {
                    return mr;
                }
            }
            var ar = new AssemblyNameReference("System", mscorlibReference.Name.Version);
            ar.PublicKeyToken = new byte[] { 0xB7, 0x7A, 0x5c, 0x56, 0x19, 0x34, 0xE0, 0x89 };
            return ar;
        }

        /// <summary>
        /// When the module does not reference the OpenAccess assembly, this falls back to the
        /// assembly that defines PersistentAttribute, as loaded with the enhancer, imported through
        /// the module.
        /// </summary>
        AssemblyDefinition GetOpenAccessDll(OACecilAssemblyResolver resolver) {
            foreach (AssemblyNameReference mr in ModuleDefinition.AssemblyReferences) {
                if (mr.Name.Equals("Telerik.OpenAccess")) {
                    return resolver.Resolve(mr);
                }
            }
            return ModuleDefinition.Import(typeof(PersistentAttribute)).Resolve().Module.Assembly;
        }

        /// <summary>
        /// Only top-level types are listed here; the overload recurses into nested types.
        /// </summary>
        private void InterceptPersistentFieldAccess() {
            foreach (TypeDefinition typedef in ModuleDefinition.Types)
            {
                InterceptPersistentFieldAccess(typedef);
            }
        }

        /// <summary>
        /// Adds the count that Intercept returns for each method, then handles nested types at any
        /// depth.
        /// </summary>
        private void InterceptPersistentFieldAccess(TypeDefinition typedef) {
            for (int i = 0; i < typedef.Methods.Count; i++) {
                InterceptedFieldAccessCount += PersistentBuilder.Intercept(typedef.Methods[i]);
            }

            if (typedef.HasNestedTypes) {
                foreach (TypeDefinition ntypedef in typedef.NestedTypes) {
                    InterceptPersistentFieldAccess(ntypedef);
                }
            }
        }

        /// <summary>
        /// Collects persistent types depth first, so each parent comes before its nested types.
        /// Only the first type is enhanced with the whole list; every later one gets null. For
        /// example, persistent A with nested persistent B and non-persistent C gives the list [A,
        /// B]: A is enhanced with [A, B], B with null, and A is returned.
        /// </summary>
        private TypeDefinition InjectPersistenceAwareness() {
            List<TypeDefinition> loopList = new List<TypeDefinition>();

            // Add types recursively
            foreach (TypeDefinition typedef in ModuleDefinition.Types) {
                AddWithNested(typedef, loopList);
            }

            // handle zero case
            if (loopList.Count == 0) {
                // Returning null here leaves EnhancedClassesCount at zero, which lets
                // ProcessAssembly issue the warning when no field access was intercepted either.
                return null;
            }

            // Do the work
            for (int i = 0; i < loopList.Count; i++) {
                TypeDefinition typedef = loopList[i];
                if (DBG.Enabled) {
                    DBG.Write("Enhancing class: '" + typedef.FullName + "'");
                }
                if (i == 0) {
                    PersistentBuilder.Enhance(typedef, loopList);
                } else {
                    PersistentBuilder.Enhance(typedef, null);
                }
                EnhancedClassesCount++;
                if (DBG.Enabled) {
                    DBG.WriteLine(".");
                }
            }
            return loopList[0];
        }

        /// <summary>
        /// Function definitions are registered while the list is being built, so every persistent
        /// type is known to the builder before the first Enhance call. Nested types of
        /// non-persistent types are still visited.
        /// </summary>
        private void AddWithNested(TypeDefinition typedef, List<TypeDefinition> loopList) {
            if (Metadata.IsPersistent(typedef)) {
                loopList.Add(typedef);
                PersistentBuilder.AddFunctionsDefinitions(typedef);
            }
            foreach (TypeDefinition ntyperef in typedef.NestedTypes) {
                AddWithNested(ntyperef, loopList);
            }
        }

        #endregion Module level analysis


        #region I/O level management

        /// <summary>
        /// Search directories are added in this order: the source assembly's folder, then the
        /// folder that contains the enhancer.
        /// </summary>
        void LoadAssembly() {
            var resolver = new OACecilAssemblyResolver(ReferencedAssemblies);
            if (!String.IsNullOrEmpty(SourceAssemblyFolder)) {
                resolver.AddSearchDirectory(SourceAssemblyFolder);
            }

            try {
                // The folder is cut at the last backslash. If anything here fails, for instance a
                // path with no backslash makes Substring throw, the directory is simply not added.
                string searchFolder = GetType().Assembly.Location;
                searchFolder = searchFolder.Substring(0, searchFolder.LastIndexOf('\\'));
                resolver.AddSearchDirectory(searchFolder);
            }
            catch (Exception) {
            }

            ReaderParameters readparams = new ReaderParameters {
                SymbolReaderProvider = new PdbReaderProvider(),
                ReadingMode = ReadingMode.Deferred,
                AssemblyResolver = resolver
            };

            // The first read tries to load PDB symbols. If that read fails for any reason, the
            // module is read again without symbols and pdbFileLoaded stays false; a failure of the
            // second read propagates.
            try {
	            ModuleDefinition = ModuleDefinition.ReadModule(SourceAssemblyFileName, readparams); 
                pdbFileLoaded = true;
            }
            catch (Exception) {
                readparams.SymbolReaderProvider = null;
                ModuleDefinition = ModuleDefinition.ReadModule(SourceAssemblyFileName, readparams);
            }

            // The resolver's Mscorlib must be set before mscorlib is resolved, because its Resolve
            // override passes this reference to the base resolver. mscorlibReference must in turn
            // exist before GetSystemDll runs.
            resolver.Mscorlib = GetMscorlibDll();
            mscorlibReference = resolver.Resolve(resolver.Mscorlib);
            systemReference = resolver.Resolve(GetSystemDll());
            openaccessReference = GetOpenAccessDll(resolver);

        }

        /// <summary>
        /// Symbols are written only when they were read.
        /// </summary>
        void SaveAssembly() {
            WriterParameters writerparams = new WriterParameters();
            if (pdbFileLoaded) {
                writerparams.SymbolWriterProvider = new PdbWriterProvider();
                writerparams.WriteSymbols = true;
            }
            if (StrongNameKeyPair != null) {
                writerparams.StrongNameKeyPair = StrongNameKeyPair;
            } else {
                // With no key pair and a signed source, the public key is cleared, so the written
                // assembly is no longer declared with a public key.
                if ((ModuleDefinition.Attributes & ModuleAttributes.StrongNameSigned) != 0) {
                    var assName = ModuleDefinition.Assembly.Name;
                    assName.HasPublicKey = false;
                    assName.PublicKey = new byte[0];
                }
            }

            ModuleDefinition.Write(DestAssemblyFileName, writerparams); 
        }

	    // Looks at the assembly only - DO NOT USE FOR ANYTHING BUT THE IDE PLUGIN
        internal bool CheckEnhancedLightWeight() {
            // Reads the module without symbols and without resolving mscorlib or OpenAccess. It
            // returns false when neither marker attribute is present, returns true when the
            // recorded version matches, and otherwise throws. ModuleDefinition is left pointing at
            // the module it read.
            var resolver = new OACecilAssemblyResolver(ReferencedAssemblies);
            if (!String.IsNullOrEmpty(SourceAssemblyFolder)) {
                resolver.AddSearchDirectory(SourceAssemblyFolder);
            }

            //needed for the exception below
            short assumedVersion = (short)(PersistentClassesRegistry.Version - 1);

            ReaderParameters readparams = new ReaderParameters {
                ReadingMode = ReadingMode.Deferred,
                AssemblyResolver = resolver
            };

            ModuleDefinition = ModuleDefinition.ReadModule(SourceAssemblyFileName, readparams);
            // The newer marker is checked first; only it can carry a version.
            var enhanced = ModuleDefinition.Assembly.GetCustomAttribute(ModuleDefinition.Import(typeof(EnhancedExAttribute))); 

            if (enhanced == null) {
                // The older marker has no version argument, so assumedVersion stays one below the
                // current version and the check below always throws. For example, with Version 5
                // the assumed version is 4, which produces a mismatch.
                enhanced = ModuleDefinition.Assembly.GetCustomAttribute(ModuleDefinition.Import(typeof(EnhancedAttribute)));
                if (enhanced == null) {
                    return false;
                }
            }
            else {
                // The version is read as a short from the fourth constructor argument when there
                // are more than three arguments; with three or fewer the assumed version stays one
                // below the current one.
                if(enhanced.ConstructorArguments.Count > 3)
                    assumedVersion = (short) enhanced.ConstructorArguments[3].Value;
            }

            if (PersistentClassesRegistry.Version != assumedVersion) {
                var api = typeof(PersistentClassesRegistry).Assembly;
                var message = "The assembly '" + ModuleDefinition.Assembly.Name + "' (loaded from '" +
                    SourceAssemblyFileName + "') was enhanced with version " + assumedVersion + " of the API assembly '" + api +
                    "'. The API assembly that was loaded from '" + api.CodeBase + "' features version " + PersistentClassesRegistry.Version + " and is not compatible. You need to rebuild '" +
                    ModuleDefinition.Assembly.Name + "'.";
                // The message names both assemblies, the version each one carries and where the
                // API assembly was loaded from.
                throw new EntryPointNotFoundException(message);
            }

            return true;
        }
        #endregion I/O level management


        #region Internal Code
        #region OA Cecil Reference Resolver

        /// <summary>
        /// Resolves references from a cache that is filled in advance from the caller's referenced
        /// assemblies, and falls back to the default directory search.
        /// </summary>
        class OACecilAssemblyResolver : DefaultAssemblyResolver {
            public AssemblyNameReference Mscorlib { get; set; }

            #region Reference cache for referenced assemblies

            /// <summary>
            /// Keys are full assembly name strings, so a lookup hits only when name, version,
            /// culture and token all match.
            /// </summary>
            private readonly Dictionary<string, AssemblyDefinition> cache = new Dictionary<string, AssemblyDefinition>(20);
            
            #endregion Reference cache for referenced assemblies

            /// <summary>
            /// Every path is read immediately, using this resolver for its own dependencies. When
            /// two files have the same full name, the one read later replaces the earlier entry.
            /// </summary>
            public OACecilAssemblyResolver(List<String> referencedAssemblies) {
                var readerparameters = new ReaderParameters {
                    AssemblyResolver = this
                };
                foreach (string ra in referencedAssemblies) {
                    AssemblyDefinition ad = AssemblyDefinition.ReadAssembly(ra, readerparameters);
                    string nameKey = ad.Name.ToString();
                    cache[nameKey] = ad;
                }
            }


            /// <summary>
            /// Any request for mscorlib that misses the cache, whatever its version, is resolved as
            /// the configured Mscorlib reference and cached under the requested name. This needs
            /// Mscorlib to be set before the first such request.
            /// </summary>
            public override AssemblyDefinition Resolve(AssemblyNameReference nameRef) {
                string nameKey = nameRef.ToString();
                AssemblyDefinition ad;
                if (cache.TryGetValue(nameKey, out ad)) {
                    return ad;
                }
                if (nameRef.Name.Equals("mscorlib")) {
                    AssemblyDefinition mscorlib = base.Resolve(Mscorlib);
                	cache[nameKey] = mscorlib;
					return mscorlib;
                }
                // Other misses go to the default resolver and are not stored in this cache.
                return base.Resolve(nameRef);
            }
        }
        #endregion OA Cecil Reference Resolver
        #endregion Internal Code
    }
}
