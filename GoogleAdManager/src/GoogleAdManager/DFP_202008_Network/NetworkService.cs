/*
 * Each operation has a request message that carries a RequestHeader as a SOAP header and a
 * response message that carries a ResponseHeader and an rval body. NetworkServiceInterfaceClient
 * forwards the message forms to the channel that WCF builds from the contract. getAllNetworks also
 * has a simpler form that wraps the header into a request and splits the answer into the network
 * array and the response header. The data types use XmlSerializer attributes with fixed element
 * order and share the one namespace in Ns.
 */
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading.Tasks;
using System.Xml.Serialization;

// The data types, messages and client of the Ad Manager API's NetworkService (v202008) in the shape
// of a WCF service reference, for the contract in INetworkService.cs. Only the members that the
// connector reads are here; the contract's other operations pass their messages through.
namespace GoogleAdManager.DFP_202008_Network
{
    /// <summary>
    /// One source for the XML namespace, used by every type and message below so they are all
    /// written and read in it; elements in another namespace would not be matched.
    /// </summary>
    internal static class Ns
    {
        internal const string V202008 = "https://www.google.com/apis/ads/publisher/v202008";
    }

    /// <summary>The RequestHeader of every call (Mono writes message headers with the data contract serializer).</summary>
    [XmlType(Namespace = Ns.V202008), DataContract(Namespace = Ns.V202008)]
    public class SoapRequestHeader
    {
        /// <summary>
        /// EmitDefaultValue = false leaves a null networkCode out of the header instead of writing
        /// an empty element.
        /// </summary>
        [XmlElement(Order = 0), DataMember(Order = 0, EmitDefaultValue = false)] public string networkCode { get; set; }
        [XmlElement(Order = 1), DataMember(Order = 1, EmitDefaultValue = false)] public string applicationName { get; set; }
    }

    /// <summary>The ResponseHeader of every answer.</summary>
    [XmlType(Namespace = Ns.V202008)]
    public class SoapResponseHeader
    {
        /// <summary>
        /// XmlSerializer requires Order on all members of a class once one has it, so a new member
        /// here needs its own Order or serialization of the type fails.
        /// </summary>
        [XmlElement(Order = 0)] public string requestId { get; set; }
        [XmlElement(Order = 1)] public long responseTime { get; set; }
    }

    /// <summary>The detail of a SOAP fault.</summary>
    [XmlType(Namespace = Ns.V202008)]
    [XmlInclude(typeof(ApiException))]
    public class ApplicationException
    {
        /// <summary>
        /// The fault text, read from the detail element of a SOAP fault.
        /// </summary>
        [XmlElement(Order = 0)] public string message { get; set; }
    }

    /// <summary>
    /// Has no members of its own; it exists so that a fault detail typed as ApiException maps to a
    /// known class, through the XmlInclude on its base.
    /// </summary>
    [XmlType(Namespace = Ns.V202008)]
    public class ApiException : ApplicationException
    {
    }

    [XmlType(Namespace = Ns.V202008)]
    public class Network
    {
        /// <summary>
        /// Value-type fields without Specified flags: an element missing from the answer leaves 0,
        /// or false for isTest.
        /// </summary>
        [XmlElement(Order = 0)] public long id { get; set; }
        [XmlElement(Order = 1)] public string displayName { get; set; }
        [XmlElement(Order = 2)] public string networkCode { get; set; }
        [XmlElement(Order = 3)] public string propertyCode { get; set; }
        [XmlElement(Order = 4)] public string timeZone { get; set; }
        [XmlElement(Order = 5)] public string currencyCode { get; set; }
        [XmlElement(Order = 6)] public bool isTest { get; set; }
    }

    /// <summary>
    /// IsWrapped puts the body inside one element named after the operation, in the API namespace.
    /// </summary>
    [MessageContract(WrapperName = "getAllNetworks", WrapperNamespace = Ns.V202008, IsWrapped = true)]
    public class getAllNetworksRequest
    {
        /// <summary>
        /// Sent as a SOAP header, not inside the body wrapper.
        /// </summary>
        [MessageHeader(Namespace = Ns.V202008)] public SoapRequestHeader RequestHeader;
    }

    [MessageContract(WrapperName = "getAllNetworksResponse", WrapperNamespace = Ns.V202008, IsWrapped = true)]
    public class getAllNetworksResponse
    {
        [MessageHeader(Namespace = Ns.V202008)] public SoapResponseHeader ResponseHeader;
        /// <summary>
        /// XmlElement on an array writes each network as its own rval element, with no enclosing
        /// array element.
        /// </summary>
        [MessageBodyMember(Namespace = Ns.V202008, Order = 0)] [XmlElement("rval")] public Network[] rval;
    }

