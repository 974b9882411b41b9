namespace Zenvonix.Security.SoftwareAuthentication
{
    /// <summary>
    /// Track the result of checking the existing check sums.
    /// </summary>
    /// <seealso cref="SoftwareAuthenticator.VerifySoftwareCheckSums"/>
    public enum CheckSumCheckResult
    {
        /// <summary>
        /// Used if the authenticator has not been used.
        /// </summary>
        Unknown,

        /// <summary>
        /// The check sums was OK.
        /// </summary>
        Success,

        /// <summary>
        /// The failure is because we don't (yet) support checksums on Linux.
        /// </summary>
        NoCheckSumsCalculated,

        /// <summary>
        /// Most likely a server or network error (we don't get the 
        /// server check sums) or a configuration error (we can't obtain 
        /// our own check sums).
        /// </summary>
        CouldNotGetSoftwareCheckSums,

        /// <summary>
        /// Most likely the source of compromised security.
        /// </summary>
        CheckSumsClientServerFileCountMismatch,

        /// <summary>
        /// Most likely the source of compromised security.
        /// </summary>
        CheckSumsClientServerMismatch
    }
}
