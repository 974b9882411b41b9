using System;
using System.Collections.Generic;
using System.Linq;
using Zenvonix.Security.SoftwareAuthentication;

namespace Zenvonix.Deployment.Launcher
{
    /// <summary>
    /// One version of a product as the software server describes it in its metadata.json.
    /// </summary>
    public class SoftwareMetadata
    {
        public string ProductId { get; init; }

        public Version Version { get; init; }

        /// <summary>
        /// Size of the zip in bytes.
        /// </summary>
        public long SizeInBytes { get; init; }

        /// <summary>
        /// The file to start, relative to the version folder; dependencies have none.
        /// </summary>
        public string StartFile { get; init; }

        /// <summary>
        /// Format for Arguments.ToProcessStartArguments, or null for the default layout.
        /// </summary>
        public string LaunchFormat { get; init; }

        /// <summary>
        /// Base64 signature of the zip, made with the key of the signature carrier's signer.
        /// </summary>
        public string SignatureBase64 { get; init; }

        /// <summary>
        /// Base64 SHA-256 of each file, keyed by its path relative to the version folder.
        /// </summary>
        public Dictionary<string, string> FileCheckSums { get; init; } = new Dictionary<string, string>();

        public List<SoftwareMetadata> Dependencies { get; init; } = new List<SoftwareMetadata>();

        public IEnumerable<string> Files => FileCheckSums.Keys;

        public ISoftwareMetadata ToAuthenticationMetadata()
        {
            return new AuthenticationMetadata(this);
        }

        public override string ToString()
        {
            return $"{ProductId} {Version}";
        }

        private sealed class AuthenticationMetadata : ISoftwareMetadata
        {
            private readonly SoftwareMetadata software;

            public AuthenticationMetadata(SoftwareMetadata software)
            {
                this.software = software;
            }

            public string Uid => software.ProductId;

            public Version Version => software.Version;

            public string SignatureBase64 => software.SignatureBase64;

            public IReadOnlyDictionary<string, string> FileCheckSums => software.FileCheckSums;

            public override string ToString()
            {
                return software.ToString();
            }
        }
    }
}
