/*
 * select sends a Statement holding a PQL query and gets back a ResultSet of column types and rows.
 * Each row is an array of Value cells, and the xsi:type of each cell picks the subclass
 * XmlSerializer builds. Every subclass the service may return must be listed in XmlInclude on
 * Value. The client class forwards the message form to the WCF channel. Its public select wraps
 * the header and statement into a request and splits the answer into the result set and the
 * response header.
 */
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Serialization;

// The client of the Ad Manager API's PublisherQueryLanguageService (v202008) in the shape of a WCF
// service reference: the contract, its messages and the data types, with only the operation and
// members that the connector uses.
namespace GoogleAdManager.DFP_202008_PQLEx
{
    /// <summary>
    /// One source for the XML namespace shared by the types and messages of this service.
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
        /// With EmitDefaultValue = false, a null value is left out of the header rather than
        /// written empty.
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

    /// <summary>A PQL statement, e.g. "select CountryCode, Name from Geo_Target".</summary>
    [XmlType(Namespace = Ns.V202008)]
    public class Statement
    {
        /// <summary>
        /// The whole PQL text, sent as is.
        /// </summary>
        [XmlElement(Order = 0)] public string query { get; set; }
    }

    [XmlType(Namespace = Ns.V202008)]
    public class ColumnType
    {
        /// <summary>
        /// Only the label of each column is read.
        /// </summary>
        [XmlElement(Order = 0)] public string labelName { get; set; }
    }

    /// <summary>A cell of a result row; its xsi:type names the subtype.</summary>
    [XmlType(Namespace = Ns.V202008)]
    [XmlInclude(typeof(TextValue)), XmlInclude(typeof(NumberValue)), XmlInclude(typeof(BooleanValue)), XmlInclude(typeof(DateValue)),
     XmlInclude(typeof(DateTimeValue)), XmlInclude(typeof(SetValue)), XmlInclude(typeof(TargetingValue))]
    public abstract class Value
    {
    }

    /// <summary>
    /// Each subclass must be named in an XmlInclude on Value; an xsi:type not listed there makes
    /// deserialization fail.
    /// </summary>
    [XmlType(Namespace = Ns.V202008)]
    public class TextValue : Value
    {
        [XmlElement(Order = 0)] public string value { get; set; }
    }

    [XmlType(Namespace = Ns.V202008)]
    public class NumberValue : Value
    {
        /// <summary>
        /// Numbers arrive as text, so no precision is lost here; parsing is left to the reader.
        /// </summary>
        [XmlElement(Order = 0)] public string value { get; set; }
    }

    [XmlType(Namespace = Ns.V202008)]
    public class BooleanValue : Value
    {
        /// <summary>
        /// A missing element leaves false.
        /// </summary>
        [XmlElement(Order = 0)] public bool value { get; set; }
    }

    [XmlType(Namespace = Ns.V202008)]
    public class DateValue : Value
    {
        [XmlElement(Order = 0)] public Date value { get; set; }
    }

    [XmlType(Namespace = Ns.V202008)]
    public class DateTimeValue : Value
    {
        /// <summary>
        /// DateTime here is the class declared below, not System.DateTime: the file has no using
        /// System, so the name resolves to it.
        /// </summary>
        [XmlElement(Order = 0)] public DateTime value { get; set; }
    }

    [XmlType(Namespace = Ns.V202008)]
    public class SetValue : Value
    {
        /// <summary>
        /// Each element may be any Value subclass, including another SetValue.
        /// </summary>
        [XmlElement("values", Order = 0)] public Value[] values { get; set; }
    }

    /// <summary>
    /// Has no members, so its content is not read; it is listed so that its xsi:type still
    /// resolves.
    /// </summary>
    [XmlType(Namespace = Ns.V202008)]
    public class TargetingValue : Value
    {
    }

    [XmlType(Namespace = Ns.V202008)]
    public class Date
    {
        /// <summary>
        /// No Specified flags, so missing parts read as 0.
        /// </summary>
        [XmlElement(Order = 0)] public int year { get; set; }
        [XmlElement(Order = 1)] public int month { get; set; }
        [XmlElement(Order = 2)] public int day { get; set; }
    }

    /// <summary>
    /// A date and time of day with a time zone id, sent as separate fields rather than as one
    /// timestamp.
    /// </summary>
    [XmlType(Namespace = Ns.V202008)]
    public class DateTime
    {
        [XmlElement(Order = 0)] public Date date { get; set; }
        [XmlElement(Order = 1)] public int hour { get; set; }
        [XmlElement(Order = 2)] public int minute { get; set; }
        [XmlElement(Order = 3)] public int second { get; set; }
        [XmlElement(Order = 4)] public string timeZoneId { get; set; }
    }

    [XmlType(Namespace = Ns.V202008)]
    public class Row
    {
        /// <summary>
        /// Each cell is its own values element, with no enclosing array element.
        /// </summary>
        [XmlElement("values", Order = 0)] public Value[] values { get; set; }
    }

    [XmlType(Namespace = Ns.V202008)]
    public class ResultSet
    {
        [XmlElement("columnTypes", Order = 0)] public ColumnType[] columnTypes { get; set; }
        /// <summary>
        /// Rows follow the column types, both as repeated elements.
        /// </summary>
        [XmlElement("rows", Order = 1)] public Row[] rows { get; set; }
    }

    [ServiceContract(Namespace = Ns.V202008, ConfigurationName = "DFP_202008_PQLEx.PublisherQueryLanguageServiceInterface")]
    public interface PublisherQueryLanguageServiceInterface
    {
        /// <summary>
        /// The SOAPAction is sent empty and any reply action is accepted. SupportFaults lets
        /// XmlSerializer read the fault detail.
        /// </summary>
        [OperationContract(Action = "", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        selectResponse select(selectRequest request);
    }

    [MessageContract(WrapperName = "select", WrapperNamespace = Ns.V202008, IsWrapped = true)]
    public class selectRequest
    {
        [MessageHeader(Namespace = Ns.V202008)] public SoapRequestHeader RequestHeader;
        /// <summary>
        /// The statement is the single body member inside the select wrapper.
        /// </summary>
        [MessageBodyMember(Namespace = Ns.V202008, Order = 0)] public Statement selectStatement;
    }

    [MessageContract(WrapperName = "selectResponse", WrapperNamespace = Ns.V202008, IsWrapped = true)]
    public class selectResponse
    {
        [MessageHeader(Namespace = Ns.V202008)] public SoapResponseHeader ResponseHeader;
        [MessageBodyMember(Namespace = Ns.V202008, Order = 0)] public ResultSet rval;
    }

    public class PublisherQueryLanguageServiceInterfaceClient : ClientBase<PublisherQueryLanguageServiceInterface>, PublisherQueryLanguageServiceInterface
    {
        public PublisherQueryLanguageServiceInterfaceClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress) { }

        /// <summary>
        /// The explicit form only forwards to the channel.
        /// </summary>
        selectResponse PublisherQueryLanguageServiceInterface.select(selectRequest request) => Channel.select(request);

        /// <summary>
        /// Wraps the header and statement into a request and returns the response header, with the
        /// result set through rval.
        /// </summary>
        public SoapResponseHeader select(SoapRequestHeader RequestHeader, Statement selectStatement, out ResultSet rval)
        {
            var response = ((PublisherQueryLanguageServiceInterface)this).select(new selectRequest { RequestHeader = RequestHeader, selectStatement = selectStatement });
            rval = response.rval;
            return response.ResponseHeader;
        }
    }
}