    [MessageContract(WrapperName = "getCurrentNetwork", WrapperNamespace = Ns.V202008, IsWrapped = true)]
    public class getCurrentNetworkRequest
    {
        [MessageHeader(Namespace = Ns.V202008)] public SoapRequestHeader RequestHeader;
    }

    [MessageContract(WrapperName = "getCurrentNetworkResponse", WrapperNamespace = Ns.V202008, IsWrapped = true)]
    public class getCurrentNetworkResponse
    {
        [MessageHeader(Namespace = Ns.V202008)] public SoapResponseHeader ResponseHeader;
        /// <summary>
        /// A single network in rval, unlike the array that getAllNetworks returns.
        /// </summary>
        [MessageBodyMember(Namespace = Ns.V202008, Order = 0)] public Network rval;
    }

    [MessageContract(WrapperName = "makeTestNetwork", WrapperNamespace = Ns.V202008, IsWrapped = true)]
    public class makeTestNetworkRequest
    {
        [MessageHeader(Namespace = Ns.V202008)] public SoapRequestHeader RequestHeader;
    }

    [MessageContract(WrapperName = "makeTestNetworkResponse", WrapperNamespace = Ns.V202008, IsWrapped = true)]
    public class makeTestNetworkResponse
    {
        [MessageHeader(Namespace = Ns.V202008)] public SoapResponseHeader ResponseHeader;
        [MessageBodyMember(Namespace = Ns.V202008, Order = 0)] public Network rval;
    }

    [MessageContract(WrapperName = "updateNetwork", WrapperNamespace = Ns.V202008, IsWrapped = true)]
    public class updateNetworkRequest
    {
        [MessageHeader(Namespace = Ns.V202008)] public SoapRequestHeader RequestHeader;
        /// <summary>
        /// The body carries the whole Network to update.
        /// </summary>
        [MessageBodyMember(Namespace = Ns.V202008, Order = 0)] public Network network;
    }

    [MessageContract(WrapperName = "updateNetworkResponse", WrapperNamespace = Ns.V202008, IsWrapped = true)]
    public class updateNetworkResponse
    {
        [MessageHeader(Namespace = Ns.V202008)] public SoapResponseHeader ResponseHeader;
        [MessageBodyMember(Namespace = Ns.V202008, Order = 0)] public Network rval;
    }

    /// <summary>
    /// Implements the contract itself so each message form can be forwarded to the channel.
    /// </summary>
    public class NetworkServiceInterfaceClient : ClientBase<NetworkServiceInterface>, NetworkServiceInterface
    {
        public NetworkServiceInterfaceClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress) { }

        /// <summary>
        /// Explicit implementations keep the message forms off the class's public surface; each
        /// only hands the request to the channel.
        /// </summary>
        getAllNetworksResponse NetworkServiceInterface.getAllNetworks(getAllNetworksRequest request) => Channel.getAllNetworks(request);
        /// <summary>
        /// The async forms return the channel's Task unchanged.
        /// </summary>
        Task<getAllNetworksResponse> NetworkServiceInterface.getAllNetworksAsync(getAllNetworksRequest request) => Channel.getAllNetworksAsync(request);
        getCurrentNetworkResponse NetworkServiceInterface.getCurrentNetwork(getCurrentNetworkRequest request) => Channel.getCurrentNetwork(request);
        Task<getCurrentNetworkResponse> NetworkServiceInterface.getCurrentNetworkAsync(getCurrentNetworkRequest request) => Channel.getCurrentNetworkAsync(request);
        makeTestNetworkResponse NetworkServiceInterface.makeTestNetwork(makeTestNetworkRequest request) => Channel.makeTestNetwork(request);
        Task<makeTestNetworkResponse> NetworkServiceInterface.makeTestNetworkAsync(makeTestNetworkRequest request) => Channel.makeTestNetworkAsync(request);
        updateNetworkResponse NetworkServiceInterface.updateNetwork(updateNetworkRequest request) => Channel.updateNetwork(request);
        Task<updateNetworkResponse> NetworkServiceInterface.updateNetworkAsync(updateNetworkRequest request) => Channel.updateNetworkAsync(request);

        /// <summary>
        /// Example: pass a header with a networkCode; the networks arrive through rval and the
        /// response header, with requestId and responseTime, is returned.
        /// </summary>
        public SoapResponseHeader getAllNetworks(SoapRequestHeader RequestHeader, out Network[] rval)
        {
            // The cast is needed to reach the explicit implementation, which is not callable on
            // the class itself.
            var response = ((NetworkServiceInterface)this).getAllNetworks(new getAllNetworksRequest { RequestHeader = RequestHeader });
            rval = response.rval;
            return response.ResponseHeader;
        }
    }
}
