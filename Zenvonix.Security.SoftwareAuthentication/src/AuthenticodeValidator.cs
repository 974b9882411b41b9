using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Mono.Security.Authenticode;

namespace Zenvonix.Security.AuthenticodeValidator
{
    /// <summary>
    /// Reads and checks Authenticode signatures through Mono.Security's deformatter, which checks
    /// the file's hash against its signature and the signer against the machine's trust store.
    /// </summary>
    public static class AuthenticodeValidator
    {
        /// <summary>
        /// Reason given by the deformatter when the signature is intact and its signer trusted.
        /// </summary>
        private const int ValidAndTrusted = 0;

        /// <summary>
        /// The subject of Zenvonix's own code-signing certificate.
        /// </summary>
        public static SubjectName ZenvonixSubjectName { get; } = SubjectName.Parse("CN=Zenvonix AB, O=Zenvonix AB, C=SE");

        /// <summary>
        /// Gives the signer's certificate of an Authenticode-signed file, the certificate itself
        /// for a certificate file, and null for anything else.
        /// </summary>
        public static X509Certificate2 ExtractCertificate(string path)
        {
            var signer = ReadSignature(path)?.SigningCertificate;
            if (signer != null)
            {
                return new X509Certificate2(signer.RawData);
            }

            try
            {
                return new X509Certificate2(path);
            }
            catch (CryptographicException)
            {
                return null;
            }
        }

        /// <summary>
        /// True only when the signature matches the file's current bytes, the signer is trusted
        /// and the signer's subject is the same as <paramref name="subjectName"/>.
        /// </summary>
        public static bool IsSignedBinary(string path, SubjectName subjectName)
        {
            var signature = ReadSignature(path);
            if (signature == null || signature.Reason != ValidAndTrusted || signature.SigningCertificate == null)
            {
                return false;
            }

            return SubjectName.Parse(signature.SigningCertificate.SubjectName)?.IsSameAs(subjectName) == true;
        }

        public static bool IsSignedZenvonixBinary(string path)
        {
            return IsSignedBinary(path, ZenvonixSubjectName);
        }

        /// <summary>
        /// Null when the file cannot be read as a signed or unsigned executable.
        /// </summary>
        private static AuthenticodeDeformatter ReadSignature(string path)
        {
            try
            {
                return new AuthenticodeDeformatter(path);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
