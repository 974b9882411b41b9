/*
 * Wraps a System.IO.Compression.ZipArchive opened in read mode over a caller's stream, behind
 * IZipArchive. Disposing the wrapper disposes the archive, which also closes that stream.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace Zenvonix.Deployment.Launcher
{
    public sealed class ZipArchive : IZipArchive, IDisposable
    {
        private readonly System.IO.Compression.ZipArchive archive;

        internal ZipArchive(Stream stream)
        {
            archive = new System.IO.Compression.ZipArchive(stream);
        }

        public void Dispose()
        {
            archive.Dispose();
        }

        public void ExtractToDirectory(string destinationDirectoryName)
        {
            // Normalizes the target to an absolute path that ends in a separator. For example, out
            // under C:\work becomes C:\work\out\.
            string fullPathToDestinationDirectoryName = Path.GetFullPath(destinationDirectoryName);
            if (!fullPathToDestinationDirectoryName.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                fullPathToDestinationDirectoryName += Path.DirectorySeparatorChar;
            }

            // Extracting without overwrite throws if a file with the same name already exists at
            // the target.
            archive.ExtractToDirectory(fullPathToDestinationDirectoryName);
        }
    }
}
