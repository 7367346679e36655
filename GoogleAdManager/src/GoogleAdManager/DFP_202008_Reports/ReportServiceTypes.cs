/*
 * Declares the data types and messages of the Ad Manager ReportService: a ReportJob carrying a
 * ReportQuery for runReportJob, and the page of saved queries returned by
 * getSavedQueriesByStatement. Each request message carries a RequestHeader as a SOAP header, and
 * each response carries a ResponseHeader plus an rval body. Enums are written by member name, so
 * their names are the strings sent and parsed. Value-type fields that may be left out have a
 * companion XmlIgnore Specified flag. XmlSerializer writes such a field only while its flag is
 * true.
 */
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Xml.Serialization;

// The data types and messages of the Ad Manager API's ReportService (v202008) that the connector
// uses, in the shape of a WCF service reference (XmlSerializer contracts). Only the members that
// the connector sets or reads are here.
namespace GoogleAdManager.DFP_202008_Reports
{
    /// <summary>
    /// One source for the XML namespace used by every type and message here.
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
        /// EmitDefaultValue = false leaves a null networkCode out of the header.
        /// </summary>
        [XmlElement(Order = 0), DataMember(Order = 0, EmitDefaultValue = false)] public string networkCode { get; set; }
        [XmlElement(Order = 1), DataMember(Order = 1, EmitDefaultValue = false)] public string applicationName { get; set; }
    }

    /// <summary>The ResponseHeader of every answer.</summary>
    [XmlType(Namespace = Ns.V202008)]
    public class SoapResponseHeader
    {
        [XmlElement(Order = 0)] public string requestId { get; set; }
        [XmlElement(Order = 1)] public long responseTime { get; set; }
    }

    /// <summary>The detail of a SOAP fault.</summary>
    [XmlType(Namespace = Ns.V202008)]
    [XmlInclude(typeof(ApiException))]
    public class ApplicationException
    {
        /// <summary>
        /// The fault text from the detail of a SOAP fault.
        /// </summary>
        [XmlElement(Order = 0)] public string message { get; set; }
    }

    /// <summary>
    /// Has no members; it exists so that a detail typed as ApiException maps to a known class,
    /// through the XmlInclude on its base.
    /// </summary>
    [XmlType(Namespace = Ns.V202008)]
    public class ApiException : ApplicationException
    {
    }

    [XmlType(Namespace = Ns.V202008)]
    public class Date
    {
        [XmlElement(Order = 0)] public int year { get; set; }
        /// <summary>
        /// Each Specified flag controls its field: new Date { year = 2020, month = 8, day = 1 }
        /// with no flags set is written as an empty date element.
        /// </summary>
        [XmlIgnore] public bool yearSpecified { get; set; }
        [XmlElement(Order = 1)] public int month { get; set; }
        [XmlIgnore] public bool monthSpecified { get; set; }
        [XmlElement(Order = 2)] public int day { get; set; }
        [XmlIgnore] public bool daySpecified { get; set; }
    }

    /// <summary>A filter in PQL, e.g. "WHERE status = 'ACTIVE' LIMIT 30".</summary>
    [XmlType(Namespace = Ns.V202008)]
    public class Statement
    {
        /// <summary>
        /// PQL filter text, such as a WHERE clause with LIMIT.
        /// </summary>
        [XmlElement(Order = 0)] public string query { get; set; }
    }

    [XmlType(Namespace = Ns.V202008)]
    public enum Dimension
    {
        /// <summary>
        /// XmlSerializer writes the member name as the value, so renaming a member changes what is
        /// sent; the numeric values are never used on the wire.
        /// </summary>
        MONTH_AND_YEAR, WEEK, DATE, DAY, HOUR, LINE_ITEM_ID, LINE_ITEM_NAME, LINE_ITEM_TYPE, ORDER_ID, ORDER_NAME,
        ADVERTISER_ID, ADVERTISER_NAME, SALESPERSON_ID, SALESPERSON_NAME, CREATIVE_ID, CREATIVE_NAME, CREATIVE_TYPE,
        CREATIVE_SIZE, AD_UNIT_ID, AD_UNIT_NAME, PLACEMENT_ID, PLACEMENT_NAME, TARGETING, DEVICE_CATEGORY_ID,
        DEVICE_CATEGORY_NAME, COUNTRY_CRITERIA_ID, COUNTRY_NAME, REGION_NAME, CITY_NAME, BROWSER_NAME,
        OPERATING_SYSTEM_VERSION_NAME, CUSTOM_CRITERIA, CUSTOM_TARGETING_VALUE_ID, AD_EXCHANGE_DFP_AD_UNIT,
        AD_EXCHANGE_AD_FORMAT_NAME, AD_EXCHANGE_DEVICE_CATEGORY, AD_EXCHANGE_COUNTRY_NAME
    }

    [XmlType(Namespace = Ns.V202008)]
    public enum DimensionAttribute
    {
        LINE_ITEM_LABELS, LINE_ITEM_START_DATE_TIME, LINE_ITEM_END_DATE_TIME, LINE_ITEM_COST_TYPE,
        LINE_ITEM_COST_PER_UNIT, LINE_ITEM_GOAL_QUANTITY, LINE_ITEM_PRIORITY, ORDER_START_DATE_TIME,
        ORDER_END_DATE_TIME, ORDER_PO_NUMBER, ORDER_TRAFFICKER, ADVERTISER_EXTERNAL_ID, ADVERTISER_TYPE,
        AD_UNIT_CODE, CREATIVE_CLICK_THROUGH_URL
    }

    /// <summary>
    /// The schema name has a dot that a C# identifier cannot hold, so TypeName maps it.
    /// </summary>
    [XmlType(TypeName = "ReportQuery.AdUnitView", Namespace = Ns.V202008)]
    public enum ReportQueryAdUnitView
    {
        TOP_LEVEL, FLAT, HIERARCHICAL
    }

    [XmlType(Namespace = Ns.V202008)]
    public enum TimeZoneType
    {
        UNKNOWN, PUBLISHER, PACIFIC, AD_EXCHANGE
    }

    [XmlType(Namespace = Ns.V202008)]
    public enum ReportJobStatus
    {
        /// <summary>
        /// The client's getReportJobStatus parses the answer with Enum.Parse, so a status name not
        /// listed here throws.
        /// </summary>
        COMPLETED, IN_PROGRESS, FAILED, UNKNOWN
    }

    [XmlType(Namespace = Ns.V202008)]
    public enum ExportFormat
    {
        TSV, TSV_EXCEL, CSV_DUMP, XML, XLSX
    }

    /// <summary>What a report asks for; the Specified flags send the value-type fields.</summary>
    [XmlType(Namespace = Ns.V202008)]
    public class ReportQuery
    {
        /// <summary>
        /// Each dimension is written as its own dimensions element, with no enclosing array
        /// element.
        /// </summary>
        [XmlElement("dimensions", Order = 0)] public Dimension[] dimensions { get; set; }
        /// <summary>
        /// Written only while adUnitViewSpecified is true; otherwise it is left out even if set.
        /// </summary>
        [XmlElement(Order = 1)] public ReportQueryAdUnitView adUnitView { get; set; }
        [XmlIgnore] public bool adUnitViewSpecified { get; set; }
        [XmlElement("columns", Order = 2)] public Column[] columns { get; set; }
        [XmlElement("dimensionAttributes", Order = 3)] public DimensionAttribute[] dimensionAttributes { get; set; }
        /// <summary>
        /// Custom field ids repeat as customFieldIds elements.
        /// </summary>
        [XmlElement("customFieldIds", Order = 4)] public long[] customFieldIds { get; set; }
        /// <summary>
        /// Reference types need no flag: a null start or end date is simply not written.
        /// </summary>
        [XmlElement(Order = 5)] public Date startDate { get; set; }
        [XmlElement(Order = 6)] public Date endDate { get; set; }
        /// <summary>
        /// Sent only while dateRangeTypeSpecified is true.
        /// </summary>
        [XmlElement(Order = 7)] public DateRangeType dateRangeType { get; set; }
        [XmlIgnore] public bool dateRangeTypeSpecified { get; set; }
        [XmlElement(Order = 8)] public Statement statement { get; set; }
        /// <summary>
        /// Sent only while timeZoneTypeSpecified is true.
        /// </summary>
        [XmlElement(Order = 9)] public TimeZoneType timeZoneType { get; set; }
        [XmlIgnore] public bool timeZoneTypeSpecified { get; set; }
    }

    [XmlType(Namespace = Ns.V202008)]
    public class ReportJob
    {
        /// <summary>
        /// id has no Specified flag, so it is always written. runReportJob returns the job with its
        /// id in rval, and that id is what getReportJobStatus and getReportDownloadUrlWithOptions
        /// take.
        /// </summary>
        [XmlElement(Order = 0)] public long id { get; set; }
        [XmlElement(Order = 1)] public ReportQuery reportQuery { get; set; }
    }

    [XmlType(Namespace = Ns.V202008)]
    public class SavedQuery
    {
        [XmlElement(Order = 0)] public long id { get; set; }
        [XmlElement(Order = 1)] public string name { get; set; }
        [XmlElement(Order = 2)] public ReportQuery reportQuery { get; set; }
        /// <summary>
        /// A missing element leaves false.
        /// </summary>
        [XmlElement(Order = 3)] public bool isCompatibleWithApiVersion { get; set; }
    }

    [XmlType(Namespace = Ns.V202008)]
    public class SavedQueryPage
    {
        /// <summary>
        /// Paging fields: the total match count and the index of the first result in this page.
        /// </summary>
        [XmlElement(Order = 0)] public int totalResultSetSize { get; set; }
        [XmlElement(Order = 1)] public int startIndex { get; set; }
        [XmlElement("results", Order = 2)] public SavedQuery[] results { get; set; }
    }

    public partial class ReportDownloadOptions
    {
        /// <summary>
        /// Sent only while includeReportPropertiesSpecified is true; the same holds for
        /// includeTotalsRow and its flag.
        /// </summary>
        public bool includeReportProperties { get; set; }
        [XmlIgnore] public bool includeReportPropertiesSpecified { get; set; }
        public bool includeTotalsRow { get; set; }
        [XmlIgnore] public bool includeTotalsRowSpecified { get; set; }
    }

    /// <summary>
    /// runReportJob's body wraps the single ReportJob.
    /// </summary>
    [MessageContract(WrapperName = "runReportJob", WrapperNamespace = Ns.V202008, IsWrapped = true)]
    public class runReportJobRequest
    {
        [MessageHeader(Namespace = Ns.V202008)] public SoapRequestHeader RequestHeader;
        [MessageBodyMember(Namespace = Ns.V202008, Order = 0)] public ReportJob reportJob;
    }

    [MessageContract(WrapperName = "runReportJobResponse", WrapperNamespace = Ns.V202008, IsWrapped = true)]
    public class runReportJobResponse
    {
        [MessageHeader(Namespace = Ns.V202008)] public SoapResponseHeader ResponseHeader;
        /// <summary>
        /// The job as the service returns it, carrying its assigned id.
        /// </summary>
        [MessageBodyMember(Namespace = Ns.V202008, Order = 0)] public ReportJob rval;
    }

    [MessageContract(WrapperName = "getSavedQueriesByStatement", WrapperNamespace = Ns.V202008, IsWrapped = true)]
    public class getSavedQueriesByStatementRequest
    {
        [MessageHeader(Namespace = Ns.V202008)] public SoapRequestHeader RequestHeader;
        /// <summary>
        /// The filter is the single body member of the request.
        /// </summary>
        [MessageBodyMember(Namespace = Ns.V202008, Order = 0)] public Statement filterStatement;
    }

    [MessageContract(WrapperName = "getSavedQueriesByStatementResponse", WrapperNamespace = Ns.V202008, IsWrapped = true)]
    public class getSavedQueriesByStatementResponse
    {
        [MessageHeader(Namespace = Ns.V202008)] public SoapResponseHeader ResponseHeader;
        /// <summary>
        /// One page of saved queries; the paging fields say where it sits in the full result.
        /// </summary>
        [MessageBodyMember(Namespace = Ns.V202008, Order = 0)] public SavedQueryPage rval;
    }
}
