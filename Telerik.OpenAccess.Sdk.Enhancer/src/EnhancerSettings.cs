/*
 * Option bag for enhancer and mapping-validation runs, marked serializable so it can be copied
 * into another application domain. The constructor sets VerboseMode to 1, PrintErrors to true and
 * XmlMappingFiles to an empty list. Every other property starts at its type default, so
 * ReferencedAssemblies is null until assigned.
 */
using System;
using System.Collections.Generic;

namespace Telerik.OpenAccess.Sdk.Enhancer
{
    [Serializable]
    public class EnhancerSettings
    {
        public EnhancerSettings()
        {
            VerboseMode = 1;
            PrintErrors = true;
            XmlMappingFiles = new List<string>();
        }

        /// <summary>
        /// Path of the assembly to process; ValidateMapping.Start turns it into the absolute
        /// OutAssemblyFileName.
        /// </summary>
        public string AssemblyFile { get; set; }

        public string InAssemblyFileName { get; set; }

        public string OutAssemblyFileName { get; set; }

        public string ConfigFile { get; set; }

        public int VerboseMode { get; set; }

        public bool Dump { get; set; }

        public bool RunInDomain { get; set; }

        public List<string> ReferencedAssemblies { get; set; }

        public bool RequireExactVersion { get; set; }

        public string KeyFile { get; set; }

        public string KeyContainer { get; set; }

        public string KeyFilePassword { get; set; }

        public string LicenseKey { get; set; }

        public string LicenseString { get; set; }

        public bool EnhanceStructs { get; set; }

        public bool PrintErrors { get; set; }

        public string InPdbFileName { get; set; }

        public string OutPdbFileName { get; set; }

        public bool NewEnhancer { get; set; }

        public List<String> XmlMappingFiles { get; set; }

        public bool AttributeMapping { get; set; }

        public bool FluentMapping { get; set; }

    }
}
