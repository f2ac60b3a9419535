/*
 * Checks which entries VersionsFileParser lists. The package is chosen by element name and
 * version. Unchanged installed files are left out, while changed and missing ones are listed with
 * their roles. A missing versions file leaves the list empty.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace AutoUpdate.Tests
{
    public class VersionsFileParserTests
    {
        [Fact]
        public void KeyAndVersionPickThePackage()
        {
            string sDir = Packages.NewFolder();
            // Only the last package matches both key and version: the first has the wrong version
            // and Beta has the wrong element name.
            string sVersions = Packages.WriteVersions(sDir,
                "<Packages Version=\"1.1.0.0\">" + Packages.Entry("Dependant", Packages.WriteFile(Path.Combine(sDir, "Old.txt"), "old"), "", sDir) + "</Packages>" +
                "<Beta Version=\"1.2.0.0\">" + Packages.Entry("Dependant", Packages.WriteFile(Path.Combine(sDir, "Beta.txt"), "beta"), "", sDir) + "</Beta>" +
                "<Packages Version=\"1.2.0.0\">" + Packages.Entry("Dependant", Packages.WriteFile(Path.Combine(sDir, "New.txt"), "new"), "", sDir) + "</Packages>");

            // Installed copies are looked up under sDir/app, the app's folder.
            VersionsFileParser parser = new VersionsFileParser(sVersions, Path.Combine(sDir, "app", "App.exe"), "Packages");
            parser.ParseFiles("1.2.0.0");

            Assert.Equal(new[] { "New.txt" }, parser.FilesToUpdate.Select(item => item.Filename));
        }

        [Fact]
        public void UnchangedFilesAreLeftOutChangedAndMissingOnesListed()
        {
            string sDir = Packages.NewFolder();
            // Same.txt is installed under data with the same content, so it is left out;
            // Changed.txt differs ("old" against "new"), and Missing.txt has no installed copy.
            Packages.WriteFile(Path.Combine(sDir, "app", "data", "Same.txt"), "same");
            Packages.WriteFile(Path.Combine(sDir, "app", "Changed.txt"), "old");
            string sVersions = Packages.WriteVersions(sDir, "<Packages Version=\"1.2.0.0\">" +
                Packages.Entry("Dependant", Packages.WriteFile(Path.Combine(sDir, "build", "Same.txt"), "same"), "data", sDir) +
                Packages.Entry("MasterXML", Packages.WriteFile(Path.Combine(sDir, "build", "Changed.txt"), "new"), "", sDir) +
                Packages.Entry("UpdaterExe", Packages.WriteFile(Path.Combine(sDir, "build", "Missing.txt"), "missing"), "data", sDir) +
                "</Packages>");

            VersionsFileParser parser = new VersionsFileParser(sVersions, Path.Combine(sDir, "app", "App.exe"), "Packages");
            parser.ParseFiles("1.2.0.0");

            // The list follows the order of the versions file, and each role's element name comes
            // back as the Filetype.
            Assert.Equal(new[] { "Changed.txt MasterXML", "Missing.txt UpdaterExe" }, parser.FilesToUpdate.Select(item => item.Filename + " " + item.Filetype));
            // Every listed item is set to download into the AutoUpdate folder under the temp path.
            Assert.All(parser.FilesToUpdate, item => Assert.Equal(Path.Combine(Path.GetTempPath(), "AutoUpdate"), item.LocalSource));
        }

        [Fact]
        public void MissingVersionsFileLeavesTheListEmpty()
        {
            // The folder is new and empty, so the versions file does not exist and the parser's
            // exception is caught inside ParseFiles.
            VersionsFileParser parser = new VersionsFileParser(Path.Combine(Packages.NewFolder(), "versions.xml"), "App.exe", "Packages");
            parser.ParseFiles("1.2.0.0");

            Assert.Empty(parser.FilesToUpdate);
        }
    }
}
