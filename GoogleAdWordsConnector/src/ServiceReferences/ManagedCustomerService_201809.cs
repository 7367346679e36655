/*
 * Fetches the managed customer accounts. get takes a SoapHeader and a Selector naming the wanted
 * fields and packs both into a getRequest. It sends that on the ClientBase channel and hands back
 * the ResponseHeader, with the ManagedCustomerPage through the out parameter. Selector, SoapHeader
 * and SoapResponseHeader are in the CM namespace and the remaining types in MCM. The selector
 * still travels inside the MCM get wrapper, so the two namespaces mix within one request body.
 */
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Serialization;

// The client of the AdWords API's ManagedCustomerService (v201809) in the shape of a WCF service
// reference: the contract, its messages and the data types, with only the operation and members
// that the connector uses.
namespace GoogleAdWordsConnector.ManagedCustomerService_201809
{
	internal static class Ns
	{
		internal const string CM = "https://adwords.google.com/api/adwords/cm/v201809";
		internal const string MCM = "https://adwords.google.com/api/adwords/mcm/v201809";
	}

	/// <summary>The RequestHeader of every call (Mono writes message headers with the data contract serializer).</summary>
	[XmlType(Namespace = Ns.CM), DataContract(Namespace = Ns.CM)]
	public class SoapHeader
	{
		[XmlElement(Order = 0), DataMember(Order = 0, EmitDefaultValue = false)] public string clientCustomerId { get; set; }
		[XmlElement(Order = 1), DataMember(Order = 1, EmitDefaultValue = false)] public string developerToken { get; set; }
	}

	/// <summary>The ResponseHeader of every answer.</summary>
	[XmlType(Namespace = Ns.CM)]
	public class SoapResponseHeader
	{
		[XmlElement(Order = 0)] public string requestId { get; set; }
	}

	/// <summary>The fields to return.</summary>
	[XmlType(Namespace = Ns.CM)]
	public class Selector
	{
		/// <summary>
		/// Each name goes out as its own fields element, e.g. { "a", "b" } gives two sibling fields
		/// elements rather than one element with children.
		/// </summary>
		[XmlElement("fields", Order = 0)] public string[] fields { get; set; }
	}

	[XmlType(Namespace = Ns.MCM)]
	public class AccountLabel
	{
		[XmlElement(Order = 0)] public long id { get; set; }
		[XmlElement(Order = 1)] public string name { get; set; }
	}

	/// <summary>
	/// Order is set on every member because XmlSerializer rejects a type where only some members
	/// carry it; the numbers give the sequence of the service's elements.
	/// </summary>
	[XmlType(Namespace = Ns.MCM)]
	public class ManagedCustomer
	{
		[XmlElement(Order = 0)] public string name { get; set; }
		[XmlElement(Order = 1)] public long customerId { get; set; }
		[XmlElement(Order = 2)] public bool canManageClients { get; set; }
		[XmlElement(Order = 3)] public string currencyCode { get; set; }
		[XmlElement(Order = 4)] public string dateTimeZone { get; set; }
		[XmlElement(Order = 5)] public bool testAccount { get; set; }
		/// <summary>
		/// Labels appear as repeated accountLabels elements directly inside the customer, so an
		/// account with two labels yields an array of two.
		/// </summary>
		[XmlElement("accountLabels", Order = 6)] public AccountLabel[] accountLabels { get; set; }
	}

	[XmlType(Namespace = Ns.MCM)]
	public class ManagedCustomerPage
	{
		[XmlElement("entries", Order = 0)] public ManagedCustomer[] entries { get; set; }
	}

	[ServiceContract(Namespace = Ns.MCM, ConfigurationName = "ManagedCustomerService_201809.ManagedCustomerServiceInterface")]
	public interface ManagedCustomerServiceInterface
	{
		/// <summary>
		/// The reply is read with XmlSerializer, and with SupportFaults true the details of a SOAP
		/// fault are read by it as well.
		/// </summary>
		[OperationContract(Action = "", ReplyAction = "*")]
		[XmlSerializerFormat(SupportFaults = true)]
		getResponse get(getRequest request);
	}

	[MessageContract(WrapperName = "get", WrapperNamespace = Ns.MCM, IsWrapped = true)]
	public class getRequest
	{
		[MessageHeader(Namespace = Ns.MCM)] public SoapHeader RequestHeader;
		[MessageBodyMember(Namespace = Ns.MCM, Order = 0)] public Selector serviceSelector;
	}

	[MessageContract(WrapperName = "getResponse", WrapperNamespace = Ns.MCM, IsWrapped = true)]
	public class getResponse
	{
		[MessageHeader(Namespace = Ns.MCM)] public SoapResponseHeader ResponseHeader;
		[MessageBodyMember(Namespace = Ns.MCM, Order = 0)] public ManagedCustomerPage rval;
	}

	public class ManagedCustomerServiceInterfaceClient : ClientBase<ManagedCustomerServiceInterface>, ManagedCustomerServiceInterface
	{
		public ManagedCustomerServiceInterfaceClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress) { }

		/// <summary>
		/// Being an explicit implementation, this form is reachable only through the interface;
		/// callers use the overload below, which builds the request for them.
		/// </summary>
		getResponse ManagedCustomerServiceInterface.get(getRequest request) => Channel.get(request);

		public SoapResponseHeader get(SoapHeader RequestHeader, Selector serviceSelector, out ManagedCustomerPage rval)
		{
			var response = ((ManagedCustomerServiceInterface)this).get(new getRequest { RequestHeader = RequestHeader, serviceSelector = serviceSelector });
			rval = response.rval;
			return response.ResponseHeader;
		}
	}
}
