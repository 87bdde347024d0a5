/*
 * Runs the enhancer inside another AppDomain and passes its result back to a parent domain. The
 * serializable helper holds every run setting. GetCrossAppDomainDelegate wraps CrossDomainRun in a
 * delegate of the kind AppDomain.DoCallBack runs. CrossDomainRun builds EnhancerSettings from
 * those values, calls Enhancer.Run, then has the parent domain execute
 * ResultContainer.HandBackEnhancerResult. That method counts the error entries and reflectively
 * hands the list and count to a static ProvideResult method.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Mono.Cecil.Cil;
using Mono.Cecil;

using Telerik.OpenAccess.RT;
using Telerik.OpenAccess;
using Telerik.OpenAccess.Sdk.Enhancer;
using System.Reflection;

namespace Telerik.OpenAccess.Sdk.Enhancer
{
    [Serializable]
    public class VisualStudioIntegrationHelper
    {
        readonly String assemblyFileName;
        readonly int verbose;
        readonly bool createDomain;
        readonly AppDomain parentDomain;
        readonly String configFile;
        readonly String keyfile;
        readonly String keycontainer;
        readonly String licenseKey;
        readonly String licenseString;
        readonly List<string> referencedAssemblies;

        /// <summary>
        /// The refs list is stored by reference and copied into the settings only when
        /// CrossDomainRun runs.
        /// </summary>
        public VisualStudioIntegrationHelper(String assemblyFileName, int verbose, String cfgFile, List<string> refs, AppDomain parent, String keyFile, String keyContainer, String licenseKey, String licenseString)
        {
            this.assemblyFileName = assemblyFileName;
            this.verbose = verbose;
            this.parentDomain = parent;
            this.configFile = cfgFile;
            this.referencedAssemblies = refs;
            this.keyfile = keyFile;
            this.keycontainer = keyContainer;
            this.licenseKey = licenseKey;
            this.licenseString = licenseString;
        }

        public void CrossDomainRun()
        {
            EnhancerSettings settings = new EnhancerSettings();
            settings.AssemblyFile = this.assemblyFileName;
            settings.ConfigFile = this.configFile;
            settings.VerboseMode = this.verbose;
            settings.Dump = false;
            settings.RunInDomain = this.createDomain;
            settings.PrintErrors = false;
            settings.ReferencedAssemblies = new List<string>();
            settings.RequireExactVersion = this.verbose != 999;
            settings.KeyFile = this.keyfile;
            settings.KeyContainer = this.keycontainer;
            settings.LicenseKey = this.licenseKey;
            settings.LicenseString = this.licenseString;
            settings.EnhanceStructs = true;


            // The settings get a fresh list, so the enhancer never holds the caller's list itself.
            foreach (string assembly in referencedAssemblies)
            {
                settings.ReferencedAssemblies.Add(assembly);
            }

            ResultContainer result = new ResultContainer();
            result.Result = Enhancer.Run(settings);
            // ResultContainer is serializable rather than marshalled by reference, so the parent
            // domain runs the callback on a copy carrying the result list.
            parentDomain.DoCallBack(result.HandBackEnhancerResult);
        }

        public CrossAppDomainDelegate GetCrossAppDomainDelegate()
        {
            return new CrossAppDomainDelegate(this.CrossDomainRun);
        }

        public static Boolean RemoveTempFiles()
        {
            return EnhancerBase.RemoveTempFiles();
        }
    }

    public enum EnhanceVerboseLevels
    {
        VERBOSE_MINIMALOUTPUT = 0,
        VERBOSE_DEFAULTOUTPUT = 1,
        VERBOSE_ENHANCERHANDLING = 2,
        VERBOSE_PROJECTHANDLING = 3,
        VERBOSE_TEMPFILEHANDLING = 4,
        VERBOSE_ENHANCERSTEPS = 2
    }

    [Serializable]
    public class ResultContainer
    {
        /// <summary>
        /// A list of EnhancerError entries; null is allowed and counts as zero errors.
        /// </summary>
        internal ArrayList Result;

        public void HandBackEnhancerResult()
        {
            // The handler type is resolved by name at run time, and when it cannot be found the
            // result is dropped without any notice.
            Type type = TypeResolver.ResolveTypeName("Telerik.OpenAccess.Sdk.Addin.Core.BuildEventHandlerBase", false);

            if (type == null)
            {
                return;
            }

            // Only entries with IsError count; for example three entries with one marked as an
            // error give a count of 1.
            int errCount = 0;
            if (Result != null)
            {
                foreach (EnhancerError error in Result)
                {
                    if (error.IsError)
                    {
                        errCount++;
                    }
                }
            }

            Type[] paramTypes = { typeof(object), typeof(int) };
            // The target must be a static ProvideResult(object, int), since it is invoked with a
            // null instance.
            MethodInfo method = type.GetMethod("ProvideResult", paramTypes);
            method.Invoke(null, new object[] { Result, errCount });
        }
    }
}
