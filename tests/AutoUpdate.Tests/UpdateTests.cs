/*
 * Runs the built AutoUpdate.exe under mono as a child process against temporary folders. A local
 * HttpListener serves one file over HTTP, while the other files come from a local folder. The
 * first test checks that changed and new files are installed and that the application is started
 * again. The second makes one target file immutable and expects the updater to report an error and
 * keep its window open.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace AutoUpdate.Tests
{
    public class UpdateTests
    {
        [Fact]
        public void UpdateReplacesChangedFilesAddsNewOnesAndRestartsTheApp()
        {
            string sDir = Packages.NewFolder();
            // The apps are shell scripts, so launching "App.exe" actually runs something.
            string sApp = WriteScript(Path.Combine(sDir, "app", "App.exe"), "echo old");
            string sSame = Packages.WriteFile(Path.Combine(sDir, "app", "Same.txt"), "same");
            // When started, the new app writes a marker next to itself; the marker proves the
            // restart.
            string sNewApp = WriteScript(Path.Combine(sDir, "source", "App.exe"), "echo started > \"$(dirname \"$0\")/marker\"");
            // The unique folder name doubles as the install subfolder, so the plugin is served
            // from web/<guid>/Plugin.dll and installed to app/<guid>/Plugin.dll.
            string sBin = Path.GetFileName(sDir);
            string sPlugin = Packages.WriteFile(Path.Combine(sDir, "web", sBin, "Plugin.dll"), "plugin");

            // Binding to port 0 lets the system pick a free port; the port is released so
            // HttpListener can take it.
            TcpListener port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            string sUrl = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
            port.Stop();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(sUrl);
            listener.Start();
            // Only one BeginGetContext is posted, so exactly one request, the plugin's, is
            // answered.
            listener.BeginGetContext(result => Serve(listener, result, Path.Combine(sDir, "web")), null);

            // Same.txt's entry is made from the installed file itself, so its hash matches and the
            // parser leaves it out.
            string sVersions = Packages.WriteVersions(sDir, "<Packages Version=\"1.2.0.0\">" +
                Packages.Entry("PrimaryExe", sNewApp, "", Path.Combine(sDir, "source")) +
                Packages.Entry("Dependant", sPlugin, sBin, sUrl) +
                Packages.Entry("Dependant", sSame, "", Path.Combine(sDir, "source")) +
                "</Packages>");

            Process update = StartUpdate(sVersions, sApp);
            // The process is killed after 60 seconds so a hung updater does not outlive the test.
            bool bExited = update.WaitForExit(60000);
            if (!bExited)
            {
                update.Kill();
            }
            listener.Close();

            Assert.True(bExited, "the update did not finish");
            Assert.Equal(File.ReadAllText(sNewApp), File.ReadAllText(sApp));
            Assert.Equal("plugin", File.ReadAllText(Path.Combine(sDir, "app", sBin, "Plugin.dll")));
            Assert.Equal("same", File.ReadAllText(sSame));
            string sMarker = Path.Combine(sDir, "app", "marker");
            // The restart is not awaited, so the test polls for the marker up to 100 times at 100
            // ms each, about 10 seconds.
            for (int i = 0; i < 100 && !File.Exists(sMarker); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(File.Exists(sMarker), "the app was not started again");
        }

        [Fact]
        public void ProtectedDestinationIsReportedAndTheWindowStays()
        {
            string sDir = Packages.NewFolder();
            string sApp = WriteScript(Path.Combine(sDir, "app", "App.exe"), "echo old");
            string sProtected = Packages.WriteFile(Path.Combine(sDir, "app", "Plugin.dll"), "old");
            string sVersions = Packages.WriteVersions(sDir, "<Packages Version=\"1.2.0.0\">" +
                Packages.Entry("Dependant", Packages.WriteFile(Path.Combine(sDir, "source", "Plugin.dll"), "new"), "", Path.Combine(sDir, "source")) +
                "</Packages>");

            // chattr +i makes the file immutable, so replacing it fails; this needs a Linux file
            // system and enough privileges.
            Process.Start("chattr", "+i \"" + sProtected + "\"").WaitForExit();
            Process update = StartUpdate(sVersions, sApp);
            // The test takes the first line on the updater's standard output as its error report.
            Task<string> error = update.StandardOutput.ReadLineAsync();
            bool bReported = error.Wait(60000) && error.Result != null;
            // The updater must still be running, since the window stays open to show the error.
            bool bRunning = !update.HasExited;
            if (bRunning)
            {
                update.Kill();
            }
            // The flag is cleared again so the file can be read and the folder deleted later.
            Process.Start("chattr", "-i \"" + sProtected + "\"").WaitForExit();

            Assert.True(bReported, "no error was reported");
            Assert.True(bRunning, "the updater ended instead of showing the error");
            Assert.Equal("old", File.ReadAllText(sProtected));
        }

        private static Process StartUpdate(string sVersions, string sApp)
        {
            // The arguments are the versions file, the app path and the version; standard output
            // is redirected so the error test can read it.
            return Process.Start(new ProcessStartInfo("mono",
                "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AutoUpdate.exe") + "\" \"" + sVersions + "\" \"" + sApp + "\" 1.2.0.0") { UseShellExecute = false, RedirectStandardOutput = true });
        }

        private static string WriteScript(string sPath, string sCommand)
        {
            Packages.WriteFile(sPath, "#!/bin/sh\n" + sCommand + "\n");
            // chmod +x makes the script executable.
            Process.Start("chmod", "+x \"" + sPath + "\"").WaitForExit();
            return sPath;
        }

        private static void Serve(HttpListener listener, IAsyncResult result, string sRoot)
        {
            try
            {
                HttpListenerContext context = listener.EndGetContext(result);
                // The URL path maps onto the served folder; for example, "/<guid>/Plugin.dll"
                // reads web/<guid>/Plugin.dll.
                byte[] data = File.ReadAllBytes(Path.Combine(sRoot, context.Request.Url.AbsolutePath.TrimStart('/')));
                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.Close();
            }
            catch (Exception e)
            {
                // Errors, including EndGetContext failing after the listener is closed, are only
                // printed.
                Console.WriteLine(e.Message);
            }
        }
    }
}
