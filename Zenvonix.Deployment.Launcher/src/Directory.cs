/*
 * Puts System.IO.Directory behind IDirectory and adds a recursive copy, a temporary folder with a
 * random name, a write-access probe and a move that can replace its destination. Most members
 * forward straight to the framework. Copy rebuilds the whole folder tree before it copies any file
 * into it. HasWriteAccess climbs to the nearest existing ancestor of the path and then tries to
 * create a throwaway file there.
 */
using System.IO;

namespace Zenvonix.Deployment.Launcher
{
    internal class Directory : IDirectory
    {
        public void Copy(string sourceDirName, string destDirName)
        {
            foreach (string directory in System.IO.Directory.GetDirectories(sourceDirName, "*", SearchOption.AllDirectories))
            {
                // Maps each source subfolder into the destination by text replacement. For
                // example, with source C:\a and destination D:\b, the folder C:\a\x\y becomes
                // D:\b\x\y. All folders are created before any file is copied, so each file copy
                // below finds its target folder in place.
                System.IO.Directory.CreateDirectory(directory.Replace(sourceDirName, destDirName));
            }

            // Copy all the files & Replaces any files with the same name
            foreach (string file in System.IO.Directory.GetFiles(sourceDirName, "*.*", SearchOption.AllDirectories))
            {
                // The overwrite flag is true, so a file that already exists at the target is
                // replaced and does not throw.
                System.IO.File.Copy(file, file.Replace(sourceDirName, destDirName), true);
            }
        }

        public void CreateDirectory(string path)
        {
            System.IO.Directory.CreateDirectory(path);
        }

        public string CreateTemporaryDirectory()
        {
            // Path.GetRandomFileName gives a new random name on each call, so each call returns a
            // distinct folder under the user's temp path.
            string tempDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            System.IO.Directory.CreateDirectory(tempDirectory);
            return tempDirectory;
        }

        public void Delete(string path, bool recursive)
        {
            System.IO.Directory.Delete(path, recursive);
        }

        public bool Exists(string path)
        {
            return System.IO.Directory.Exists(path);
        }

        public string[] GetDirectories(string path)
        {
            return System.IO.Directory.GetDirectories(path);
        }

        public string[] GetFiles(string path, bool recursive = true)
        {
            return System.IO.Directory.GetFiles(path, "*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
        }

        public bool HasWriteAccess(string path)
        {
            try
            {
                // The probe file uses a 1-byte buffer and DeleteOnClose, so disposing it at the
                // end of the using block removes it again and leaves nothing behind.
                using (System.IO.File.Create(Path.Combine(GetHighestExistingDirectory(path), Path.GetRandomFileName()),
                                             1,
                                             FileOptions.DeleteOnClose))
                {
                    return true;
                }
            }
            catch
            {
                // Any failure counts as no write access: denied access, an invalid path, or no
                // existing ancestor.
                return false;
            }
        }

        /// <summary>
        /// Recurses through parent folders until one exists. For example, C:\a\b\c with only C:\a
        /// present returns C:\a. If no ancestor exists, GetParent eventually gives null and the
        /// call throws, which HasWriteAccess turns into false.
        /// </summary>
        private static string GetHighestExistingDirectory(string directory)
        {
            if (System.IO.Directory.Exists(directory))
            {
                return directory;
            }
            else
            {
                return GetHighestExistingDirectory(System.IO.Directory.GetParent(directory).FullName);
            }
        }

        public void Move(string sourceDirName, string destDirName, bool overwrite)
        {
            // Creating first guarantees that the parent chain exists and that the recursive delete
            // below has something to remove instead of throwing. Without overwrite only a
            // destination created here is removed, so the move fails on an existing one.
            var existed = System.IO.Directory.Exists(destDirName);
            System.IO.Directory.CreateDirectory(destDirName);
            if (overwrite || !existed)
            {
                System.IO.Directory.Delete(destDirName, true);
            }
            System.IO.Directory.Move(sourceDirName, destDirName);
        }
    }
}
