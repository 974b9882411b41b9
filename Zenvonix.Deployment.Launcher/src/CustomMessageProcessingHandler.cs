using System.Net.Http;

namespace Zenvonix.Deployment.Launcher
{
    /// <summary>
    /// Pass-through handler around the given HttpClientHandler; requests and responses go through
    /// unchanged.
    /// </summary>
    internal class CustomMessageProcessingHandler : MessageProcessingHandler
    {
        public CustomMessageProcessingHandler(HttpClientHandler innerHandler) : base(innerHandler)
        {
        }

        protected override HttpRequestMessage ProcessRequest(HttpRequestMessage request, System.Threading.CancellationToken cancellationToken)
        {
            return request;
        }

        protected override HttpResponseMessage ProcessResponse(HttpResponseMessage response, System.Threading.CancellationToken cancellationToken)
        {
            return response;
        }
    }
}
