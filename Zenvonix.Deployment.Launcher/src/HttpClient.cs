/*
 * Wraps a single System.Net.Http.HttpClient for all of the launcher's requests. At construction it
 * builds the handler chain: an HttpClientHandler loaded with client-authentication certificates
 * from the current user's personal store, wrapped in the pass-through
 * CustomMessageProcessingHandler. If the certificate lookup fails, the failure is only logged, and
 * the client is still created without certificates. The GET, JSON POST and progress-reporting
 * download calls all go through this one shared instance, as do the default headers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Zenvonix.Deployment.Launcher
{
    public class HttpClient : IHttpClient
    {
        private readonly System.Net.Http.HttpClient httpClient;
        private readonly ILogger logger;

        public HttpClient(ILogger logger)
        {
            // Tags this wrapper's log events with HttpClient as their source context.
            this.logger = logger.ForContext<HttpClient>();
            httpClient = new System.Net.Http.HttpClient(CreateCertificateHttpMessageHandler());
        }

        private HttpMessageHandler CreateCertificateHttpMessageHandler()
        {
            HttpClientHandler clientHandler = new HttpClientHandler();
            // With Manual, only the certificates added to ClientCertificates below are offered to
            // servers. The handler does not pick certificates from the store by itself.
            clientHandler.ClientCertificateOptions = ClientCertificateOption.Manual;
            try
            {
                GetClientAuthCertificateCandidates()
                    .ForEach(x => clientHandler.ClientCertificates.Add(x));
            }
            catch (Exception e)
            {
                logger.Warning($"Failed to get client certificates, will continue anyway.\r\n{e}");
            }

            return new CustomMessageProcessingHandler(clientHandler);
        }

        private List<X509Certificate2> GetClientAuthCertificateCandidates()
        {
            using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);
                // The filters narrow the set step by step: certificates valid at the current time,
                // where true also drops those that fail validation; then those with the
                // DigitalSignature key usage; then those with the client-authentication extended
                // key usage; and finally only those that have a private key.
                var candidates = store.Certificates
                    .Find(X509FindType.FindByTimeValid, DateTime.Now, true)
                    .Find(X509FindType.FindByKeyUsage, X509KeyUsageFlags.DigitalSignature, false)
                    .Find(X509FindType.FindByApplicationPolicy, "1.3.6.1.5.5.7.3.2", false)
                    .Cast<X509Certificate2>()
                    .Where(x => x.HasPrivateKey);

                var result = candidates.ToList();
                if (result.Count > 0)
                {
                    string thumbprints = string.Join(",", result.Select(c => c.Thumbprint));
                    // Adds the plural "s" to both nouns in the message when more than one
                    // certificate is found.
                    string s = result.Count > 1 ? "s" : "";
                    logger.Debug($"Found {result.Count} valid client certificate{s} in Current User > Personal store with thumbprint{s}: {thumbprints}");
                }

                return result;
            }
        }

        /// <summary>
        /// Headers set here apply to every request sent through this wrapper.
        /// </summary>
        public HttpRequestHeaders DefaultRequestHeaders => httpClient.DefaultRequestHeaders;

        public Task<HttpResponseMessage> GetAsync(Uri requestUri)
        {
            return httpClient.GetAsync(requestUri);
        }

        public Task<HttpResponseMessage> PostAsync(Uri requestUri, string jsonContent)
        {
            // The caller must pass JSON that is already serialized. It is sent as UTF-8 with the
            // media type application/json.
            StringContent content = new StringContent(jsonContent, Encoding.UTF8, "application/json");

            return httpClient.PostAsync(requestUri, content);
        }

        public Task<HttpStatusCode> DownloadAsync(Uri requestUri, Stream destination, IProgress<float> onProgress, CancellationToken cancellationToken = default)
        {
            // Delegates to the DownloadAsync extension, which returns the status code instead of
            // throwing on a failed response.
            return httpClient.DownloadAsync(requestUri, destination, onProgress, cancellationToken);
        }
    }
}
