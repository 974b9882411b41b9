/*
 * A pass-through message handler: both overrides return the message they receive unchanged, so
 * requests and responses go to and come from the wrapped HttpClientHandler as they are.
 */
using System.Net.Http;
using System.Threading;

namespace Zenvonix.Deployment.Launcher
{
    internal class CustomMessageProcessingHandler : MessageProcessingHandler
    {
        public CustomMessageProcessingHandler(HttpClientHandler innerHandler) : base(innerHandler)
        {
        }

        protected override HttpRequestMessage ProcessRequest(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            return request;
        }

        protected override HttpResponseMessage ProcessResponse(HttpResponseMessage response, CancellationToken cancellationToken)
        {
            return response;
        }
    }
}
