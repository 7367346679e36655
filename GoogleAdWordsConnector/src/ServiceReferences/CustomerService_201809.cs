/*
 * Calls getCustomers on the AdWords CustomerService through WCF. The public getCustomers overload
 * wraps the caller's SoapHeader in a getCustomersRequest, and the explicit interface member passes
 * it to the ClientBase channel. The answer is then unpacked into its rval array and
 * ResponseHeader. The header types sit in the CM namespace, while the operation, its wrapper
 * elements and Customer sit in MCM. Each attribute must keep its own namespace or the elements no
 * longer match the service's. Bodies go through XmlSerializer and the request header through the
 * data contract serializer, so SoapHeader carries both kinds of attributes.
 */
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Serialization;

// The client of the AdWords API's CustomerService (v201809) in the shape of a WCF service
// reference: the contract, its messages and the data types, with only the operation and members
// that the connector uses.
namespace GoogleAdWordsConnector.CustomerService_201809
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
		/// <summary>
		/// EmitDefaultValue false leaves a null id or token out of the header entirely, instead of
		/// writing an empty element.
		/// </summary>
		[XmlElement(Order = 0), DataMember(Order = 0, EmitDefaultValue = false)] public string clientCustomerId { get; set; }
		[XmlElement(Order = 1), DataMember(Order = 1, EmitDefaultValue = false)] public string developerToken { get; set; }
	}

	/// <summary>The ResponseHeader of every answer.</summary>
	[XmlType(Namespace = Ns.CM)]
	public class SoapResponseHeader
	{
		[XmlElement(Order = 0)] public string requestId { get; set; }
	}

	[XmlType(Namespace = Ns.MCM)]
	public class Customer
	{
		[XmlElement(Order = 0)] public long customerId { get; set; }
		[XmlElement(Order = 1)] public string currencyCode { get; set; }
		[XmlElement(Order = 2)] public string dateTimeZone { get; set; }
		[XmlElement(Order = 3)] public string descriptiveName { get; set; }
		[XmlElement(Order = 4)] public bool canManageClients { get; set; }
		[XmlElement(Order = 5)] public bool testAccount { get; set; }
	}

	[ServiceContract(Namespace = Ns.MCM, ConfigurationName = "CustomerService_201809.CustomerServiceInterface")]
	public interface CustomerServiceInterface
	{
		/// <summary>
		/// An empty Action and a ReplyAction of "*" mean that no particular SOAP action is sent and
		/// any reply action is accepted.
		/// </summary>
		[OperationContract(Action = "", ReplyAction = "*")]
		[XmlSerializerFormat(SupportFaults = true)]
		getCustomersResponse getCustomers(getCustomersRequest request);
	}

	[MessageContract(WrapperName = "getCustomers", WrapperNamespace = Ns.MCM, IsWrapped = true)]
	public class getCustomersRequest
	{
		[MessageHeader(Namespace = Ns.MCM)] public SoapHeader RequestHeader;
	}

	[MessageContract(WrapperName = "getCustomersResponse", WrapperNamespace = Ns.MCM, IsWrapped = true)]
	public class getCustomersResponse
	{
		[MessageHeader(Namespace = Ns.MCM)] public SoapResponseHeader ResponseHeader;
		/// <summary>
		/// XmlElement on the array makes each Customer its own sibling rval element inside the
		/// wrapper, so three accounts arrive as three rval elements, not as one element holding
		/// items.
		/// </summary>
		[MessageBodyMember(Namespace = Ns.MCM, Order = 0)] [XmlElement("rval")] public Customer[] rval;
	}

	public class CustomerServiceInterfaceClient : ClientBase<CustomerServiceInterface>, CustomerServiceInterface
	{
		public CustomerServiceInterfaceClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress) { }

		getCustomersResponse CustomerServiceInterface.getCustomers(getCustomersRequest request) => Channel.getCustomers(request);

		public SoapResponseHeader getCustomers(SoapHeader RequestHeader, out Customer[] rval)
		{
			var response = ((CustomerServiceInterface)this).getCustomers(new getCustomersRequest { RequestHeader = RequestHeader });
			rval = response.rval;
			return response.ResponseHeader;
		}
	}
}
