/*
 * Checks that the compiled generic theme names Rating's four part buttons, by pulling its BAML out
 * of the assembly's g.resources.
 */
using System.Collections;
using System.IO;
using System.Resources;
using System.Text;
using TORBETOR.Logging;
using Xunit;

namespace TORBETOR.Controls.Tests
{
    public class ThemeTests
    {
        [Fact]
        public void GenericThemeNamesTheFourRatingParts()
        {
            string baml = null;
            var assembly = typeof(LoggingManager).Assembly;
            using (var reader = new ResourceReader(assembly.GetManifestResourceStream("TORBETOR.Controls.g.resources")))
            {
                foreach (DictionaryEntry entry in reader)
                {
                    // Keys in g.resources are the lower-cased paths of compiled XAML, with .xaml
                    // turned into .baml.
                    if ((string)entry.Key == "themes/generic.baml")
                    {
                        var bytes = new MemoryStream();
                        ((Stream)entry.Value).CopyTo(bytes);
                        // BAML is binary; decoding it as UTF-8 only lets Contains find the
                        // part-name strings in it.
                        baml = Encoding.UTF8.GetString(bytes.ToArray());
                    }
                }
            }

            Assert.NotNull(baml);
            Assert.Contains("PART_ToggleButton1", baml);
            Assert.Contains("PART_ToggleButton2", baml);
            Assert.Contains("PART_ToggleButton3", baml);
            Assert.Contains("PART_ZeroButton", baml);
        }
    }
}
