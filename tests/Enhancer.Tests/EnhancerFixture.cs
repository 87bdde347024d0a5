using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Mono.Cecil;
using Telerik.OpenAccess.RT;
using Telerik.OpenAccess.Sdk.Enhancer;
using Xunit;

// The enhancer's temp folder and result fields are one per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OpenAccessEnhancer.Tests
{
    /// <summary>
    /// Copies of the model to enhance, settings for them, and a probe that runs enhanced code.
    /// </summary>
    public static class EnhancerFixture
    {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// A copy of the model in a folder of its own, changed through Cecil first when asked.
        /// </summary>
        public static string CopyModel(Action<ModuleDefinition> change = null)
        {
            string folder = Path.Combine(Path.GetTempPath(), "enhancer-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "Model.dll");
            ModuleDefinition module = ModuleDefinition.ReadModule(Path.Combine(Bin, "Model.dll"));
            if (change != null)
            {
                change(module);
            }
            module.Write(path);
            return path;
        }

        public static EnhancerSettings Settings(string assembly)
        {
            return new EnhancerSettings
            {
                AssemblyFile = assembly,
                PrintErrors = false,
                VerboseMode = 2,
                ReferencedAssemblies = new List<string> { Path.Combine(Bin, "Telerik.OpenAccess.dll"), Path.Combine(Bin, "Telerik.OpenAccess.35.Extensions.dll") },
            };
        }

        public static List<EnhancerError> Errors(ArrayList messages)
        {
            return messages.Cast<EnhancerError>().Where(e => e.IsError).ToList();
        }

        public static bool HasMessage(ArrayList messages, string text)
        {
            return messages.Cast<EnhancerError>().Any(e => e.ErrorText.Contains(text));
        }

        /// <summary>
        /// Loads the enhanced copy in a fresh domain and returns what its state manager saw.
        /// </summary>
        public static string Probe(string assembly)
        {
            AppDomain domain = AppDomain.CreateDomain("probe", null, new AppDomainSetup { ApplicationBase = Bin });
            try
            {
                domain.DoCallBack(new ModelProbe { Path = assembly }.Run);
                return (string)domain.GetData("log");
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        /// <summary>
        /// The customer of the enhanced model with a recording state manager attached: a property
        /// write, a write from another class, a change through the struct field's address, a write
        /// of the transient field and a read of the lazy field; then, on a derived instance, a write
        /// of an inherited field and of its own field.
        /// </summary>
        [Serializable]
        private class ModelProbe
        {
            public string Path;

            public void Run()
            {
                Assembly model = Assembly.LoadFile(Path);
                Type type = model.GetType("Model.Customer");
                object customer = Activator.CreateInstance(type);
                RecordingStateManager stateManager = new RecordingStateManager();
                ((PersistenceCapable)customer).ReplaceStateManager(stateManager);
                type.GetProperty("Name").SetValue(customer, "Ann");
                model.GetType("Model.CustomerEditor").GetMethod("Rename").Invoke(null, new[] { customer, "Bo" });
                type.GetMethod("Move").Invoke(customer, new object[] { "Oslo" });
                type.GetProperty("Visits").SetValue(customer, 3);
                type.GetProperty("Notes").GetValue(customer);
                PersistentClassInfo info = PersistentClassesRegistry.Lookup(type);
                stateManager.Log.Add("fields=" + string.Join(",", info.FieldNames));
                stateManager.Log.Add("identity=" + string.Join(",", info.IdentityFieldNames) + " version=" + info.VersionFieldName);
                Type derived = model.GetType("Model.PreferredCustomer");
                object preferred = Activator.CreateInstance(derived);
                ((PersistenceCapable)preferred).ReplaceStateManager(stateManager);
                derived.GetProperty("Name").SetValue(preferred, "Cy");
                derived.GetProperty("Discount").SetValue(preferred, 5);
                AppDomain.CurrentDomain.SetData("log", string.Join(" ", stateManager.Log));
            }
        }

        private class RecordingStateManager : StateManager
        {
            public readonly List<string> Log = new List<string>();

            public void LoadField(PersistenceCapable pc, int fieldNumber)
            {
                Log.Add("load:" + PersistentClassesRegistry.Lookup(pc.GetType()).FieldNames[fieldNumber]);
            }

            public void MakeDirty(PersistenceCapable pc, int fieldNumber)
            {
                Log.Add("dirty:" + PersistentClassesRegistry.Lookup(pc.GetType()).FieldNames[fieldNumber]);
            }
        }

        public const string TrackedLog = "dirty:name dirty:name dirty:address load:notes fields=id,version,name,address,notes identity=id version=version dirty:name dirty:discount";
    }
}
