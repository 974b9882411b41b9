/*
 * Groups the concrete file and directory wrappers under one IFileSystem object and reports the
 * free space on a named drive.
 */
using System;
using System.IO;
using System.Linq;

namespace Zenvonix.Deployment.Launcher
{
    public class FileSystem : IFileSystem
    {
        public IFile File { get; }
        public IDirectory Directory { get; }

        public FileSystem()
        {
            File = new File();
            Directory = new Directory();
        }

        public long? GetFreeDriveSpace(string driveName)
        {
            // The name is compared case-insensitively with DriveInfo.Name, which on Windows
            // includes the trailing separator, such as C:\. A drive that is unknown or not ready
            // gives null.
            return DriveInfo.GetDrives().FirstOrDefault(d => d.IsReady && d.Name.Equals(driveName, StringComparison.OrdinalIgnoreCase))?.TotalFreeSpace;
        }
    }
}
