/*
 * Checks UpdateItem in three areas. Its Filetype converter offers readable names and maps them
 * back to enum values. Its XML entries read back through the XPath constructor. CopyToDestination
 * replaces files under the install location and refuses to write outside the destination.
 */
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml.XPath;
using SharedCore.AutoUpdate;
using Xunit;

namespace AutoUpdate.Tests
{
    public class UpdateItemTests
    {
        [Fact]
        public void ConverterOffersDescriptionsAndMapsAChoiceBack()
        {
            UpdateItem item = new UpdateItem();
            // The converter is taken through TypeDescriptor, as a property grid would get it.
            PropertyDescriptor property = TypeDescriptor.GetProperties(item)["Filetype"];

            // The expected list also fixes the order in which the descriptions are offered.
            Assert.Equal(new[] { "Primary EXE", "Master XML", "Update App", "Dependant" }, property.Converter.GetStandardValues().Cast<string>());
            property.SetValue(item, property.Converter.ConvertFrom("Primary EXE"));
            Assert.Equal(UpdateItemTypes.PrimaryExe, item.Filetype);
        }

        [Fact]
        public void XmlEntryReadsBackAndDropsLeadingBackslash()
        {
            UpdateItem item = new UpdateItem();
            item.Filename = "App.exe";
            item.CurrentVersion = "1.2.0.0";
            item.Hash = "A9F0";
            item.DownloadSource = "http://localhost/1.2.0.0";
            // The Replace puts "\bin" at the start of the install location element, so the
            // read-back test covers a leading backslash.
            string sXml = item.CreateXMLEntry("PrimaryExe").Replace("<InstallLocation>", "<InstallLocation>\\bin");

            // The entry is a single element named after its role, so "/PrimaryExe" selects it as
            // the document root.
            UpdateItem read = new UpdateItem(new XPathDocument(new StringReader(sXml)).CreateNavigator().SelectSingleNode("/PrimaryExe"));

            Assert.Equal(new[] { "App.exe", "1.2.0.0", "A9F0", "bin", "http://localhost/1.2.0.0" },
                new[] { read.Filename, read.CurrentVersion, read.Hash, read.InstallLocation, read.DownloadSource });
        }

        [Fact]
        public void CopyToDestinationReplacesUnderInstallLocationAndStaysInside()
        {
            string sDir = Packages.NewFolder();
            UpdateItem item = new UpdateItem(Packages.WriteFile(Path.Combine(sDir, "build", "a.txt"), "new"));
            item.CopyDestination = Path.Combine(sDir, "publish");
            item.InstallLocation = "bin";
            string sCopy = Packages.WriteFile(Path.Combine(sDir, "publish", "bin", "a.txt"), "old");

            Assert.True(item.CopyToDestination());
            Assert.Equal("new", File.ReadAllText(sCopy));

            // "../outside" resolves beside the publish folder; the copy must return false and
            // create nothing there.
            item.InstallLocation = Path.Combine("..", "outside");
            Assert.False(item.CopyToDestination());
            Assert.False(Directory.Exists(Path.Combine(sDir, "outside")));
        }
    }
}
