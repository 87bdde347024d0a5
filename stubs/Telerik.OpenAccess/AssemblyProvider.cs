// Stand-in for the ORM runtime's assembly provider (outside code that cannot be had here).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Telerik.OpenAccess.SPI
{
    /// <summary>
    /// Answers the domain's AssemblyResolve events from a list of assembly files and a search folder.
    /// </summary>
    [Serializable]
    public class AssemblyProvider
    {
        private readonly List<string> assemblyPaths;
        private readonly string searchPath;

        /// <param name="assemblyPaths">Assembly files to answer from; may be null.</param>
        /// <param name="searchPath">A folder searched for name.dll and name.exe; may be null or empty.</param>
        public AssemblyProvider(List<string> assemblyPaths, string searchPath)
        {
            this.assemblyPaths = assemblyPaths ?? new List<string>();
            this.searchPath = searchPath;
            CheckVersion = true;
        }

        /// <summary>
        /// When set, a file answers a request only if its version is the requested one.
        /// </summary>
        public bool CheckVersion { get; set; }

        public void StartResolveHandler()
        {
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;
        }

        public void StopResolveHandler()
        {
            AppDomain.CurrentDomain.AssemblyResolve -= Resolve;
        }

        private Assembly Resolve(object sender, ResolveEventArgs args)
        {
            AssemblyName requested = new AssemblyName(args.Name);
            List<string> candidates = new List<string>(assemblyPaths);
            if (!string.IsNullOrEmpty(searchPath))
            {
                candidates.Add(Path.Combine(searchPath, requested.Name + ".dll"));
                candidates.Add(Path.Combine(searchPath, requested.Name + ".exe"));
            }
            foreach (string path in candidates)
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    continue;
                }
                AssemblyName found = AssemblyName.GetAssemblyName(path);
                if (found.Name == requested.Name && (!CheckVersion || requested.Version == null || requested.Version == found.Version))
                {
                    return Assembly.LoadFrom(path);
                }
            }
            return null;
        }
    }
}
