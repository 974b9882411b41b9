/*
 * Describes one software item: VerifyStream checks data against SignatureBase64, and
 * VerifySoftwareCheckSums compares FileCheckSums with the locally computed checksums.
 */
using System;
using System.Collections.Generic;

namespace Zenvonix.Security.SoftwareAuthentication
{
    public interface ISoftwareMetadata
    {
        string Uid { get; }

        Version Version { get; }

        string SignatureBase64 { get; }

        IReadOnlyDictionary<string, string> FileCheckSums { get; }
    }
}
