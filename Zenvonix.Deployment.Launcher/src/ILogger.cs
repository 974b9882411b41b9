using System.Collections.Generic;

namespace Zenvonix.Deployment.Launcher
{
    /// <summary>
    /// The launcher's logger; it is also the library's, so it goes straight into the library's
    /// classes.
    /// </summary>
    public interface ILogger : Zenvonix.Security.SoftwareAuthentication.ILogger
    {
        void Verbose(string message);

        ILogger ForContext(string propertyName, object value);

        ILogger ForContext<TSource>();

        /// <summary>
        /// The lines logged so far, shown to the user with an error.
        /// </summary>
        IReadOnlyCollection<string> GetTroubleshootingLogs();
    }
}
