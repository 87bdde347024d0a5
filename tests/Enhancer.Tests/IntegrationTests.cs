/*
 * Checks that the IDE integration helper, run in a separate AppDomain, hands its outcome back to
 * the add-in's handler in the test's own domain. RunAsIde builds the helper over a fresh model
 * copy, runs its delegate in a throwaway domain and reads the handler's static Result. The test
 * calls it twice on one references list, first clean and then with a missing assembly added, and
 * finally checks that the helper's temp folder is gone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Telerik.OpenAccess.Sdk.Addin.Core;
using Telerik.OpenAccess.Sdk.Enhancer;
using Xunit;
using static OpenAccessEnhancer.Tests.EnhancerFixture;

namespace OpenAccessEnhancer.Tests
{
    public class IntegrationTests
    {
        /// <summary>
        /// Runs the helper's delegate in a domain made as the IDE would and returns what reached
        /// the add-in's handler in this domain.
        /// </summary>
        private static ArrayList RunAsIde(List<string> references)
        {
            // Seeds the handler with a null result, so the Result read at the end comes from this
            // run.
            BuildEventHandlerBase.ProvideResult(null, -1);
            var helper = new VisualStudioIntegrationHelper(CopyModel(), 1, null, references, AppDomain.CurrentDomain, null, null, null, null);
            AppDomain domain = AppDomain.CreateDomain("ide", null, new AppDomainSetup { ApplicationBase = Bin });
            try
            {
                domain.DoCallBack(helper.GetCrossAppDomainDelegate());
            }
            finally
            {
                // Unloading in finally drops the domain even when the delegate throws.
                AppDomain.Unload(domain);
            }
            return (ArrayList)BuildEventHandlerBase.Result;
        }

        [Fact]
        public void TheIdeHelperHandsTheResultBackToTheAddin()
        {
            List<string> references = Settings("").ReferencedAssemblies;

            Assert.Empty(Errors(RunAsIde(references)));
            Assert.Equal(0, BuildEventHandlerBase.ErrorCount);

            references.Add(Path.Combine(Bin, "Nothing.dll"));
            // Single requires exactly one error, the one for the missing Nothing.dll.
            Assert.Contains("Nothing.dll' could not be found", Errors(RunAsIde(references)).Single().ErrorText);
            Assert.Equal(1, BuildEventHandlerBase.ErrorCount);

            Assert.True(VisualStudioIntegrationHelper.RemoveTempFiles());
            Assert.False(Directory.Exists(Path.GetTempPath() + "_ptil_" + System.Diagnostics.Process.GetCurrentProcess().Id));
        }
    }
}
