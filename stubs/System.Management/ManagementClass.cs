// Stand-in for WMI (System.Management), which Mono does not implement: Win32_Process instances
// are the running processes, each with the image file name that Windows would give as "Name".
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace System.Management
{
    public class ManagementClass : IDisposable
    {
        public ManagementClass(string sPath)
        {
        }

        public void Dispose()
        {
        }

        public ManagementObjectCollection GetInstances()
        {
            ManagementObjectCollection instances = new ManagementObjectCollection();
            foreach (Process process in Process.GetProcesses())
            {
                try
                {
                    instances.Add(new ManagementObject(GetImageName(process)));
                }
                catch (Exception)
                {
                    // the process ended while it was listed
                }
            }
            return instances;
        }

        /// <summary>
        /// A program that Mono runs is named by the first ".exe" on its command line, not "mono".
        /// </summary>
        private static string GetImageName(Process process)
        {
            foreach (string sArg in File.ReadAllText("/proc/" + process.Id + "/cmdline").Split('\0'))
            {
                if (sArg.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    return Path.GetFileName(sArg);
                }
            }
            return process.ProcessName;
        }
    }

    public class ManagementObjectCollection : List<ManagementObject>, IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class ManagementObject
    {
        private string _sName;

        internal ManagementObject(string sName)
        {
            _sName = sName;
        }

        public object this[string sProperty]
        {
            get { return sProperty == "Name" ? _sName : null; }
        }
    }
}
