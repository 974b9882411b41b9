/*
 * Process-related helpers for the launcher: detecting other running copies, starting processes,
 * checking the executable's own name, reading the entry assembly's version, and finding where the
 * zenvonix URL protocol is registered. Single-instance detection has two routes. The instance
 * method relies on a named mutex created in the constructor, and only reports whether that mutex
 * already existed. The static overload scans running processes by name within the current session.
 * The mutex handle is kept for the object's lifetime and released by Dispose, so other instances
 * see it only while this object is alive.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;

namespace Zenvonix.Deployment.Launcher
{
    public class ProcessHelper : IProcessHelper, IDisposable
    {
        private readonly Mutex mutex;
        private readonly bool isFirstInstance;
        private const string registryKeyCurrentUser = @"HKEY_CURRENT_USER\SOFTWARE\Classes\zenvonix";
        private const string registryKeyClassesRoot = @"HKEY_CLASSES_ROOT\zenvonix";
        private const string registryValue = "URL Protocol";

        public ProcessHelper()
        {
            // The mutex is not owned by this instance. isFirstInstance is false when another
            // process already holds a handle to a mutex of this name. The name has no Global
            // prefix, so it is scoped to the session.
            mutex = new Mutex(false, "ZenvonixDeploymentLauncher", out isFirstInstance);
        }

        public bool AreMultipleInstancesRunning()
        {
            return !isFirstInstance;
        }

        /// <summary>
        /// Start throws if the process cannot be launched. The started Process is returned as
        /// IDisposable, and the caller must dispose it.
        /// </summary>
        public IDisposable CreateProcess(ProcessStartInfo startInfo)
        {
            Process process = new Process();
            process.StartInfo = startInfo;
            process.Start();

            return process;
        }

        public Process Start(string fileName)
        {
            // Process.Start may return null when no new process is started, for example when the
            // file is handed to an already running one.
            return Process.Start(fileName);
        }

        public static void CheckApplicationName(string exe)
        {
            Process currentProcess = Process.GetCurrentProcess();
            // ProcessName has no .exe extension, so exe must be passed without it.
            if (currentProcess.ProcessName != exe)
            {
                throw new UnexpectedProcessNameException("The binary has a different name than expected: '" + currentProcess.ProcessName + "'. It can only run with its proper name: '" + exe + "'");
            }
        }

        /// <summary>
        /// Returns whether other live processes of this name exist in the current session, together
        /// with the Id and SessionId of each one.
        /// </summary>
        public static (bool, List<(int, int)>) AreMultipleInstancesRunning(string processName)
        {
            var processes = Process.GetProcessesByName(processName);
            var otherProcesses = new List<Process>();
            Process me = Process.GetCurrentProcess();
            foreach (Process process in processes)
            {
                // Skips the current process and any process running in another user session.
                if (process.Id != me.Id && process.SessionId == me.SessionId)
                {
                    // There might be race conditions here, make sure the HasExited property is handled correctly
                    bool hasExited = false;
                    try
                    {
                        hasExited = process.HasExited;
                    }
                    catch (Exception)
                    {
                        // Most likely this has been thrown from Process.HasExited because the process is closed by new instance of our mutex, ignore
                    }

                    if (!hasExited)
                    {
                        otherProcesses.Add(process);
                    }
                }
            }

            // Id and SessionId are copied into plain tuples before the Process objects are
            // disposed below.
            var result = (otherProcesses.Count > 0, otherProcesses.ConvertAll(p => (p.Id, p.SessionId)));
            foreach (Process process in processes)
            {
                process.Dispose();
            }
            me.Dispose();
            return result;
        }

        public Version GetAssemblyVersion()
        {
            // Returns null when there is no entry assembly or no version.
            return Assembly.GetEntryAssembly()?.GetName()?.Version;
        }

        /// <summary>
        /// The per-user registration is checked first, so it wins when both exist. With the default
        /// of null, a missing key and a missing value both read as null.
        /// </summary>
        public LaunchLocation GetLaunchLocationFromRegistry()
        {
            var currentUserEntry = Registry.GetValue(registryKeyCurrentUser, registryValue, null);
            if (currentUserEntry != null)
            {
                return LaunchLocation.CurrentUser;
            }

            var machineEntry = Registry.GetValue(registryKeyClassesRoot, registryValue, null);
            if (machineEntry != null)
            {
                return LaunchLocation.Machine;
            }
            else
            {
                return LaunchLocation.None;
            }
        }

        public void Dispose()
        {
            mutex.Dispose();
        }
    }

    /// <summary>
    /// Thrown by CheckApplicationName when the running executable's name does not match the
    /// expected name.
    /// </summary>
    [Serializable]
    public class UnexpectedProcessNameException : Exception
    {
        public UnexpectedProcessNameException() { }
        public UnexpectedProcessNameException(string message) : base(message) { }
        public UnexpectedProcessNameException(string message, Exception innerException) : base(message, innerException) { }
    }
}
