/*
 * Creates ZipArchive wrappers for reading from the given stream.
 */
using System.IO;

namespace Zenvonix.Deployment.Launcher
{
    public class ZipFactory : IZipFactory
    {
        public IZipArchive Create(Stream stream)
        {
            return new ZipArchive(stream);
        }
    }
}
