/*
 * Verifies software in three ways: a file's Authenticode signature via ICertificates, a data
 * stream against a Base64 signature using a certificate's public key, and cached per-file
 * checksums against those in the metadata. The certificate is obtained once by storing the
 * signature source, verifying that file, extracting its certificate and removing the file. It is
 * then kept in a field for later calls. A checksum check that fails on a file-set or value
 * mismatch is repeated once with a forced disk read before a failure result is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace Zenvonix.Security.SoftwareAuthentication
{
    public class SoftwareAuthenticator : ISoftwareAuthenticator
    {
        private readonly ISignatureSource signatureSource;
        private readonly ISoftwareCache cache;
        private readonly ICertificates certificates;
        private readonly ILogger log;

        /// <summary>
        /// Stays null until a verified certificate is extracted; once set, it is reused for the
        /// life of this instance and the signature source is not contacted again.
        /// </summary>
        private X509Certificate2 certificate;

        public SoftwareAuthenticator(ISignatureSource signatureSource, ISoftwareCache cache, ICertificates certificates, ILogger log)
        {
            this.signatureSource = signatureSource;
            this.cache = cache;
            this.certificates = certificates;
            this.log = log;
        }

        public async Task<bool> VerifySignatureSource()
        {
            // A null result covers a failed store or download, a failed signature check, and a
            // carrier from which no certificate could be extracted.
            var authenticodeCertificate = await GetAuthenticodeCertificate().ConfigureAwait(true);
            if (authenticodeCertificate == null)
            {
                log.Error("Could not find a valid certificate from the server. Will not continue for security reasons.");
                return false;
            }

            log.Debug("Certificate from server is valid. Subject: " + authenticodeCertificate.Subject);
            return true;
        }

        public async Task<bool> VerifyStream(Stream stream, ISoftwareMetadata metadata)
        {
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }

            if (metadata == null)
            {
                throw new ArgumentNullException(nameof(metadata));
            }

            log.Debug($"Verifying cryptographic signature of stream containing {metadata.Uid} {metadata.Version}");

            var cert = await GetAuthenticodeCertificate().ConfigureAwait(true);
            if (cert == null)
            {
                log.Debug("Could not get certificate");
                return false;
            }

            // Captured only to explain a failure: the signature is checked from the current
            // position to the end, so a non-zero position usually means part of the data was
            // skipped.
            var position = stream.Position;

            // Invalid Base64 throws a FormatException out of this method instead of producing
            // false.
            var signature = Convert.FromBase64String(metadata.SignatureBase64);
            if (!VerifySignature(stream, signature, cert))
            {
                // Logs at most the first five characters; for example, a signature "k3Xz9Qw" logs
                // as "k3Xz9..".
                var start = metadata.SignatureBase64.Substring(0, Math.Min(5, metadata.SignatureBase64.Length));
                log.Error($"Could not verify that {cert.SubjectName.Name} was used to sign stream for {metadata.Uid} {metadata.Version} {start}..");
                if (position != 0)
                {
                    log.Error($"This could be because the stream position was {position}. Did you not reset the position before calling VerifyStream?");
                }
                return false;
            }
            // The stream is rewound only after a successful check; on failure, or for a stream
            // that cannot seek, it is left where verification stopped reading.
            if (stream.CanSeek)
            {
                stream.Position = 0;
            }

            return true;
        }

        public bool VerifyExecutable(string executablePath)
        {
            log.Debug("Verifying cryptographic signature of " + executablePath);
            return certificates.VerifySignature(executablePath);
        }

        public CheckSumCheckResult VerifySoftwareCheckSums(ISoftwareMetadata software, bool retry = false)
        {
            if (software == null)
            {
                throw new ArgumentNullException(nameof(software));
            }

            // The null cache is checked before the metadata checksums are read, so this case never
            // reaches the comparison.
            if (cache == null)
            {
                // Most likely we are running on a non-Windows OS and the cache has not been initialised.
                return CheckSumCheckResult.NoCheckSumsCalculated;
            }

            log.Debug($"Verifying file check sums for {software}" + (retry ? " (retry)" : string.Empty));
            // The retry flag doubles as forceDiskRead, so the second attempt recomputes the
            // checksums instead of reusing cached values.
            var clientSwCheckSums = cache.GetFileCheckSums(software, retry);
            if (clientSwCheckSums == null)
            {
                return CheckSumCheckResult.CouldNotGetSoftwareCheckSums;
            }

            var serverSwCheckSums = software.FileCheckSums;
            if (serverSwCheckSums == null)
            {
                log.Warning($"Server check sums was <null> for {software}");
                return CheckSumCheckResult.CouldNotGetSoftwareCheckSums;
            }

            // Recursion goes at most one level deep, because the nested call has retry set and
            // returns a result instead of recursing.
            if (HasFileCountMismatch(clientSwCheckSums, serverSwCheckSums))
            {
                if (!retry)
                {
                    return VerifySoftwareCheckSums(software, retry: true);
                }
                return CheckSumCheckResult.CheckSumsClientServerFileCountMismatch;
            }

            var allChecksOk = true;
            // Indexing the server dictionary cannot miss, since HasFileCountMismatch has confirmed
            // that both sides hold exactly the same keys; every entry is compared, so all
            // mismatching files are logged.
            foreach (var fileAndSha in clientSwCheckSums)
            {
                if (fileAndSha.Value != serverSwCheckSums[fileAndSha.Key])
                {
                    log.Warning($@"Check sum mismatch! File: {fileAndSha.Key}, Client value: {fileAndSha.Value}, Server value: {serverSwCheckSums[fileAndSha.Key]}");
                    allChecksOk = false;
                }
            }

            if (!allChecksOk && retry)
            {
                return CheckSumCheckResult.CheckSumsClientServerMismatch;
            }

            if (!allChecksOk)
            {
                log.Information("At least one check sum could not be verified. Will retry without (possibly) cached values.");
                return VerifySoftwareCheckSums(software, retry: true);
            }

            if (retry)
            {
                log.Warning($"Check sums for {software} are ok after retry. Did someone change the cached data?");
            }
            else
            {
                log.Information($"Check sums for {software} are ok");
            }
            return CheckSumCheckResult.Success;
        }

        /// <summary>
        /// Returns the SHA-256 hash as Base64, so 32 hash bytes become a 44-character string; the
        /// file is opened through IFiles and closed before returning.
        /// </summary>
        public static string SHA256CheckSum(IFiles file, string filePath)
        {
            if (file == null)
            {
                throw new ArgumentNullException(nameof(file));
            }

            using (var sha256 = SHA256.Create())
            {
                using (var readFile = file.OpenRead(filePath))
                {
                    var hashValue = sha256.ComputeHash(readFile);
                    return Convert.ToBase64String(hashValue);
                }
            }
        }

        private bool HasFileCountMismatch(IReadOnlyDictionary<string, string> clientCheckSums, IReadOnlyDictionary<string, string> serverCheckSums)
        {
            // Builds the symmetric difference of the two key sets. Client {a, b} and server {b, c}
            // leave {a, c}: one warning per key, and the result is true. Identical key sets leave
            // nothing, and the result is false.
            var unique = new HashSet<string>(clientCheckSums.Keys);
            unique.SymmetricExceptWith(serverCheckSums.Keys);
            if (unique.Count == 0)
            {
                return false;
            }

            foreach (var file in unique)
            {
                var side = clientCheckSums.ContainsKey(file) ? "Client" : "Server";
                log.Warning($"{side} does not contain check sum for {file}");
            }

            return true;
        }

        /// <summary>
        /// Tries RSA with PKCS#1 v1.5 padding first and ECDSA second, both over SHA-256; a
        /// certificate with neither key type yields false.
        /// </summary>
        private bool VerifySignature(Stream stream, byte[] signature, X509Certificate2 cert)
        {
            // try unpacking to RSA public key first
            var rsa = cert.GetRSAPublicKey();
            if (rsa != null)
            {
                // VerifyData hashes the stream from its current position to its end, which is why
                // the caller rewinds it afterwards.
                return rsa.VerifyData(stream, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }

            // else try ECDsa
            var ecdsa = cert.GetECDsaPublicKey();
            if (ecdsa != null)
            {
                return ecdsa.VerifyData(stream, signature, HashAlgorithmName.SHA256);
            }

            log.Warning("Could not get RSA or ECDSA public key from the certificate " + cert.FriendlyName);
            return false;
        }

        /// <summary>
        /// Gets the authenticode certificate from the signed executable
        /// </summary>
        /// <returns>the server certificate, if successful and verified, otherwise <c>null</c></returns>
        private async Task<X509Certificate2> GetAuthenticodeCertificate()
        {
            // A cached certificate skips everything below, including the store, the signature
            // check and the file removal.
            if (certificate != null)
            {
                return certificate;
            }

            // store the signature source somewhere
            var path = await signatureSource.StoreSignatureSourceAsync().ConfigureAwait(true);
            if (path == null)
            {
                return null;
            }

            // verify signature is valid (client can validate that the web server did generate this file)
            if (!VerifyExecutable(path))
            {
                log.Error("Could not verify the signature of " + path);
                return null;
            }

            // assume it is the correct server certificate
            // we shouldn't have to cache this, but it's a nice security enhancement. Can also help if we run multiple things that validate it at the same time (threading), so all work on non-temporary files.
            certificate = certificates.ExtractCertificate(path);

            // try to remove the file now, as it should never be needed again. If we can't remove it, a subsequent call might fail on it..
            try
            {
                // Failures thrown by Remove are caught and logged, so the extracted certificate is
                // still returned.
                signatureSource.Remove(path);
            }
            catch (Exception x)
            {
                log.Error($"Could not delete file {path}: {x}");
            }

            // Null if extraction failed; the field then stays null, and the next call repeats the
            // whole sequence.
            return certificate;
        }
    }
}
