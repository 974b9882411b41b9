using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Zenvonix.Deployment.Launcher
{
    /// <summary>
    /// The launcher's HTTP client; it also serves the library's downloads, such as the
    /// signature carrier.
    /// </summary>
    public interface IHttpClient : Zenvonix.Security.SoftwareAuthentication.IHttpClient
    {
        Task<HttpResponseMessage> GetAsync(Uri requestUri);
    }
}
