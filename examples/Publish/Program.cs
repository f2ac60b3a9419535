/*
 * Builds a publish folder and its versions file from a build folder. Every file under the build
 * folder, at any depth, becomes an UpdateItem that is copied to the publish folder and added as
 * one entry inside a single Packages element carrying the given version. The file whose name
 * equals the fourth argument is marked as the primary exe, and every other file as a dependant.
 */
using System;
using System.IO;
using System.Text;
using SharedCore;
using SharedCore.AutoUpdate;

namespace Publish
{
    /// <summary>
    /// Publish.exe build-folder publish-folder version primary-exe-name [download-source]
    /// </summary>
    internal static class Program
    {
        static void Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.WriteLine("Usage: Publish.exe <build folder> <publish folder> <version> <primary exe name> [download source]");
                return;
            }

            // The trailing slashes are trimmed and one separator is added back, so "C:\build\" and
            // "C:\build" give the same root.
            String sRoot = args[0].TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            StringBuilder sb = new StringBuilder();
            sb.Append("<Versions><Packages Version=\"").Append(args[2]).Append("\">");

            foreach (String sFile in Directory.GetFiles(sRoot, "*", SearchOption.AllDirectories))
            {
                UpdateItem item = new UpdateItem(sFile);
                item.UpdateRoot(sRoot);
                item.Filetype = item.Filename == args[3] ? UpdateItemTypes.PrimaryExe : UpdateItemTypes.Dependant;
                item.CopyDestination = args[1];
                // Without a fifth argument, clients are told to download from the publish folder
                // itself.
                item.DownloadSource = args.Length > 4 ? args[4] : args[1];
                item.CopyToDestination();

                sb.Append(item.CreateXMLEntry(item.Filetype.ToString()));
                Console.WriteLine(item.Filetype.ToDescription() + "\t" + item.InstallLocation + "\t" + item.Filename);
            }

            sb.Append("</Packages></Versions>");
            // The versions file is written only after the whole loop has run, so an exception in
            // any copy leaves no versions file.
            File.WriteAllText(Path.Combine(args[1], "versions.xml"), sb.ToString());
        }
    }
}
