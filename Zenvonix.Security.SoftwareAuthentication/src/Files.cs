/*
 * Thin pass-through from IFiles to System.IO.File, so each method behaves as File does; for
 * example, Copy throws when the destination already exists and Create truncates an existing file.
 */
using System.IO;

namespace Zenvonix.Security.SoftwareAuthentication
{
    public class Files : IFiles
    {
        public void Copy(string sourceFileName, string destFileName)
        {
            File.Copy(sourceFileName, destFileName);
        }

        public Stream CreateFile(string path)
        {
            return File.Create(path);
        }

        public void Delete(string path)
        {
            File.Delete(path);
        }

        public Stream OpenRead(string path)
        {
            return File.OpenRead(path);
        }
    }
}
