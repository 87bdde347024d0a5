/*
 * Runs the enhancer over a fresh copy of the model with one mapping source enabled at a time, and
 * checks that it reports no errors and that probing the result gives the fixture's tracked log.
 * NewEnhancerSettings turns a source string into flags by substring, so one string can switch on
 * several sources; the duplicate test uses this to map Customer twice. The last test validates a
 * copy whose notes field is renamed.
 */
using System.Linq;
using Telerik.OpenAccess.Sdk.Enhancer;
using Xunit;
using static OpenAccessEnhancer.Tests.EnhancerFixture;

namespace OpenAccessEnhancer.Tests
{
    public class MappingTests
    {
        private static EnhancerSettings NewEnhancerSettings(string model, string source)
        {
            EnhancerSettings settings = Settings(model);
            settings.NewEnhancer = true;
            // These are substring checks, so "attributes fluent" sets both flags.
            settings.AttributeMapping = source.Contains("attributes");
            settings.FluentMapping = source.Contains("fluent");
            if (source.Contains("xml"))
            {
                settings.XmlMappingFiles.Add(System.IO.Path.Combine(Bin, "customer-mapping.xml"));
            }
            return settings;
        }

        [Theory]
        [InlineData("attributes")]
        [InlineData("fluent")]
        [InlineData("xml")]
        public void EachMappingSourceTracksTheMappedFieldsOnly(string source)
        {
            string model = CopyModel();

            Assert.Empty(Errors(Enhancer.Run(NewEnhancerSettings(model, source))));
            Assert.Equal(TrackedLog, Probe(model));
        }

        [Fact]
        public void ATypeMappedByTwoSourcesIsAnError()
        {
            Assert.StartsWith("Duplicated Metadata entries found for type Model.Customer.",
                Errors(Enhancer.Run(NewEnhancerSettings(CopyModel(), "attributes fluent"))).Single().ErrorText);
        }

        [Fact]
        public void ValidateMappingReportsAMappedMemberThatIsNoField()
        {
            string renamed = CopyModel(m => m.GetType("Model.Customer").Fields.Single(f => f.Name == "notes").Name = "remarks");

            // The unchanged model is the baseline: it must validate with no errors, so the single
            // message below comes from the rename alone.
            Assert.Empty(Errors(ValidateMapping.Run(Settings(CopyModel()))));
            Assert.Equal(new[] { "The member 'notes' is no field of type 'Model.Customer'." },
                Errors(ValidateMapping.Run(Settings(renamed))).Select(e => e.ErrorText));
        }
    }
}
