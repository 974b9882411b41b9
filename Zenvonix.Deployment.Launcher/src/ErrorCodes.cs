/*
 * Defines the launcher's failure codes and classifies each one. The helpers say whether an error
 * is permanent, whether a retry should download again, which message to show, and whether the user
 * sees it. IsPermanentError and RedownloadOnRetry fall back to false for any code they do not
 * list. GetMessage and ShowErrorToUser throw ArgumentOutOfRangeException for anything without a
 * case, so a new member must be added to both of those switches.
 */
using System;

namespace Zenvonix.Deployment.Launcher
{
    /// <summary>
    /// Values are implicit and sequential from None = 0, so default(ErrorCode) is None. Inserting a
    /// member shifts the number of every member after it.
    /// </summary>
    public enum ErrorCode
    {
        None,
        UnknownUnhandledError,
        SoftwareServerUnreachable,
        SoftwareServerIncompatibleVersion,
        SoftwareServerOtherError,
        SoftwareServerRequiresLauncherUpdate,
        FilesMissingInCache,
        CheckSumsClientServerMismatch,
        NotEnoughDiskSpace,
        ServerCertificateNotTrusted,
        CouldNotVerifySoftwareServer,

        CouldNotDownloadRequiredSoftware,
        StartFileNotFound,
        StartDirectoryNotFound,
        StartWithInvalidSignature,
        StartWithoutValidMetadata,
        StartWithIllegalParameter,
        StartUnknownError,
        AnotherProcessIsRunning
    }

    public static class ErrorCodes
    {
        /// <summary>
        /// Ten codes count as permanent, mostly configuration, trust, disk-space and start-up
        /// failures. Every other code returns false, including UnknownUnhandledError,
        /// SoftwareServerUnreachable, the two cache codes and AnotherProcessIsRunning.
        /// </summary>
        public static bool IsPermanentError(ErrorCode code)
        {
            switch (code)
            {
                case ErrorCode.SoftwareServerIncompatibleVersion:
                case ErrorCode.NotEnoughDiskSpace:
                case ErrorCode.ServerCertificateNotTrusted:
                case ErrorCode.CouldNotVerifySoftwareServer:
                case ErrorCode.StartFileNotFound:
                case ErrorCode.StartDirectoryNotFound:
                case ErrorCode.StartWithInvalidSignature:
                case ErrorCode.StartWithoutValidMetadata:
                case ErrorCode.StartWithIllegalParameter:
                case ErrorCode.SoftwareServerRequiresLauncherUpdate:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Only the two cache-integrity codes return true. Neither is in IsPermanentError's list,
        /// so a code never asks for a redownload while also being permanent.
        /// </summary>
        public static bool RedownloadOnRetry(ErrorCode code)
        {
            switch (code)
            {
                case ErrorCode.FilesMissingInCache:
                case ErrorCode.CheckSumsClientServerMismatch:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Every current member has a case here; only an integer cast outside the enum reaches the
        /// throw. SoftwareServerOtherError and StartUnknownError return identical text.
        /// </summary>
        public static string GetMessage(ErrorCode code)
        {
            switch (code)
            {
                case ErrorCode.None:
                    return "No error";
                case ErrorCode.UnknownUnhandledError:
                    return "Launch failed for an unknown reason.";
                case ErrorCode.SoftwareServerUnreachable:
                    return "The server is currently not available.";
                case ErrorCode.SoftwareServerIncompatibleVersion:
                    return "The server you are trying to reach is not compatible with the client.";
                case ErrorCode.SoftwareServerOtherError:
                    return "The source and reason for the error is unknown.";
                case ErrorCode.SoftwareServerRequiresLauncherUpdate:
                    return "The installed Zenvonix Launcher needs to be updated to a newer version.";
                case ErrorCode.FilesMissingInCache:
                    return "Required files for the application missing from client cache.";
                case ErrorCode.CheckSumsClientServerMismatch:
                    return "Could not verify the authenticity of the software. Someone might have tampered with the software.";
                case ErrorCode.NotEnoughDiskSpace:
                    return "There is not enough disk space to install the required software. Please free some disk space and try again.";
                case ErrorCode.ServerCertificateNotTrusted:
                    return "Could not connect to the server. The TLS certificate is not trusted.";
                case ErrorCode.CouldNotVerifySoftwareServer:
                    return "Could not verify the authenticity of the server.";
                case ErrorCode.CouldNotDownloadRequiredSoftware:
                    return "Could not download the required software.";
                case ErrorCode.StartFileNotFound:
                    return "Could not find the correct files to run.";
                case ErrorCode.StartDirectoryNotFound:
                    return "Could not find the correct version of the software to run.";
                case ErrorCode.StartWithInvalidSignature:
                    return "Could not verify the integrity of the program.";
                case ErrorCode.StartWithoutValidMetadata:
                    return "The given configuration was not valid.";
                case ErrorCode.StartWithIllegalParameter:
                    return "Illegal characters encountered in arguments.";
                case ErrorCode.StartUnknownError:
                    return "The source and reason for the error is unknown.";
                case ErrorCode.AnotherProcessIsRunning:
                    return "Another Launcher process is already running.";
                default:
                    throw new ArgumentOutOfRangeException(nameof(code));
            }
        }

        /// <summary>
        /// Only None and AnotherProcessIsRunning are hidden. The rest are listed one by one and
        /// there is no default that returns true, so a member missing from this switch throws
        /// instead of being shown.
        /// </summary>
        public static bool ShowErrorToUser(ErrorCode code)
        {
            switch (code)
            {
                case ErrorCode.None:
                case ErrorCode.AnotherProcessIsRunning:
                    return false;
                case ErrorCode.UnknownUnhandledError:
                case ErrorCode.SoftwareServerUnreachable:
                case ErrorCode.SoftwareServerIncompatibleVersion:
                case ErrorCode.SoftwareServerOtherError:
                case ErrorCode.SoftwareServerRequiresLauncherUpdate:
                case ErrorCode.FilesMissingInCache:
                case ErrorCode.CheckSumsClientServerMismatch:
                case ErrorCode.NotEnoughDiskSpace:
                case ErrorCode.ServerCertificateNotTrusted:
                case ErrorCode.CouldNotVerifySoftwareServer:
                case ErrorCode.CouldNotDownloadRequiredSoftware:
                case ErrorCode.StartFileNotFound:
                case ErrorCode.StartDirectoryNotFound:
                case ErrorCode.StartWithInvalidSignature:
                case ErrorCode.StartWithoutValidMetadata:
                case ErrorCode.StartWithIllegalParameter:
                case ErrorCode.StartUnknownError:
                    return true;
                default:
                    throw new ArgumentOutOfRangeException(nameof(code));
            }
        }
    }
}
