/*
 * Writes the folders, files and versions files that the tests update from.
 */
using System;
using System.IO;
using SharedCore.AutoUpdate;

namespace AutoUpdate.Tests
{
    /// <summary>
    /// Writes the folders, files and versions files that the tests update from.
    /// </summary>
    internal static class Packages
    {
        public static string NewFolder()
        {
            // A new GUID-named folder under the temp path is created on each call, so no two tests
            // share files.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        }

        public static string WriteFile(string sPath, string sText)
        {
            // Missing parent folders are created first, so a path nested in new folders can be
            // written.
            Directory.CreateDirectory(Path.GetDirectoryName(sPath));
            File.WriteAllText(sPath, sText);
            return sPath;
        }

        public static string Entry(string sRole, string sFile, string sInstallLocation, string sDownloadSource)
        {
            UpdateItem item = new UpdateItem(sFile);
            item.InstallLocation = sInstallLocation;
            item.DownloadSource = sDownloadSource;
            // The entry is built from the file at sFile through UpdateItem, with the install
            // location and download source replaced; the role becomes the element name.
            return item.CreateXMLEntry(sRole);
        }

        public static string WriteVersions(string sFolder, string sPackages)
        {
            return WriteFile(Path.Combine(sFolder, "versions.xml"), "<Versions>" + sPackages + "</Versions>");
        }
    }
}
