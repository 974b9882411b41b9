using Zenvonix.Security.SoftwareAuthentication;

namespace Zenvonix.Deployment.Launcher
{
    public interface IFileSystem
    {
        IFile File { get; }

        IDirectory Directory { get; }

        /// <summary>
        /// Free bytes on the drive with this root, or null when it cannot be told.
        /// </summary>
        long? GetFreeDriveSpace(string driveName);
    }

    public interface IFile : IFiles
    {
        /// <summary>
        /// Appends the content and a line break, creating the file if it is missing.
        /// </summary>
        void AppendLine(string path, string content);

        bool Exists(string path);

        string ReadAllText(string filePath);
    }

    public interface IDirectory
    {
        void CreateDirectory(string path);

        void Delete(string path, bool recursive);

        bool Exists(string path);

        string[] GetDirectories(string path);

        /// <summary>
        /// Full paths of the files in the folder, and in its subfolders when recursive.
        /// </summary>
        string[] GetFiles(string path, bool recursive = true);

        /// <summary>
        /// True when a file can be created in the folder or, if it does not exist yet, in its
        /// nearest existing parent.
        /// </summary>
        bool HasWriteAccess(string path);
    }
}
