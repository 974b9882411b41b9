using System.IO;

namespace Zenvonix.Security.SoftwareAuthentication
{
    /// <summary>
    /// File like interface to mock out key File IO functionality
    /// used by <see cref="SoftwareAuthenticator"/>. 
    /// </summary>
    /// <remarks>
    /// Having a general File interface also allows us to
    /// refactor away the file content verification from the
    /// authenticator.
    /// </remarks>
    public interface IFiles
    {
        /// <summary>
        /// Throws if the destination already exists.
        /// </summary>
        void Copy(string sourceFileName, string destFileName);

        /// <summary>
        /// Creates or truncates the file and returns a writable stream owned by the caller.
        /// </summary>
        Stream CreateFile(string path);

        /// <summary>
        /// No error when the file does not exist.
        /// </summary>
        void Delete(string path);

        /// <summary>
        /// Opens an existing file for reading.
        /// </summary>
        /// <param name="path">
        /// The file to be opened for reading.
        /// </param>
        /// <returns>
        /// A read-only <see cref="Stream"/> on the specified path.
        /// </returns>
        Stream OpenRead(string path);
    }
}
