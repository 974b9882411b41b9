/*
 * Tests SoftwareAuthenticator one check at a time: the signer of the signature carrier or of a
 * certificate file, the signature of a downloaded zip, the signature of an unpacked executable,
 * and the comparison of file checksums with the server's values, followed by SubjectName parsing.
 * ZENVONIX_CERT_CN holds the accepted signer subject and is set for each test. The published dev
 * folder supplies the signed zip, metadata.json and carrier, while FakeSoftwareCache gives each
 * checksum case a separate cached result and on-disk result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Directory = System.IO.Directory;
using File = System.IO.File;
using System.IO.Compression;
using System.Threading.Tasks;
using Xunit;
using Zenvonix.Deployment.Launcher;
using Zenvonix.Security.AuthenticodeValidator;
using Zenvonix.Security.SoftwareAuthentication;

namespace Zenvonix.Tests
{
    public class SoftwareAuthenticatorTests : IDisposable
    {
        readonly LogAdapter log = TestLog.Create();

        public SoftwareAuthenticatorTests()
        {
            Environment.SetEnvironmentVariable("ZENVONIX_CERT_CN", Published.DevSubject);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("ZENVONIX_CERT_CN", null);
        }

        SoftwareAuthenticator FromServer(LocalServer server, ISoftwareCache cache = null)
        {
            // The carrier is fetched from the test server's signatureCarrier.exe; a null cache is
            // enough for tests that never compare checksums.
            var source = new SignatureCarrierHttpSource(new Uri(server.Url, "signatureCarrier.exe"), new Security.SoftwareAuthentication.HttpClient(), new Files(), log);
            return new SoftwareAuthenticator(source, cache, new Certificates(log), log);
        }

        static SoftwareMetadata ClientMetadata(string folder)
        {
            // The signature comes from the published metadata.json, while the checksums are fixed
            // values that the checksum cases treat as the server's: Client.exe A and Other.dll B.
            return new SoftwareMetadata
            {
                ProductId = "Client",
                Version = new Version(1, 0, 0, 0),
                SignatureBase64 = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "Client", "metadata.json"))).RootElement.GetProperty("signatureBase64").GetString(),
                FileCheckSums = new Dictionary<string, string> { { "Client.exe", "A" }, { "Other.dll", "B" } }
            };
        }

        [Fact]
        public async Task VerifySignatureSource_AcceptsTheCarrierOnlyForAnAcceptedSubject()
        {
            using (var dev = new LocalServer(Published.DevSigned))
            using (var other = new LocalServer(Published.OtherSigned))
            {
                // The carrier is accepted only when the subject in ZENVONIX_CERT_CN signed it.
                // Each of these is refused: the other signer, a server without a carrier, an unset
                // subject, and text that does not parse as a subject.
                Assert.True(await FromServer(dev).VerifySignatureSource());
                Assert.False(await FromServer(other).VerifySignatureSource());
                Assert.False(await FromServer(new LocalServer(Published.NewFolder())).VerifySignatureSource());

                Environment.SetEnvironmentVariable("ZENVONIX_CERT_CN", null);
                Assert.False(await FromServer(dev).VerifySignatureSource());
                Environment.SetEnvironmentVariable("ZENVONIX_CERT_CN", "not a subject");
                Assert.False(await FromServer(dev).VerifySignatureSource());
            }
        }

        [Fact]
        public async Task VerifyStream_AcceptsTheSignedZipAndRefusesAChangedOne()
        {
            using (var server = new LocalServer(Published.DevSigned))
            {
                var authenticator = FromServer(server);
                var metadata = ClientMetadata(Published.DevSigned).ToAuthenticationMetadata();
                var zip = File.ReadAllBytes(Path.Combine(Published.DevSigned, "Client", "1.0.0.0.zip"));

                var stream = new MemoryStream(zip);
                Assert.True(await authenticator.VerifyStream(stream, metadata));
                // Verifying leaves the stream at its start, so that the caller can read it again
                // afterwards.
                Assert.Equal(0, stream.Position);

                // Flipping the lowest bit of a single middle byte is enough to fail verification.
                zip[zip.Length / 2] ^= 1;
                Assert.False(await authenticator.VerifyStream(new MemoryStream(zip), metadata));
            }
        }

        [Fact]
        public void VerifyExecutable_RefusesChangedAndUnsignedFiles()
        {
            var folder = Published.NewFolder();
            var signed = Path.Combine(folder, "Client.exe");
            ZipFile.ExtractToDirectory(Path.Combine(Published.DevSigned, "Client", "1.0.0.0.zip"), folder);
            var changed = Path.Combine(folder, "Changed.exe");
            var bytes = File.ReadAllBytes(signed);
            bytes[bytes.Length / 3] ^= 1;
            File.WriteAllBytes(changed, bytes);
            // Source and cache are null because checking an executable needs only the
            // certificates.
            var authenticator = new SoftwareAuthenticator(null, null, new Certificates(log), log);

            Assert.True(authenticator.VerifyExecutable(signed));
            Assert.False(authenticator.VerifyExecutable(changed));
            // The test assembly carries no dev signature, and metadata.json is not an executable
            // at all.
            Assert.False(authenticator.VerifyExecutable(typeof(SoftwareAuthenticatorTests).Assembly.Location));
            Assert.False(authenticator.VerifyExecutable(Path.Combine(Published.DevSigned, "Client", "metadata.json")));
        }

        sealed class FakeSoftwareCache : ISoftwareCache
        {
            public Dictionary<string, string> Cached { get; set; }
            public Dictionary<string, string> OnDisk { get; set; }

            /// <summary>
            /// A normal read returns Cached and a forced disk read returns OnDisk, so each case can
            /// make the two differ.
            /// </summary>
            public IReadOnlyDictionary<string, string> GetFileCheckSums(ISoftwareMetadata sw, bool forceDiskRead = false)
            {
                return forceDiskRead ? OnDisk : Cached;
            }
        }

        public static IEnumerable<object[]> CheckSumCases()
        {
            var server = new Dictionary<string, string> { { "Client.exe", "A" }, { "Other.dll", "B" } };
            var changed = new Dictionary<string, string> { { "Client.exe", "A" }, { "Other.dll", "X" } };
            var fewer = new Dictionary<string, string> { { "Client.exe", "A" } };
            // Rows give cached, on disk, expected, compared with server values A and B. A cache
            // mismatch passes if the disk reread matches (row 2), but fails if the disk also
            // differs (row 3). A missing file gives the count mismatch, and a null cache result
            // fails at once even though the disk would match.
            yield return new object[] { server, server, CheckSumCheckResult.Success };
            yield return new object[] { changed, server, CheckSumCheckResult.Success };
            yield return new object[] { changed, changed, CheckSumCheckResult.CheckSumsClientServerMismatch };
            yield return new object[] { fewer, fewer, CheckSumCheckResult.CheckSumsClientServerFileCountMismatch };
            yield return new object[] { null, server, CheckSumCheckResult.CouldNotGetSoftwareCheckSums };
        }

        [Theory]
        [MemberData(nameof(CheckSumCases))]
        public void VerifySoftwareCheckSums_ComparesWithTheServerAndRereadsTheDiskOnce(Dictionary<string, string> cached, Dictionary<string, string> onDisk, CheckSumCheckResult expected)
        {
            var cache = new FakeSoftwareCache { Cached = cached, OnDisk = onDisk };
            var authenticator = new SoftwareAuthenticator(null, cache, null, log);
            Assert.Equal(expected, authenticator.VerifySoftwareCheckSums(ClientMetadata(Published.DevSigned).ToAuthenticationMetadata()));
        }

        [Fact]
        public void VerifySoftwareCheckSums_WithoutCacheOrServerValues()
        {
            var metadata = new SoftwareMetadata { ProductId = "Client", Version = new Version(1, 0, 0, 0), FileCheckSums = null };
            // No server checksums and no cache gives NoCheckSumsCalculated, while an empty cache
            // result counts as not obtained.
            Assert.Equal(CheckSumCheckResult.NoCheckSumsCalculated, new SoftwareAuthenticator(null, null, null, log).VerifySoftwareCheckSums(metadata.ToAuthenticationMetadata()));
            var cache = new FakeSoftwareCache { Cached = new Dictionary<string, string>() };
            Assert.Equal(CheckSumCheckResult.CouldNotGetSoftwareCheckSums, new SoftwareAuthenticator(null, cache, null, log).VerifySoftwareCheckSums(metadata.ToAuthenticationMetadata()));
        }

        [Fact]
        public async Task CertificateFile_VerifiesTheSubjectAndTheZip()
        {
            var certificate = Published.DevCertificateFile;
            // VerificationType.Certificate checks a certificate file in place of a signed carrier,
            // and the same certificate then verifies the zip.
            var authenticator = new SoftwareAuthenticator(new CertificateFileSource(certificate, new Files(), log), null, new Certificates(log, VerificationType.Certificate), log);
            Assert.True(await authenticator.VerifySignatureSource());
            Assert.True(await authenticator.VerifyStream(File.OpenRead(Path.Combine(Published.DevSigned, "Client", "1.0.0.0.zip")), ClientMetadata(Published.DevSigned).ToAuthenticationMetadata()));

            // A certificate made with the accepted subject but trusted by no one is refused.
            var selfMade = Path.Combine(Published.NewFolder(), "self.cer");
            // openssl makes a self-signed DER certificate with the accepted subject and writes its
            // key beside it.
            using (var openssl = System.Diagnostics.Process.Start("openssl", $"req -x509 -newkey rsa:2048 -nodes -subj \"/{Published.DevSubject}\" -keyout \"{selfMade}.key\" -outform DER -out \"{selfMade}\""))
            {
                openssl.WaitForExit();
                Assert.Equal(0, openssl.ExitCode);
            }
            var untrusted = new SoftwareAuthenticator(new CertificateFileSource(selfMade, new Files(), log), null, new Certificates(log, VerificationType.Certificate), log);
            Assert.False(await untrusted.VerifySignatureSource());

            // With a different subject accepted, the genuine dev certificate is refused; Dispose
            // clears the variable afterwards.
            Environment.SetEnvironmentVariable("ZENVONIX_CERT_CN", "CN=Someone Else");
            var refused = new SoftwareAuthenticator(new CertificateFileSource(certificate, new Files(), log), null, new Certificates(log, VerificationType.Certificate), log);
            Assert.False(await refused.VerifySignatureSource());
        }

        [Fact]
        public void SubjectName_ComparesAttributesInAnyOrderAndRefusesOtherText()
        {
            // Attribute order, the case of attribute names, comma or semicolon separators, and
            // quoting make no difference; an extra attribute or a different value does.
            Assert.True(SubjectName.Parse("CN=Dev Code Signing, O=Zenvonix").IsSameAs(SubjectName.Parse("o=Zenvonix;CN=\"Dev Code Signing\"")));
            Assert.False(SubjectName.Parse("CN=Dev Code Signing, O=Zenvonix").IsSameAs(SubjectName.Parse("CN=Dev Code Signing")));
            Assert.False(SubjectName.Parse("CN=Dev Code Signing").IsSameAs(SubjectName.Parse("CN=Dev Code Signing2")));
            // Text without any attribute, an empty value, or an unclosed quote parses to null.
            Assert.Null(SubjectName.Parse("Dev Code Signing"));
            Assert.Null(SubjectName.Parse("CN="));
            Assert.Null(SubjectName.Parse("CN=\"Dev"));
        }
    }
}
