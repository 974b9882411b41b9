using System.IO;
using System.Threading.Tasks;

namespace Zenvonix.Security.SoftwareAuthentication
{
    /// <summary>
    /// Interface for a class that will verify the integrity of software.
    /// </summary>
    public interface ISoftwareAuthenticator
    {
        /// <summary>
        /// This method verfies the validity of the signature source.
        /// </summary>
        /// <remarks>
        /// If you want to use this as a standalone component, a good
        /// approach would be to call this method before doing anything.
        /// </remarks>
        Task<bool> VerifySignatureSource();

        /// <summary>
        /// Verifies the stream from its current position against the metadata's Base64 signature;
        /// rewinds it only on success.
        /// </summary>
        Task<bool> VerifyStream(Stream stream, ISoftwareMetadata metadata);

        /// <summary>
        /// Checks the Authenticode signature of the file at the given path.
        /// </summary>
        bool VerifyExecutable(string executablePath);

        /// <summary>
        /// Pass retry as true to skip cached values and recompute the check sums from disk.
        /// </summary>
        CheckSumCheckResult VerifySoftwareCheckSums(ISoftwareMetadata software, bool retry = false);
    }
}
