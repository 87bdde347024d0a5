using System;
using System.Collections.Generic;
using System.Linq;
using Telerik.OpenAccess.Sdk.Enhancer;

namespace EnhancerExample
{
    /// <summary>
    /// Enhances the assembly named first, with the assemblies it references named after it, and
    /// exits with the number of errors.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: EnhancerExample.exe assembly.dll [referenced.dll ...]");
                return 2;
            }
            EnhancerSettings settings = new EnhancerSettings();
            settings.AssemblyFile = args[0];
            settings.ReferencedAssemblies = args.Skip(1).ToList();
            // Level 4 prints the enhancer's steps, among them "Assembly was already enhanced.".
            settings.VerboseMode = 4;
            return Enhancer.ConsoleRun(settings);
        }
    }
}
