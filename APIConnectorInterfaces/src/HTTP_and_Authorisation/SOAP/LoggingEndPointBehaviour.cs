/*
 * Captures the text of the last SOAP reply received by a WCF client endpoint. Once added to an
 * endpoint's behaviours, it registers a message inspector on the client runtime. That inspector's
 * AfterReceiveReply writes reply.ToString() into SOAPResponse on the owning behaviour, and
 * outgoing requests pass through unchanged.
 */
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel;

namespace APIConnectorInterfaces.HTTP_and_Authorisation.SOAP
{
    public class LoggingEndPointBehaviour : IEndpointBehavior
    {
        /// <summary>
        /// Overwritten by each reply, so it holds only the latest response; null until a reply
        /// arrives.
        /// </summary>
        public string SOAPResponse { get; private set; }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        { }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            clientRuntime.MessageInspectors.Add(new Interceptor(this));
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        { }

        public void Validate(ServiceEndpoint endpoint)
        { }

        private class Interceptor : IClientMessageInspector
        {
            private readonly LoggingEndPointBehaviour _parent;
            internal Interceptor(LoggingEndPointBehaviour parent)
            {
                _parent = parent;
            }

            public void AfterReceiveReply(ref Message reply, object correlationState)
            {
                _parent.SOAPResponse = reply.ToString();
            }

            public object BeforeSendRequest(ref Message request, IClientChannel channel)
            {
                // No correlation state is needed between request and reply, so null is returned.
                return null;
            }

        }
    }
}
