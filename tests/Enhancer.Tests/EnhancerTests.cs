/*
 * Runs the enhancer over fresh copies of the model assembly and checks what it reports, what it
 * leaves on disk and, through the fixture's probe, what a state manager sees when enhanced code
 * runs. Each test takes its own copy from CopyModel, sometimes altered through Cecil first, so a
 * run that rewrites or breaks one file cannot disturb another test. Enhancer.Run returns an
 * ArrayList of EnhancerError entries, which Errors narrows to real errors and HasMessage searches
 * by text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Mono.Cecil;
using Telerik.OpenAccess.Sdk.Enhancer;
using Xunit;
using static OpenAccessEnhancer.Tests.EnhancerFixture;

namespace OpenAccessEnhancer.Tests
{
    public class EnhancerTests
    {
        [Fact]
        public void RunEnhancesTheModelSoThatTheStateManagerSeesFieldAccess()
        {
            string model = CopyModel();

            Assert.Empty(Errors(Enhancer.Run(Settings(model))));
            Assert.Equal(TrackedLog, Probe(model));

            // The first run rewrote the copy in place, so this second run reads an already
            // enhanced assembly and must say so without an error.
            ArrayList second = Enhancer.Run(Settings(model));
            Assert.Empty(Errors(second));
            Assert.True(HasMessage(second, "Assembly was already enhanced."));
        }

        [Fact]
        public void MissingFilesAreReportedAsErrors()
        {
            string model = CopyModel();
            EnhancerSettings missingReference = Settings(model);
            // Settings builds a new reference list on each call, so this extra entry reaches only
            // the second run below; the first run keeps the two real references.
            missingReference.ReferencedAssemblies.Add(Path.Combine(Bin, "Nothing.dll"));

            // Appending ".missing.dll" names a file that does not exist beside the copy; Single
            // requires exactly one error for it.
            Assert.Contains("could not be found", Errors(Enhancer.Run(Settings(model + ".missing.dll"))).Single().ErrorText);
            Assert.Contains("Nothing.dll' could not be found", Errors(Enhancer.Run(missingReference)).Single().ErrorText);
        }

        [Fact]
        public void AnAssemblyWithoutPersistentClassesGivesAWarning()
        {
            // Clearing every type's custom attributes removes all Persistent marks, which must
            // give a warning but no error.
            string model = CopyModel(m => m.Types.ToList().ForEach(t => t.CustomAttributes.Clear()));

            ArrayList messages = Enhancer.Run(Settings(model));

            Assert.Empty(Errors(messages));
            Assert.Contains(messages.Cast<EnhancerError>(), e => e.IsWarning && e.ErrorText.StartsWith("No persistent classes found."));
        }

        [Fact]
        public void AFailedEnhancementRestoresTheOriginalFile()
        {
            string model = CopyModel(m =>
            {
                CustomAttribute persistent = m.GetType("Model.Customer").CustomAttributes.Single();
                // Whatever the attribute's first named argument held is replaced by an
                // IdentityField naming a field the class does not have, so enhancement must fail.
                persistent.Properties[0] = new CustomAttributeNamedArgument("IdentityField", new CustomAttributeArgument(m.TypeSystem.String, "missing"));
            });
            // The bytes are read before the run so the file left after the failure can be compared
            // byte for byte.
            byte[] original = File.ReadAllBytes(model);

            Assert.Contains("Cannot find identity field", Errors(Enhancer.Run(Settings(model))).Single().ErrorText);
            Assert.Equal(original, File.ReadAllBytes(model));
        }

        [Fact]
        public void AKeyFileSignsTheOutput()
        {
            string model = CopyModel();
            string keyFile = Path.Combine(Path.GetDirectoryName(model), "key.snk");
            // A new 1024-bit RSA pair exported with its private part, the blob form that
            // StrongNameKeyPair reads at the check below.
            File.WriteAllBytes(keyFile, new RSACryptoServiceProvider(1024).ExportCspBlob(true));
            EnhancerSettings settings = Settings(model);
            settings.KeyFile = keyFile;

            Assert.Empty(Errors(Enhancer.Run(settings)));

            Assert.Equal(new System.Reflection.StrongNameKeyPair(File.ReadAllBytes(keyFile)).PublicKey, System.Reflection.AssemblyName.GetAssemblyName(model).GetPublicKey());
            Assert.True((ModuleDefinition.ReadModule(model).Attributes & ModuleAttributes.StrongNameSigned) != 0);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ConsoleRunReturnsTheErrorCount(bool currentDomain)
        {
            EnhancerSettings settings = Settings(CopyModel());
            settings.PrintErrors = true;
            settings.RequireExactVersion = currentDomain;
            settings.ReferencedAssemblies.Add(Path.Combine(Bin, "Nothing.dll"));

            // The added missing reference is the only fault, so the returned count is 1 with
            // RequireExactVersion both false and true.
            Assert.Equal(1, Enhancer.ConsoleRun(settings));
        }

        [Fact]
        public void AnUnsignedConstantIsEmittedWithItsBits()
        {
            ModuleDefinition module = ModuleDefinition.CreateModule("Constant", ModuleKind.Dll);
            TypeDefinition type = new TypeDefinition("", "Constant", TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed, module.TypeSystem.Object);
            MethodDefinition method = new MethodDefinition("Get", MethodAttributes.Public | MethodAttributes.Static, module.TypeSystem.UInt32);
            type.Methods.Add(method);
            module.Types.Add(type);
            // The Emit overload is picked by its parameter types, so the uint version is the one
            // tested.
            System.Reflection.MethodInfo emit = typeof(EnhancerSettings).Assembly.GetType("Telerik.OpenAccess.Sdk.Enhancer.CecilExtensions")
                .GetMethod("Emit", new[] { typeof(MethodDefinition), typeof(Mono.Cecil.Cil.OpCode), typeof(uint) });

            // 4000000000 exceeds int.MaxValue (2147483647); as a 32-bit int its bits read
            // -294967296, which Ldc_I4 must carry unchanged.
            emit.Invoke(null, new object[] { method, Mono.Cecil.Cil.OpCodes.Ldc_I4, 4000000000u });
            method.Body.GetILProcessor().Append(method.Body.GetILProcessor().Create(Mono.Cecil.Cil.OpCodes.Ret));
            MemoryStream image = new MemoryStream();
            module.Write(image);

            // Loading the written image and calling Get returns the uint again only if those 32
            // bits were emitted intact.
            Assert.Equal(4000000000u, System.Reflection.Assembly.Load(image.ToArray()).GetType("Constant").GetMethod("Get").Invoke(null, null));
        }
    }
}
