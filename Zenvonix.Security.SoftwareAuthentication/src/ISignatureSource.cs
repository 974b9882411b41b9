using System.Threading.Tasks;

namespace Zenvonix.Security.SoftwareAuthentication
{
    /// <summary>
    /// An interface that hides where (or how) the
    /// <see cref="SoftwareAuthenticator"/> should
    /// get the signature collection it will use
    /// to validate any software.
    /// </summary>
    /// <remarks>
    /// This will either be retrieved from the specified http source
    /// path or from a local disc path depending on how the submodule
    /// is used.
    /// </remarks>
    public interface ISignatureSource
    {
        /// <summary>
        /// Returns a local path to the carrier, or null if it could not be stored; a null target
        /// lets the source choose the path.
        /// </summary>
        Task<string> StoreSignatureSourceAsync(string targetPath = null);

        /// <summary>
        /// Removes a stored carrier; implementations may keep their own original file.
        /// </summary>
        void Remove(string path);
    }
}
