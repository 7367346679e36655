/*
 * Asks the ReportDefinitionService which fields a report type has. getReportFields sends the
 * SoapHeader and a ReportDefinitionReportType in a getReportFieldsRequest over the ClientBase
 * channel. It returns the ResponseHeader, with the fields as a ReportDefinitionField array through
 * the out parameter. Unlike the other two service clients, everything here sits in the single CM
 * namespace, contract and data alike.
 */
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Serialization;

// The client of the AdWords API's ReportDefinitionService (v201809) in the shape of a WCF service
// reference: the contract, its messages and the data types, with only the operation and members
// that the connector uses.
namespace GoogleAdWordsConnector.ReportDefinitionService_201809
{
	internal static class Ns
	{
		internal const string CM = "https://adwords.google.com/api/adwords/cm/v201809";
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

	[XmlType(Namespace = Ns.CM)]
	public enum ReportDefinitionReportType
	{
		/// <summary>
		/// XmlSerializer writes an enum value as its member name, so each name must match the
		/// service's text exactly; reordering members changes their numbers but not what is sent.
		/// </summary>
		KEYWORDS_PERFORMANCE_REPORT, AD_PERFORMANCE_REPORT, URL_PERFORMANCE_REPORT, ADGROUP_PERFORMANCE_REPORT,
		CAMPAIGN_PERFORMANCE_REPORT, ACCOUNT_PERFORMANCE_REPORT, GEO_PERFORMANCE_REPORT, SEARCH_QUERY_PERFORMANCE_REPORT,
		AUTOMATIC_PLACEMENTS_PERFORMANCE_REPORT, CAMPAIGN_NEGATIVE_KEYWORDS_PERFORMANCE_REPORT,
		CAMPAIGN_NEGATIVE_PLACEMENTS_PERFORMANCE_REPORT, SHARED_SET_REPORT, CAMPAIGN_SHARED_SET_REPORT,
		SHARED_SET_CRITERIA_REPORT, CREATIVE_CONVERSION_REPORT, CALL_METRICS_CALL_DETAILS_REPORT,
		KEYWORDLESS_QUERY_REPORT, KEYWORDLESS_CATEGORY_REPORT, CRITERIA_PERFORMANCE_REPORT, CLICK_PERFORMANCE_REPORT,
		BUDGET_PERFORMANCE_REPORT, BID_GOAL_PERFORMANCE_REPORT, DISPLAY_KEYWORD_PERFORMANCE_REPORT,
		PLACEHOLDER_FEED_ITEM_REPORT, PLACEMENT_PERFORMANCE_REPORT, CAMPAIGN_NEGATIVE_LOCATIONS_REPORT,
		GENDER_PERFORMANCE_REPORT, AGE_RANGE_PERFORMANCE_REPORT, CAMPAIGN_LOCATION_TARGET_REPORT,
		CAMPAIGN_AD_SCHEDULE_TARGET_REPORT, PAID_ORGANIC_QUERY_REPORT, AUDIENCE_PERFORMANCE_REPORT,
		DISPLAY_TOPICS_PERFORMANCE_REPORT, USER_AD_DISTANCE_REPORT, SHOPPING_PERFORMANCE_REPORT,
		PRODUCT_PARTITION_REPORT, LABEL_REPORT, FINAL_URL_REPORT, VIDEO_PERFORMANCE_REPORT, TOP_CONTENT_PERFORMANCE_REPORT,
		PLACEHOLDER_REPORT, AD_CUSTOMIZERS_FEED_ITEM_REPORT, LANDING_PAGE_REPORT, MARKETPLACE_PERFORMANCE_REPORT,
		UNKNOWN
	}

	/// <summary>One field of a report type.</summary>
	[XmlType(Namespace = Ns.CM)]
	public class ReportDefinitionField
	{
		/// <summary>
		/// fieldType and fieldBehavior stay plain strings, so any text the service returns for them
		/// reads without the error an unmatched enum name would raise.
		/// </summary>
		[XmlElement(Order = 0)] public string fieldName { get; set; }
		[XmlElement(Order = 1)] public string displayFieldName { get; set; }
		[XmlElement(Order = 2)] public string xmlAttributeName { get; set; }
		[XmlElement(Order = 3)] public string fieldType { get; set; }
		[XmlElement(Order = 4)] public string fieldBehavior { get; set; }
		/// <summary>
		/// Order appears on every member because XmlSerializer refuses a type that sets it on only
		/// some; the numbers fix the element sequence.
		/// </summary>
		[XmlElement(Order = 5)] public bool canSelect { get; set; }
		[XmlElement(Order = 6)] public bool canFilter { get; set; }
		[XmlElement(Order = 7)] public bool isBeta { get; set; }
		[XmlElement(Order = 8)] public bool isZeroRowCompatible { get; set; }
	}

	[ServiceContract(Namespace = Ns.CM, ConfigurationName = "ReportDefinitionService_201809.ReportDefinitionServiceInterface")]
	public interface ReportDefinitionServiceInterface
	{
		[OperationContract(Action = "", ReplyAction = "*")]
		[XmlSerializerFormat(SupportFaults = true)]
		getReportFieldsResponse getReportFields(getReportFieldsRequest request);
	}

	[MessageContract(WrapperName = "getReportFields", WrapperNamespace = Ns.CM, IsWrapped = true)]
	public class getReportFieldsRequest
	{
		[MessageHeader(Namespace = Ns.CM)] public SoapHeader RequestHeader;
		/// <summary>
		/// reportType is the only body member, so the getReportFields wrapper holds one reportType
		/// element whose text is the enum name, e.g. AD_PERFORMANCE_REPORT.
		/// </summary>
		[MessageBodyMember(Namespace = Ns.CM, Order = 0)] public ReportDefinitionReportType reportType;
	}

	[MessageContract(WrapperName = "getReportFieldsResponse", WrapperNamespace = Ns.CM, IsWrapped = true)]
	public class getReportFieldsResponse
	{
		[MessageHeader(Namespace = Ns.CM)] public SoapResponseHeader ResponseHeader;
		/// <summary>
		/// Each field arrives as its own rval element beside the others, so a report type with 40
		/// fields gives 40 rval siblings and an array of 40.
		/// </summary>
		[MessageBodyMember(Namespace = Ns.CM, Order = 0)] [XmlElement("rval")] public ReportDefinitionField[] rval;
	}

	public class ReportDefinitionServiceInterfaceClient : ClientBase<ReportDefinitionServiceInterface>, ReportDefinitionServiceInterface
	{
		public ReportDefinitionServiceInterfaceClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress) { }

		/// <summary>
		/// The explicit member only forwards to the channel; the public overload reaches it through
		/// a cast to the interface, since an explicit member cannot be called on the class
		/// directly.
		/// </summary>
		getReportFieldsResponse ReportDefinitionServiceInterface.getReportFields(getReportFieldsRequest request) => Channel.getReportFields(request);

		public SoapResponseHeader getReportFields(SoapHeader RequestHeader, ReportDefinitionReportType reportType, out ReportDefinitionField[] rval)
		{
			var response = ((ReportDefinitionServiceInterface)this).getReportFields(new getReportFieldsRequest { RequestHeader = RequestHeader, reportType = reportType });
			// The out array and the returned header come from the same response, so the caller
			// gets the request id alongside the fields of that one call.
			rval = response.rval;
			return response.ResponseHeader;
		}
	}
}
