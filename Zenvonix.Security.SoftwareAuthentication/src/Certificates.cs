/*
 * Checks a file's signature in one of two modes fixed at construction. In certificate mode it
 * extracts the certificate, builds its chain and compares its parsed subject. In signature-carrier
 * mode, the default, it asks the Authenticode validator whether the binary is signed for an
 * accepted subject. VerifySignature rereads the environment variable on every call and passes it
 * to whichever mode applies, so a changed value takes effect without a new instance.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Zenvonix.Security.AuthenticodeValidator;

namespace Zenvonix.Security.SoftwareAuthentication
{
    public class Certificates : ICertificates
    {
        private readonly ILogger log;
        /// <summary>
        /// Chosen once per instance; any value other than Certificate, including Unknown, selects
        /// the signature-carrier check.
        /// </summary>
        private readonly VerificationType verificationType;

        public Certificates(ILogger log, VerificationType verificationType = VerificationType.SignatureCarrier)
        {
            this.log = log;
            this.verificationType = verificationType;
        }

        public X509Certificate2 ExtractCertificate(string fileName)
        {
            return AuthenticodeValidator.AuthenticodeValidator.ExtractCertificate(fileName);
        }

        public bool VerifySignature(string signatureSourcePath)
        {
            // ZENVONIX_CERT_CN, when set, adds a second accepted subject name; the built-in
            // Zenvonix subject is always accepted too.
            var overrideSubjectName = Environment.GetEnvironmentVariable("ZENVONIX_CERT_CN");

            if (verificationType == VerificationType.Certificate)
            {
                return VerifyCertificate(signatureSourcePath, overrideSubjectName);
            }
            return VerifySignatureCarrierSignature(signatureSourcePath, overrideSubjectName);
        }

        /// <summary>
        /// Accepts the certificate only if its chain is trusted on this machine and its subject
        /// parses and matches the override subject or the Zenvonix subject.
        /// </summary>
        private bool VerifyCertificate(string certificatePath, string subjectName)
        {
            // A null result, such as for a file that holds no certificate, ends verification with
            // false before any chain work is done.
            var certificate = AuthenticodeValidator.AuthenticodeValidator.ExtractCertificate(certificatePath);
            if (certificate == null)
            {
                log.Debug("Could not extract a certificate from: " + certificatePath);
                return false;
            }

            // The chain is built with default policy and disposed right after the check; only the
            // success flag is used, and the chain elements are never inspected.
            using (var chain = new X509Chain())
            {
                if (!chain.Build(certificate))
                {
                    log.Information("Certificate " + certificate.SubjectName.Name + " is not trusted on this machine.");
                    return false;
                }
            }

            // Subjects are compared as parsed names via IsSameAs rather than as raw
            // distinguished-name strings.
            var certificateSubject = SubjectName.Parse(certificate.SubjectName.Name);
            if (certificateSubject == null)
            {
                log.Information("Subject name from certificate, " + certificate.SubjectName.Name + ", could not be parsed.");
                return false;
            }

            if (!string.IsNullOrEmpty(subjectName))
            {
                log.Information("Using Subject Name from environment variable: " + subjectName);
                var overrideSubjectName = SubjectName.Parse(subjectName);
                // An override that cannot be parsed rejects the certificate outright rather than
                // falling back to the Zenvonix subject.
                if (overrideSubjectName == null)
                {
                    log.Information("Explicit subject name could not be parsed. Certificate is not considered valid.");
                    return false;
                }

                // With a parseable override, matching either the override or the built-in subject
                // is enough, so a certificate matching only the built-in subject still passes.
                return overrideSubjectName.IsSameAs(certificateSubject) || AuthenticodeValidator.AuthenticodeValidator.ZenvonixSubjectName.IsSameAs(certificateSubject);
            }

            return AuthenticodeValidator.AuthenticodeValidator.ZenvonixSubjectName.IsSameAs(certificateSubject);
        }

        /// <summary>
        /// Checks the carrier's Authenticode signature against the override subject or, failing
        /// that, the Zenvonix subject.
        /// </summary>
        private bool VerifySignatureCarrierSignature(string signatureCarrierPath, string subjectName)
        {
            // Unlike certificate mode, this path builds no chain itself; the whole check is left
            // to the validator's signed-binary calls.
            if (!string.IsNullOrEmpty(subjectName))
            {
                log.Information("Using Subject Name from environment variable: " + subjectName);
                var overrideSubjectName = SubjectName.Parse(subjectName);
                if (overrideSubjectName == null)
                {
                    log.Information("Explicit subject name could not be parsed. Certificate is not considered valid.");
                    return false;
                }

                // The override subject is tried first and the built-in subject second, so the file
                // passes if it is signed for either one.
                return AuthenticodeValidator.AuthenticodeValidator.IsSignedBinary(signatureCarrierPath, overrideSubjectName) || AuthenticodeValidator.AuthenticodeValidator.IsSignedZenvonixBinary(signatureCarrierPath);
            }
            return AuthenticodeValidator.AuthenticodeValidator.IsSignedZenvonixBinary(signatureCarrierPath);
        }
    }
}
