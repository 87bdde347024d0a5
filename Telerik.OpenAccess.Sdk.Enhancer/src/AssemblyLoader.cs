/*
 * Wraps the base AssemblyProvider in a sealed, serializable type and passes the assembly paths and
 * search path unchanged to its constructor.
 */
namespace Telerik.OpenAccess.Sdk.Enhancer {
    using System;
    using System.Collections.Generic;
    using Telerik.OpenAccess.SPI;
    using System.Security.Permissions;

    [Serializable]
    public sealed class AssemblyLoader : AssemblyProvider {
        public AssemblyLoader(List<String> assemblyPaths, string searchPath) : base(assemblyPaths, searchPath) {}
    }
}
