/*
 * Checks that App.xaml merges exactly one dictionary by its Source attribute, that the dictionary
 * is Languages/en-US.xaml, and that it defines six fixed resource keys. Paths are built from this
 * source file's folder, so the test reads the app's XAML files rather than build output.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Xunit;

namespace RegistryScanner.Tests
{
    public class LanguageTests
    {
        [Fact]
        public void AppMergesTheEnglishDictionaryWithEveryKeyTheWindowsLookUp()
        {
            XNamespace presentation = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
            XNamespace xaml = "http://schemas.microsoft.com/winfx/2006/xaml";
            string project = Path.Combine(TestFolder(), "..", "..", "src", "Windows-Registry-Explorer", "Windows-Registry-Explorer");

            // Single throws when no dictionary, or more than one, has a Source, so a second merged
            // source fails the test.
            string source = XDocument.Load(Path.Combine(project, "App.xaml"))
                .Descendants(presentation + "ResourceDictionary")
                .Select(d => (string)d.Attribute("Source")).Single(s => s != null);
            Assert.Equal("Languages/en-US.xaml", source);

            // Elements without an x:Key add a null entry, which HashSet accepts.
            var keys = new HashSet<string>(XDocument.Load(Path.Combine(project, source)).Root.Elements()
                .Select(e => (string)e.Attribute(xaml + "Key")));
            // Subset passes when all six keys are present; extra keys do not matter.
            Assert.Subset(keys, new HashSet<string> { "saveDialogDescription", "btnPause.Text", "btnResume.Text",
                "removeKeysQuestion", "backupKeysQuestion", "optionsError" });
        }

        /// <summary>
        /// The compiler fills in this file's path, so tests/RegistryScanner.Tests plus two ".."
        /// reaches the repository root.
        /// </summary>
        private static string TestFolder([CallerFilePath] string file = null) => Path.GetDirectoryName(file);
    }
}
