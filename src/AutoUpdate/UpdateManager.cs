/*
 * Runs an application update described by command-line arguments: a versions file, the application
 * path, the target version and an optional key. A worker thread parses the files to update and
 * downloads each one to a local staging folder. It then waits until the application and the listed
 * executables have stopped running, copies the staged files beside the application and starts it
 * again. Status, progress and the error flag are shared between the worker and callers under one
 * mutex. Once the error flag is set, each remaining loop stops at its next check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using System.IO;
using SharedCore.AutoUpdate;
using System.Management;
using System.Net;


namespace AutoUpdate
{
    internal class UpdateManager
    {
        #region Events

        /// <summary>
        /// These events are raised on whichever thread calls the matching On* method, which is
        /// mostly the worker thread. Cancel raises ErrorEncounterd on the caller's thread. An
        /// exception thrown by a handler is caught and written to the console.
        /// </summary>
        public event AutoUpdateEvent StatusChanged;
        public event AutoUpdateEvent ErrorEncounterd;
        public event AutoUpdateEvent Finished;

        #endregion

        #region PublicProperties

        public int PercentComplete
        {
            get
            {
                int nComplete = 0;

                _Guard.WaitOne();
                // The total is zero until the worker has parsed the file list, so this guard
                // avoids dividing by zero.
                if (_nTotalSteps == 0)
                {
                    nComplete = 0;
                }
                else
                {
                    // For example, 3 of 8 steps gives 0.375 * 100 = 37.5, and the int cast
                    // truncates it to 37.
                    nComplete = (int)(((double)_nStepsComplete / _nTotalSteps) * 100);
                }
                _Guard.ReleaseMutex();

                return nComplete;
            }

        }

        public string Status
        {
            get
            {
                _Guard.WaitOne();
                String s = _sStatus;
                _Guard.ReleaseMutex();
                return s;
            }
        }

        public string Error
        {
            get
            {
                _Guard.WaitOne();
                String s = _sErrorMessage;
                _Guard.ReleaseMutex();
                return s;
            }
            set
            {
                _Guard.WaitOne();
                _sErrorMessage = value;
                _Guard.ReleaseMutex();
            }
        }

        public bool InError
        {
            get
            {
                _Guard.WaitOne();
                bool b = _bInError;
                _Guard.ReleaseMutex();
                return b;
            }
        }

        #endregion

        #region PublicMethods

        /// <summary>
        /// This only sets the shared error flag. The worker notices it at its next check: the
        /// download and copy loops stop, and the process wait loop exits.
        /// </summary>
        public void Cancel()
        {
            Error = "Operation Canceled.";
            SetError(true);
        }

        #endregion

        #region PrivateMembers

        private String _sVersionsFile = "";
        private String _sApp = "";
        private String _sNewVersion = "";
        private String _sErrorMessage = "";
        /// <summary>
        /// This is the default key given to the parser when no fifth command-line argument is
        /// supplied.
        /// </summary>
        private String _sKey = "Packages";

        private bool _bInError = false;

        /// <summary>
        /// This is twice the number of files to update, because each file has a download step and a
        /// copy step.
        /// </summary>
        private int _nTotalSteps = 0;
        private int _nStepsComplete = 0;
        private string _sStatus = "";

        private List<UpdateItem> _Files = null;
        private Thread _Worker = null;

        /// <summary>
        /// This mutex guards the fields that both the worker thread and callers of the public
        /// members read or write.
        /// </summary>
        private Mutex _Guard = new Mutex();
        #endregion

        #region Constructor
        public UpdateManager()
        {
            string[] sCommandLineArgs = Environment.GetCommandLineArgs();
            // Environment.GetCommandLineArgs puts the program path at index 0, so three real
            // arguments need a length of at least four. With fewer, the manager is left in the
            // error state and the paths stay empty.
            if (sCommandLineArgs.Length < 4)
            {
                _bInError = true;
                _sErrorMessage = "Invalid Command Line Parameters.";
                return;
            }

            _sVersionsFile = sCommandLineArgs[1];
            _sApp = sCommandLineArgs[2];
            _sNewVersion = sCommandLineArgs[3];

            if (sCommandLineArgs.Length > 4)
            {
                _sKey = sCommandLineArgs[4];
            }

            SetStatus("Beginning Update.");
        }
        #endregion

        #region PrivateMethods
        /// <summary>
        /// This does not raise StatusChanged; callers call OnStatusChanged themselves when
        /// listeners should be told.
        /// </summary>
        private void SetStatus(String s)
        {
            _Guard.WaitOne();
            _sStatus = s;
            _Guard.ReleaseMutex();
        }

        /// <summary>
        /// The event is raised after the lock is released, so handlers run outside the guarded
        /// section.
        /// </summary>
        private void SetError(bool bError)
        {
            _Guard.WaitOne();
            _bInError = bError;
            _Guard.ReleaseMutex();
            OnError();
        }
        #endregion

        #region EventHandlers

        private void OnStatusChanged()
        {
            try
            {
                if (StatusChanged != null)
                {
                    StatusChanged();
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e.Message);
            }
        }

        private void OnError()
        {
            try
            {
                if (ErrorEncounterd != null)
                {
                    ErrorEncounterd();
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e.Message);
            }
        }

        private void OnFinished()
        {
            try
            {
                if (Finished != null)
                {
                    Finished();
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e.Message);
            }
        }
        #endregion

        #region PublicMethods
        public void StartUpdate()
        {
            _Guard.WaitOne();
            // A new worker starts only if none exists or the previous one has ended. Holding the
            // mutex stops two concurrent calls from both starting a thread.
            if (_Worker == null || _Worker.IsAlive == false)
            {
                _Worker = new Thread(UpdateThread);
                _Worker.Start();
            }
            _Guard.ReleaseMutex();
        }
        #endregion


        #region UpdateSteps
        /// <summary>
        /// The steps run in order: parse, set the step totals, download, wait for processes to
        /// exit, copy, then report completion and relaunch. Copying needs the wait first, because
        /// running executables hold their files.
        /// </summary>
        private void UpdateThread()
        {
            VersionsFileParser parser = new VersionsFileParser(_sVersionsFile, _sApp, _sKey);
            parser.ParseFiles(_sNewVersion);

            _Guard.WaitOne();
            _nTotalSteps = parser.FilesToUpdate.Count * 2; //double steps, one to download, one to copy each file
            _nStepsComplete = 0;
            _Guard.ReleaseMutex();

            _Files = parser.FilesToUpdate;
            parser = null;

            // This wait still runs after a download failure, but its loop exits at once because it
            // checks InError.
            DownloadFiles();
            WaitForProcess();
            if (!InError)
            {
                CopyNewFiles();
            }

            if (!InError)
            {
                SetStatus("Update Complete.");
                OnFinished();
                // This relaunches the updated application from the path given on the command line.
                Process.Start(_sApp);
            }
        }

        private void DownloadFiles()
        {
            // The InError check stops the loop at the first failed download or after Cancel.
            for (int i = 0; i < _Files.Count && InError == false; i++)
            {
                // The remote and local paths share a layout. For example, DownloadSource
                // "\\srv\pkg", InstallLocation "bin" and Filename "a.dll" give
                // "\\srv\pkg\bin\a.dll", and LocalSource is combined the same way.
                String sRemotePath = System.IO.Path.Combine(_Files[i].DownloadSource, _Files[i].InstallLocation);
                String sRemoteFile = System.IO.Path.Combine(sRemotePath, _Files[i].Filename);

                String sLocalPath = System.IO.Path.Combine(_Files[i].LocalSource, _Files[i].InstallLocation);
                String sLocalFile = System.IO.Path.Combine(sLocalPath, _Files[i].Filename); //temporary download location

                SetStatus("Download: " + _Files[i].Filename);
                OnStatusChanged();
                EnsureDirectoryExists(sLocalPath);

                if (DownloadFile(sRemoteFile, sLocalFile) == true)
                {
                    IncrementStep();
                    OnStatusChanged();
                }
                else
                {
                    SetStatus("Error downloading file: " + sRemoteFile);
                    _sErrorMessage = "Error downloading file: " + sRemoteFile;
                    SetError(true);
                }
            }
        }

        private void EnsureDirectoryExists(String sDir)
        {
            // Each missing level is created from the root down. For example, "C:\a\b" has the root
            // "C:\" and the segments "C:", "a" and "b". The segment "C:" is skipped because it
            // contains a colon, then "C:\a" and "C:\a\b" are created.
            if (!Directory.Exists(sDir))
            {
                String sRoot = Path.GetPathRoot(sDir);
                String[] sPath = sDir.Split(new char[] { '\\', '/' });

                for (int i = 0; i < sPath.Length; i++)
                {
                    if (!sPath[i].Contains(':'))
                    {
                        sRoot = Path.Combine(sRoot, sPath[i]);
                        if (!Directory.Exists(sRoot))
                        {
                            Directory.CreateDirectory(sRoot);
                        }
                    }
                }
            }
        }
        
        private bool DownloadFile(String sRemote, String sLocal)
        {
            bool bRet = false;

            try
            {
                // A staged copy left from an earlier run is made writable and deleted, because
                // File.Copy in the file-server path does not overwrite.
                if (File.Exists(sLocal))
                {
                    File.SetAttributes(sLocal, FileAttributes.Normal);
                    File.Delete(sLocal);
                }

                // Any source containing "HTTP" anywhere, in any case, goes to WebClient; this
                // includes HTTPS. Every other source is treated as a file path.
                if (sRemote.ToUpper().Contains("HTTP"))
                {
                    bRet = DownloadFromWebserver(sRemote, sLocal);
                }
                else
                {
                    bRet = DownloadFromFileserver(sRemote, sLocal);
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e.Message);
                bRet = false;
            }

            return bRet;
        }

        private bool DownloadFromFileserver(String sSource, String sDest)
        {
            bool bRet = false;

            try
            {
                // A missing source returns false without throwing, so the caller reports it as a
                // download error.
                if (File.Exists(sSource))
                {
                    File.Copy(sSource, sDest);
                    bRet = true;
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e.Message);
                bRet = false;
            }

            return bRet;
        }

        private bool DownloadFromWebserver(String sSource, String sDest)
        {
            // This starts as true and becomes false only when WebClient throws.
            bool bRet = true;

            try
            {
                using (WebClient client = new WebClient())
                {
                    client.DownloadFile(new Uri(sSource), sDest);
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e.Message);
                bRet = false;
            }

            return bRet;
        }

        private void WaitForProcess()
        {
            // The application itself is always waited for. The loop below adds each .exe item of
            // type Dependant or PrimaryExe, matched by its file name alone.
            WaitForProcess(_sApp);
            foreach (UpdateItem item in _Files)
            {
                String sExt = Path.GetExtension(item.Filename).ToLower();
                if (sExt == ".exe")
                {
                    if (item.Filetype == UpdateItemTypes.Dependant ||
                        item.Filetype == UpdateItemTypes.PrimaryExe)
                    {
                        WaitForProcess(item.Filename);
                    }
                }
            }
        }

        private void WaitForProcess(String sProcessName)
        {
            bool bRunning = true;
            String sName = System.IO.Path.GetFileName(sProcessName).ToLower();

            SetStatus("Waiting for " + sProcessName + " process to stop.");
            
            // The loop polls the WMI Win32_Process instances every 500 ms and compares names
            // case-insensitively. It ends when no instance matches, or when the error flag is set,
            // for example by Cancel.
            while (InError == false && bRunning != false)
            {
                // This is reset on every pass, so it stays true only if the process appears in the
                // current snapshot.
                bRunning = false;
                using (ManagementClass processClass = new ManagementClass("Win32_Process"))
                using (ManagementObjectCollection instances = processClass.GetInstances())
                {
                    foreach (ManagementObject instance in instances)
                    {
                        String name = (String)instance["Name"];
                        if (name.ToLower() == sName)
                        {
                            bRunning = true;
                        }
                    }
                }

                if (bRunning)
                {
                    OnStatusChanged();
                    System.Threading.Thread.Sleep(500);
                }
            }
        }

        private void CopyNewFiles()
        {
            for (int i = 0; i < _Files.Count && InError == false; i++)
            {
                String sLocalSource = System.IO.Path.Combine(_Files[i].LocalSource, _Files[i].InstallLocation);
                String sLocalFile = System.IO.Path.Combine(sLocalSource, _Files[i].Filename);

                // The destination is the folder that holds the application, plus the item's
                // InstallLocation.
                String sDestPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(_sApp), _Files[i].InstallLocation);
                String sDestFile = System.IO.Path.Combine(sDestPath, _Files[i].Filename);

                SetStatus("Copying: " + _Files[i].Filename);
                OnStatusChanged();
                try
                {
                    EnsureDirectoryExists(System.IO.Path.GetDirectoryName(sDestFile));
                    // The installed file is removed only when a staged replacement exists. If the
                    // file is still present after deletion, that counts as an error.
                    if (File.Exists(sLocalFile) && File.Exists(sDestFile))
                    {
                        File.SetAttributes(sDestFile, FileAttributes.Normal);
                        File.Delete(sDestFile);
                        if (File.Exists(sDestFile))
                        {
                            Error = "Failed to remove file: " + sDestFile;
                            SetError(true);
                        }
                    }

                    // File.Copy here does not overwrite, so the copy is attempted only once the
                    // destination is gone.
                    if (!File.Exists(sDestFile))
                    {
                        if (File.Exists(sLocalFile))
                        {
                            File.Copy(sLocalFile, sDestFile);
                        }
                    }
                }
                catch (Exception e)
                {
                    System.Console.WriteLine(e.Message);
                    Error = "Failed to update file: " + sDestFile;
                    SetError(true);
                }

                // This final check also catches the case where neither the staged file nor an
                // installed copy existed.
                if (!File.Exists(sDestFile))
                {
                    Error = "Failed to update file: " + sDestFile;
                    SetError(true);
                }

                // The step is counted even after a failure; the loop condition then stops at the
                // next file.
                IncrementStep();
                OnStatusChanged();
            }
        }

        private void IncrementStep()
        {
            _Guard.WaitOne();
            _nStepsComplete++;
            // This clamp keeps PercentComplete from going above 100.
            if (_nStepsComplete > _nTotalSteps)
            {
                _nStepsComplete = _nTotalSteps;
            }
            _Guard.ReleaseMutex();
        }
        #endregion
    }
}
