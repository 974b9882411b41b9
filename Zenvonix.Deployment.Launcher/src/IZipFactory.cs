using System;
using System.IO;

namespace Zenvonix.Deployment.Launcher
{
    public interface IZipFactory
    {
        /// <summary>
        /// Opens the zip held in the stream; the archive owns the stream.
        /// </summary>
        IZipArchive Create(Stream stream);
    }

    public interface IZipArchive : IDisposable
    {
        /// <summary>
        /// Throws if a file to extract already exists.
        /// </summary>
        void ExtractToDirectory(string destinationDirectoryName);
    }
}
