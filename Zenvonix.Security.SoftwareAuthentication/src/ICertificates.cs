using System.Security.Cryptography.X509Certificates;

namespace Zenvonix.Security.SoftwareAuthentication
{
    /// <summary>
    /// Extracts and verifies Authenticode certificates.
    /// </summary>
    /// <remarks>
    /// This interface encapsulates the certificate operations in order to
    /// be able to mock out those operation in unit tests.
    /// </remarks>
    public interface ICertificates
    {
        /// <summary>
        /// Extracts the certificates that has been used to sign the <paramref name="fileName"/>.
        /// </summary>
        /// <param name="fileName">
        /// The executable to get the certificate for.
        /// </param>
        /// <returns>
        /// A <c>X509Certificate2</c> instance, i.e. the server certificate (if the <paramref name="fileName"/>
        /// is a signed module from a server)
        /// </returns>
        X509Certificate2 ExtractCertificate(string fileName);

        /// <summary>
        /// Validates the signature from the executable file <paramref name="signatureSourcePath"/>.
        /// </summary>
        bool VerifySignature(string signatureSourcePath);
    }
}
