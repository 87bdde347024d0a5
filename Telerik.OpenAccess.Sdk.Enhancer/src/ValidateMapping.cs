/*
 * Validates the fluent mapping metadata of a built assembly and returns the problems found as a
 * list. Run creates an instance, sets RunInDomain unless RequireExactVersion is set, and calls
 * Start. Start makes the paths absolute, picks the parent domain and hands off to the base class's
 * DomainRun. CrossDomainRunImpl loads the assembly named by InAssemblyFileName, finds the fluent
 * metadata source type by name and calls its static FromAssembly. Each validation detail of every
 * returned source becomes an EnhancerError.
 */
using System;
using System.IO;
using System.Reflection;

namespace Telerik.OpenAccess.Sdk.Enhancer
{
    /// <summary>
    /// Validates a given mapping for a given assembly.
    /// </summary>
    [Serializable]
    public class ValidateMapping : EnhancerBase
    {
        public ValidateMapping()
		{
		}


        /// <summary>
        /// The assembly loaded from settings.InAssemblyFileName replaces whatever was passed in. A
        /// BadImageFormatException becomes an EnhancerException that explains runtime and bitness
        /// mismatches. A FileLoadException becomes one that carries its inner exception, or the
        /// exception itself when there is no inner one.
        /// </summary>
        private Assembly LoadAssembly(Assembly inAssembly)
        {
            try
            {
                inAssembly = Assembly.LoadFrom(settings.InAssemblyFileName);
            }
            catch (BadImageFormatException bife)
            {
                throw new EnhancerException("The specified assembly '" + settings.InAssemblyFileName + "' cannot be loaded. The problem might be that the enhancer runs in a .NET framework 2.0 vm and the assembly to enhance is a .NET 4.0 assembly or you are trying to enhance a x86 assembly in a 64 bit process or a x64 assembly in a 32 bit process. Please change the required version inside the enhancer.exe.config or venhance.exe.config or switch to 'Any CPU' for this project.", bife);
            }
            catch (FileLoadException fle)
            {
                Exception inner = fle.InnerException;
                if (inner == null) inner = fle;
                throw new EnhancerException("Cannot load input assembly. Is this a delayed-signed assembly? " + inner.Message, inner);
            }
            return inAssembly;
        }


        protected override void CrossDomainRunImpl(AssemblyLoader assemblyLoader)
		{
            if (debug && settings.VerboseMode > 10)
            {
                System.Diagnostics.Debugger.Launch();
            }
            PrintInfoMessage("Validate mapping: " + settings.OutAssemblyFileName + " ...",
                EnhanceVerboseLevels.VERBOSE_ENHANCERHANDLING);

            // A missing output assembly throws before any references are checked or files copied.
            if(!File.Exists(settings.OutAssemblyFileName))
                throw new EnhancerException("The specified assembly '" + settings.OutAssemblyFileName + "' could not be found.");
            //Workaround for "Cannot write to assembly" problem
            settings.InAssemblyFileName = MakeTempFilename(settings.OutAssemblyFileName);

            // Check for the input Assembly
            CheckReferencedAssemblies();
            CopyFilesForEnhancment();
            
            Assembly inAssembly = null;
            // The resolve handler is stopped also when an exception is thrown in between.
            assemblyLoader.StartResolveHandler();
            try
            {
            // inAssembly is still null here, so the assembly is loaded on every run.
            if (inAssembly == null) inAssembly = LoadAssembly(inAssembly);
            string extensionsAssemblyName = "Telerik.OpenAccess.35.Extensions, Version=2015.3.1221.1, Culture=neutral, PublicKeyToken=7ce17eeaf1d59342";
            string fluentMetadataTypeName = "Telerik.OpenAccess.Metadata.Fluent.FluentMetadataSource, " + extensionsAssemblyName;
            // Type.GetType returns null instead of throwing when the type or its assembly is not
            // found, which triggers the fallback below.
            Type fluentMetadataSourceType = Type.GetType(fluentMetadataTypeName);
            
            if (fluentMetadataSourceType == null)
            {
                //Should not be the case
                string loc = GetType().Assembly.Location;
                // Cuts the path at its last backslash to get this assembly's directory, then
                // points to a sibling bin folder. For A\B\x.dll, the file tried is A\B\..\bin\
                // plus the extensions dll name, and the lookup by name is then retried.
                int index = loc.LastIndexOf('\\');
                loc = loc.Substring(0, index);

                string extensionsAssemblyPath = loc + "\\..\\bin\\Telerik.OpenAccess.35.Extensions.dll";
                Assembly.LoadFile(extensionsAssemblyPath);
                fluentMetadataSourceType = Type.GetType(fluentMetadataTypeName);
            }
            MethodInfo fromAssemblyInfo = fluentMetadataSourceType.GetMethod("FromAssembly", BindingFlags.Public | BindingFlags.Static);

            // FromAssembly is static, so the target is null; its result is treated as a sequence
            // of metadata sources.
            System.Collections.IEnumerable sources = fromAssemblyInfo.Invoke(null, new Object[] { inAssembly }) as System.Collections.IEnumerable;

            foreach(Telerik.OpenAccess.Metadata.MetadataSource source in sources)
            {
                // Each source builds its model and then validates. A null ValidationResult adds
                // nothing, and problems are collected as errors rather than thrown.
                source.GetModel();
                source.Validate();

                if (source.ValidationResult != null)
                {
                    foreach (Telerik.OpenAccess.Metadata.IValidationDetail det in source.ValidationResult.Details)
                    {
                        this.instanceErrors.Add(new EnhancerError(det.Message));
                    }
                }
            }
            }
            finally
            {
                assemblyLoader.StopResolveHandler();
            }

            
		}

        public static ValidateMapping GetInstance()
        {
            return new ValidateMapping();
        }

        /// <summary>
        /// The main entrypoint for usage as a library.
        /// </summary>
        /// <param name="settings">Settings contain paths, etc.</param>
        /// <returns>An ArrayList with warnings and errors generated during validation.</returns>
        public static System.Collections.ArrayList Run(EnhancerSettings settings)
        {
            ValidateMapping enhancer = GetInstance();
            if (!settings.RequireExactVersion)
            {
                settings.RunInDomain = true;
            }
            enhancer.Start(settings);

            // Errors come from the instance list when it exists, otherwise from the shared static
            // list, and otherwise the result is null.
            if (enhancer.instanceErrors != null)
            {
                return enhancer.instanceErrors.ErrorList;
            }
            else if (EnhancerBase.enhancerErrors != null)
            {
                return EnhancerBase.enhancerErrors.ErrorList;
            }

            return null;
        }

        internal void Start( EnhancerSettings settingsParam )
        {
            // AssemblyFile is resolved against the current directory into OutAssemblyFileName, the
            // file that CrossDomainRunImpl checks and loads. A non-empty KeyFile is made absolute
            // too. parentDomain is the current domain only when RunInDomain is set, and null
            // otherwise.
            settings = settingsParam;

            // Turn relative file names into absolute ones
            settings.OutAssemblyFileName = Path.GetFullPath(settings.AssemblyFile);
            if(!string.IsNullOrEmpty(settings.KeyFile)) 
            {
                settings.KeyFile = Path.GetFullPath(settings.KeyFile);
            }
            
            // Run in a child appdomain if requested
            if (settings.RunInDomain)
            {
                parentDomain = AppDomain.CurrentDomain;
            }
            else
            {
                parentDomain = null;
            }
            
            DomainRun(settings.RunInDomain);
        }
    }
}
