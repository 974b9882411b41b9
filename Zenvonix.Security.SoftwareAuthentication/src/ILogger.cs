/*
 * Plain-string logging at four severity levels, used by the sources, the certificate checks and
 * the authenticator.
 */
namespace Zenvonix.Security.SoftwareAuthentication
{
    public interface ILogger
    {
        void Error(string message);

        void Warning(string message);

        void Information(string message);

        void Debug(string message);
    }
}
