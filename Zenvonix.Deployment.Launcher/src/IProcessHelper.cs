using System;
using System.Diagnostics;

namespace Zenvonix.Deployment.Launcher
{
    public interface IProcessHelper
    {
        /// <summary>
        /// True when another launcher was already running when this one started.
        /// </summary>
        bool AreMultipleInstancesRunning();

        /// <summary>
        /// Starts the process; the caller disposes what is returned.
        /// </summary>
        IDisposable CreateProcess(ProcessStartInfo startInfo);

        Version GetAssemblyVersion();
    }

    /// <summary>
    /// Where the zenvonix: link is registered.
    /// </summary>
    public enum LaunchLocation
    {
        None,
        CurrentUser,
        Machine
    }
}
