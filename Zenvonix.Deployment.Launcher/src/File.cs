/*
 * Forwards each IFile member to one System.IO call, so paths, exceptions and default encodings
 * follow the framework's rules.
 */
using System.IO;

namespace Zenvonix.Deployment.Launcher
{
    internal class File : IFile
    {
        public void AppendLine(string path, string content)
        {
            // AppendAllLines creates the file if it is missing and writes the content followed by
            // a line terminator.
            System.IO.File.AppendAllLines(path, new[] { content });
        }

        public void Copy(string sourceFileName, string destFileName)
        {
            // No overwrite flag is passed, so an existing destination file makes this throw.
            System.IO.File.Copy(sourceFileName, destFileName);
        }

        public Stream CreateFile(string filePath)
        {
            // FileMode.Create truncates an existing file. The caller owns the returned stream and
            // must dispose it.
            return new FileStream(filePath, FileMode.Create);
        }

        public void Delete(string path)
        {
            System.IO.File.Delete(path);
        }

        public bool Exists(string path)
        {
            return System.IO.File.Exists(path);
        }

        public Stream OpenRead(string path)
        {
            return System.IO.File.OpenRead(path);
        }

        public string ReadAllText(string filePath)
        {
            return System.IO.File.ReadAllText(filePath);
        }

        public void WriteAllText(string filePath, string contents)
        {
            System.IO.File.WriteAllText(filePath, contents);
        }

    }
}
