using System.Collections.Generic;

namespace Zenvonix.Security.SoftwareAuthentication
{
    /// <summary>
    /// Supplies per-file check sums of installed software, possibly cached between calls.
    /// </summary>
    public interface ISoftwareCache
    {
        /// <summary>
        /// Gets a map of file paths to their check sum value
        /// </summary>
        /// <param name="forceDiskRead">if true, will force a re-read of all the files and re-calculate their check sums</param>
        /// <returns>a dictionary with file paths (relative) to their sha256 check sums, or <c>null</c> if we couldn't create them</returns>
        IReadOnlyDictionary<string, string> GetFileCheckSums(ISoftwareMetadata sw, bool forceDiskRead = false);
    }
}
