using System;
using System.CodeDom.Compiler;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace GoogleAdManager.DFP_202008_Network
{
[GeneratedCode("System.Xml", "4.8.3752.0")]
[Serializable]
[XmlType(Namespace = "https://www.google.com/apis/ads/publisher/v202008")]
public enum AccountStatus
{
	[XmlEnum("UNKNOWN")]
	UNKNOWN,
	[XmlEnum("INVITED")]
	INVITED,
	[XmlEnum("DECLINED")]
	DECLINED,
	[XmlEnum("PENDING_GOOGLE_APPROVAL")]
	PENDING_GOOGLE_APPROVAL,
	[XmlEnum("APPROVED")]
	APPROVED,
	[XmlEnum("DISAPPROVED_POLICY_VIOLATION")]
	DISAPPROVED_POLICY_VIOLATION,
	[XmlEnum("DISAPPROVED_DUPLICATE_ACCOUNT")]
	DISAPPROVED_DUPLICATE_ACCOUNT,
	[XmlEnum("EXPIRED")]
	EXPIRED,
	[XmlEnum("INACTIVE")]
	INACTIVE,
	[XmlEnum("DEACTIVATED_BY_AD_MANAGER")]
	DEACTIVATED_BY_AD_MANAGER
}
[GeneratedCode("System.Xml", "4.8.3752.0")]
[Serializable]
[XmlType(TypeName = "ApiVersionError.Reason", Namespace = "https://www.google.com/apis/ads/publisher/v202008")]
public enum ApiVersionErrorReason
{
	[XmlEnum("UPDATE_TO_NEWER_VERSION")]
	UPDATE_TO_NEWER_VERSION,
	[XmlEnum("UNKNOWN")]
	UNKNOWN
}
[GeneratedCode("System.Xml", "4.8.3752.0")]
[Serializable]
[XmlType(TypeName = "AuthenticationError.Reason", Namespace = "https://www.google.com/apis/ads/publisher/v202008")]
public enum AuthenticationErrorReason
{
	[XmlEnum("AMBIGUOUS_SOAP_REQUEST_HEADER")]
	AMBIGUOUS_SOAP_REQUEST_HEADER,
	[XmlEnum("INVALID_EMAIL")]
	INVALID_EMAIL,
	[XmlEnum("AUTHENTICATION_FAILED")]
	AUTHENTICATION_FAILED,
	[XmlEnum("INVALID_OAUTH_SIGNATURE")]
	INVALID_OAUTH_SIGNATURE,
	[XmlEnum("INVALID_SERVICE")]
	INVALID_SERVICE,
	[XmlEnum("MISSING_SOAP_REQUEST_HEADER")]
	MISSING_SOAP_REQUEST_HEADER,
	[XmlEnum("MISSING_AUTHENTICATION_HTTP_HEADER")]
	MISSING_AUTHENTICATION_HTTP_HEADER,
	[XmlEnum("MISSING_AUTHENTICATION")]
	MISSING_AUTHENTICATION,
	[XmlEnum("NOT_WHITELISTED_FOR_API_ACCESS")]
	NOT_WHITELISTED_FOR_API_ACCESS,
	[XmlEnum("NO_NETWORKS_TO_ACCESS")]
	NO_NETWORKS_TO_ACCESS,
	[XmlEnum("NETWORK_NOT_FOUND")]
	NETWORK_NOT_FOUND,
	[XmlEnum("NETWORK_CODE_REQUIRED")]
	NETWORK_CODE_REQUIRED,
	[XmlEnum("CONNECTION_ERROR")]
	CONNECTION_ERROR,
	[XmlEnum("GOOGLE_ACCOUNT_ALREADY_ASSOCIATED_WITH_NETWORK")]
	GOOGLE_ACCOUNT_ALREADY_ASSOCIATED_WITH_NETWORK,
	[XmlEnum("UNDER_INVESTIGATION")]
	UNDER_INVESTIGATION,
	[XmlEnum("UNKNOWN")]
	UNKNOWN
}
[GeneratedCode("System.Xml", "4.8.3752.0")]
[Serializable]
[XmlType(TypeName = "CollectionSizeError.Reason", Namespace = "https://www.google.com/apis/ads/publisher/v202008")]
public enum CollectionSizeErrorReason
{
	[XmlEnum("TOO_LARGE")]
	TOO_LARGE,
	[XmlEnum("UNKNOWN")]
	UNKNOWN
}
[GeneratedCode("System.Xml", "4.8.3752.0")]
[Serializable]
[XmlType(TypeName = "CommonError.Reason", Namespace = "https://www.google.com/apis/ads/publisher/v202008")]
public enum CommonErrorReason
{
	[XmlEnum("NOT_FOUND")]
	NOT_FOUND,
	[XmlEnum("ALREADY_EXISTS")]
	ALREADY_EXISTS,
	[XmlEnum("NOT_APPLICABLE")]
	NOT_APPLICABLE,
	[XmlEnum("DUPLICATE_OBJECT")]
	DUPLICATE_OBJECT,
	[XmlEnum("CANNOT_UPDATE")]
	CANNOT_UPDATE,
	[XmlEnum("CONCURRENT_MODIFICATION")]
	CONCURRENT_MODIFICATION,
	[XmlEnum("UNKNOWN")]
	UNKNOWN
}
[GeneratedCode("System.Xml", "4.8.3752.0")]
[Serializable]
[XmlType(Namespace = "https://www.google.com/apis/ads/publisher/v202008")]
public enum DelegationStatus
{
	[XmlEnum("UNKNOWN")]
	UNKNOWN,
	[XmlEnum("APPROVED")]
	APPROVED,
	[XmlEnum("PENDING")]
	PENDING,
	[XmlEnum("REJECTED")]
	REJECTED,
	[XmlEnum("WITHDRAWN")]
	WITHDRAWN
}
[GeneratedCode("System.Xml", "4.8.3752.0")]
[Serializable]
[XmlType(Namespace = "https://www.google.com/apis/ads/publisher/v202008")]
public enum DelegationType
{
	[XmlEnum("UNKNOWN")]
	UNKNOWN,
	[XmlEnum("MANAGE_ACCOUNT")]
	MANAGE_ACCOUNT,
	[XmlEnum("MANAGE_INVENTORY")]
	MANAGE_INVENTORY
}
[GeneratedCode("System.Xml", "4.8.3752.0")]
[Serializable]
[XmlType(TypeName = "ExchangeRateError.Reason", Namespace = "https://www.google.com/apis/ads/publisher/v202008")]
public enum ExchangeRateErrorReason
{
	[XmlEnum("INVALID_CURRENCY_CODE")]
	INVALID_CURRENCY_CODE,
	[XmlEnum("UNSUPPORTED_CURRENCY_CODE")]
	UNSUPPORTED_CURRENCY_CODE,
	[XmlEnum("CURRENCY_CODE_ALREADY_EXISTS")]
	CURRENCY_CODE_ALREADY_EXISTS,
	[XmlEnum("INVALID_EXCHANGE_RATE")]
	INVALID_EXCHANGE_RATE,
	[XmlEnum("EXCHANGE_RATE_NOT_FOUND")]
	EXCHANGE_RATE_NOT_FOUND,
	[XmlEnum("UNKNOWN")]
	UNKNOWN
}
[GeneratedCode("System.Xml", "4.8.3752.0")]
[Serializable]
[XmlType(TypeName = "FeatureError.Reason", Namespace = "https://www.google.com/apis/ads/publisher/v202008")]
public enum FeatureErrorReason
{
	[XmlEnum("MISSING_FEATURE")]
	MISSING_FEATURE,
	[XmlEnum("UNKNOWN")]
	UNKNOWN
}
[GeneratedCode("System.Xml", "4.8.3752.0")]
[Serializable]
[XmlType(TypeName = "InternalApiError.Reason", Namespace = "https://www.google.com/apis/ads/publisher/v202008")]
public enum InternalApiErrorReason
{
	[XmlEnum("UNEXPECTED_INTERNAL_API_ERROR")]
	UNEXPECTED_INTERNAL_API_ERROR,
	[XmlEnum("TRANSIENT_ERROR")]
	TRANSIENT_ERROR,
	[XmlEnum("UNKNOWN")]
	UNKNOWN,
	[XmlEnum("DOWNTIME")]
	DOWNTIME,
	[XmlEnum("ERROR_GENERATING_RESPONSE")]
	ERROR_GENERATING_RESPONSE
}
[GeneratedCode("System.Xml", "4.8.3752.0")]
[Serializable]
[XmlType(TypeName = "InvalidEmailError.Reason", Namespace = "https://www.google.com/apis/ads/publisher/v202008")]
public enum InvalidEmailErrorReason
{
	[XmlEnum("INVALID_FORMAT")]
	INVALID_FORMAT,
	[XmlEnum("UNKNOWN")]
	UNKNOWN
}
[GeneratedCode("System.Xml", "4.8.3752.0")]
[Serializable]
[XmlType(TypeName = "LiveStreamEventSlateError.Reason", Namespace = "https://www.google.com/apis/ads/publisher/v202008")]
public enum LiveStreamEventSlateErrorReason
{
	[XmlEnum("INVALID_SLATE_CREATIVE_ID")]
	INVALID_SLATE_CREATIVE_ID,
	[XmlEnum("LIVE_STREAM_EVENT_SLATE_CREATIVE_ID_REQUIRED")]
	LIVE_STREAM_EVENT_SLATE_CREATIVE_ID_REQUIRED,
	[XmlEnum("UNKNOWN")]
	UNKNOWN
}
[GeneratedCode("System.ServiceModel", "4.0.0.0")]
[ServiceContract(Namespace = "https://www.google.com/apis/ads/publisher/v202008", ConfigurationName = "DFP_202008_Network.NetworkServiceInterface")]
public interface NetworkServiceInterface
{
	[OperationContract(Action = "", ReplyAction = "*")]
	[XmlSerializerFormat(SupportFaults = true)]
	[ServiceKnownType(typeof(ApplicationException))]
	[FaultContract(typeof(ApiException), Action = "", Name = "ApiExceptionFault")]
	getAllNetworksResponse getAllNetworks(getAllNetworksRequest request);

	[OperationContract(Action = "", ReplyAction = "*")]
	Task<getAllNetworksResponse> getAllNetworksAsync(getAllNetworksRequest request);

	[OperationContract(Action = "", ReplyAction = "*")]
	[XmlSerializerFormat(SupportFaults = true)]
	[ServiceKnownType(typeof(ApplicationException))]
	[FaultContract(typeof(ApiException), Action = "", Name = "ApiExceptionFault")]
	getCurrentNetworkResponse getCurrentNetwork(getCurrentNetworkRequest request);

	[OperationContract(Action = "", ReplyAction = "*")]
	Task<getCurrentNetworkResponse> getCurrentNetworkAsync(getCurrentNetworkRequest request);

	[OperationContract(Action = "", ReplyAction = "*")]
	[XmlSerializerFormat(SupportFaults = true)]
	[ServiceKnownType(typeof(ApplicationException))]
	[FaultContract(typeof(ApiException), Action = "", Name = "ApiExceptionFault")]
	makeTestNetworkResponse makeTestNetwork(makeTestNetworkRequest request);

	[OperationContract(Action = "", ReplyAction = "*")]
	Task<makeTestNetworkResponse> makeTestNetworkAsync(makeTestNetworkRequest request);

	[OperationContract(Action = "", ReplyAction = "*")]
	[XmlSerializerFormat(SupportFaults = true)]
	[ServiceKnownType(typeof(ApplicationException))]
	[FaultContract(typeof(ApiException), Action = "", Name = "ApiExceptionFault")]
	updateNetworkResponse updateNetwork(updateNetworkRequest request);

	[OperationContract(Action = "", ReplyAction = "*")]
	Task<updateNetworkResponse> updateNetworkAsync(updateNetworkRequest request);
}
[GeneratedCode("System.Xml", "4.8.3752.0")]
[Serializable]
[XmlType(TypeName = "NotNullError.Reason", Namespace = "https://www.google.com/apis/ads/publisher/v202008")]
public enum NotNullErrorReason
{
	[XmlEnum("ARG1_NULL")]
	ARG1_NULL,
	[XmlEnum("ARG2_NULL")]
	ARG2_NULL,
	[XmlEnum("ARG3_NULL")]
	ARG3_NULL,
	[XmlEnum("NULL")]
	NULL,
	[XmlEnum("UNKNOWN")]
	UNKNOWN
}
[GeneratedCode("System.Xml", "4.8.3752.0")]
[Serializable]
[XmlType(TypeName = "ParseError.Reason", Namespace = "https://www.google.com/apis/ads/publisher/v202008")]
public enum ParseErrorReason
{
	[XmlEnum("UNPARSABLE")]
	UNPARSABLE,
	[XmlEnum("UNKNOWN")]
	UNKNOWN
}
[GeneratedCode("System.Xml", "4.8.3752.0")]
[Serializable]
[XmlType(TypeName = "PermissionError.Reason", Namespace = "https://www.google.com/apis/ads/publisher/v202008")]
public enum PermissionErrorReason
{
	[XmlEnum("PERMISSION_DENIED")]
	PERMISSION_DENIED,
	[XmlEnum("UNKNOWN")]
	UNKNOWN
}
[GeneratedCode("System.Xml", "4.8.3752.0")]
[Serializable]
[XmlType(TypeName = "PrecisionError.Reason", Namespace = "https://www.google.com/apis/ads/publisher/v202008")]
public enum PrecisionErrorReason
{
	[XmlEnum("WRONG_PRECISION")]
	WRONG_PRECISION,
	[XmlEnum("UNKNOWN")]
	UNKNOWN
}
[GeneratedCode("System.Xml", "4.8.3752.0")]
[Serializable]
[XmlType(TypeName = "PublisherQueryLanguageContextError.Reason", Namespace = "https://www.google.com/apis/ads/publisher/v202008")]
public enum PublisherQueryLanguageContextErrorReason
{
	[XmlEnum("UNEXECUTABLE")]
	UNEXECUTABLE,
	[XmlEnum("UNKNOWN")]
	UNKNOWN
}
[GeneratedCode("System.Xml", "4.8.3752.0")]
[Serializable]
[XmlType(TypeName = "PublisherQueryLanguageSyntaxError.Reason", Namespace = "https://www.google.com/apis/ads/publisher/v202008")]
public enum PublisherQueryLanguageSyntaxErrorReason
{
	[XmlEnum("UNPARSABLE")]
	UNPARSABLE,
	[XmlEnum("UNKNOWN")]
	UNKNOWN
}
[GeneratedCode("System.Xml", "4.8.3752.0")]
[Serializable]
[XmlType(TypeName = "QuotaError.Reason", Namespace = "https://www.google.com/apis/ads/publisher/v202008")]
public enum QuotaErrorReason
{
	[XmlEnum("EXCEEDED_QUOTA")]
	EXCEEDED_QUOTA,
	[XmlEnum("UNKNOWN")]
	UNKNOWN,
	[XmlEnum("REPORT_JOB_LIMIT")]
	REPORT_JOB_LIMIT
}
[GeneratedCode("System.Xml", "4.8.3752.0")]
[Serializable]
[XmlType(TypeName = "RequestError.Reason", Namespace = "https://www.google.com/apis/ads/publisher/v202008")]
public enum RequestErrorReason
{
	[XmlEnum("UNKNOWN")]
	UNKNOWN,
	[XmlEnum("INVALID_INPUT")]
	INVALID_INPUT,
	[XmlEnum("UNSUPPORTED_VERSION")]
	UNSUPPORTED_VERSION
}
[GeneratedCode("System.Xml", "4.8.3752.0")]
[Serializable]
[XmlType(TypeName = "RequiredCollectionError.Reason", Namespace = "https://www.google.com/apis/ads/publisher/v202008")]
public enum RequiredCollectionErrorReason
{
	[XmlEnum("REQUIRED")]
	REQUIRED,
	[XmlEnum("TOO_LARGE")]
	TOO_LARGE,
	[XmlEnum("TOO_SMALL")]
	TOO_SMALL,
	[XmlEnum("UNKNOWN")]
	UNKNOWN
}
[GeneratedCode("System.Xml", "4.8.3752.0")]
[Serializable]
[XmlType(TypeName = "RequiredError.Reason", Namespace = "https://www.google.com/apis/ads/publisher/v202008")]
public enum RequiredErrorReason
{
	[XmlEnum("REQUIRED")]
	REQUIRED
}
[GeneratedCode("System.Xml", "4.8.3752.0")]
[Serializable]
[XmlType(TypeName = "RequiredNumberError.Reason", Namespace = "https://www.google.com/apis/ads/publisher/v202008")]
public enum RequiredNumberErrorReason
{
	[XmlEnum("REQUIRED")]
	REQUIRED,
	[XmlEnum("TOO_LARGE")]
	TOO_LARGE,
	[XmlEnum("TOO_SMALL")]
	TOO_SMALL,
	[XmlEnum("TOO_LARGE_WITH_DETAILS")]
	TOO_LARGE_WITH_DETAILS,
	[XmlEnum("TOO_SMALL_WITH_DETAILS")]
	TOO_SMALL_WITH_DETAILS,
	[XmlEnum("UNKNOWN")]
	UNKNOWN
}
[GeneratedCode("System.Xml", "4.8.3752.0")]
[Serializable]
[XmlType(TypeName = "ServerError.Reason", Namespace = "https://www.google.com/apis/ads/publisher/v202008")]
public enum ServerErrorReason
{
	[XmlEnum("SERVER_ERROR")]
	SERVER_ERROR,
	[XmlEnum("SERVER_BUSY")]
	SERVER_BUSY,
	[XmlEnum("UNKNOWN")]
	UNKNOWN
}
[GeneratedCode("System.Xml", "4.8.3752.0")]
[Serializable]
[XmlType(TypeName = "SetTopBoxCreativeError.Reason", Namespace = "https://www.google.com/apis/ads/publisher/v202008")]
public enum SetTopBoxCreativeErrorReason
{
	[XmlEnum("EXTERNAL_ASSET_ID_IMMUTABLE")]
	EXTERNAL_ASSET_ID_IMMUTABLE,
	[XmlEnum("EXTERNAL_ASSET_ID_REQUIRED")]
	EXTERNAL_ASSET_ID_REQUIRED,
	[XmlEnum("PROVIDER_ID_IMMUTABLE")]
	PROVIDER_ID_IMMUTABLE,
	[XmlEnum("UNKNOWN")]
	UNKNOWN
}
[GeneratedCode("System.Xml", "4.8.3752.0")]
[Serializable]
[XmlType(TypeName = "StatementError.Reason", Namespace = "https://www.google.com/apis/ads/publisher/v202008")]
public enum StatementErrorReason
{
	[XmlEnum("VARIABLE_NOT_BOUND_TO_VALUE")]
	VARIABLE_NOT_BOUND_TO_VALUE,
	[XmlEnum("UNKNOWN")]
	UNKNOWN
}
[GeneratedCode("System.Xml", "4.8.3752.0")]
[Serializable]
[XmlType(TypeName = "StringFormatError.Reason", Namespace = "https://www.google.com/apis/ads/publisher/v202008")]
public enum StringFormatErrorReason
{
	[XmlEnum("UNKNOWN")]
	UNKNOWN,
	[XmlEnum("ILLEGAL_CHARS")]
	ILLEGAL_CHARS,
	[XmlEnum("INVALID_FORMAT")]
	INVALID_FORMAT
}
[GeneratedCode("System.Xml", "4.8.3752.0")]
[Serializable]
[XmlType(TypeName = "StringLengthError.Reason", Namespace = "https://www.google.com/apis/ads/publisher/v202008")]
public enum StringLengthErrorReason
{
	[XmlEnum("TOO_LONG")]
	TOO_LONG,
	[XmlEnum("TOO_SHORT")]
	TOO_SHORT,
	[XmlEnum("UNKNOWN")]
	UNKNOWN
}
[GeneratedCode("System.Xml", "4.8.3752.0")]
[Serializable]
[XmlType(TypeName = "UrlError.Reason", Namespace = "https://www.google.com/apis/ads/publisher/v202008")]
public enum UrlErrorReason
{
	[XmlEnum("CANNOT_USE_RESERVED_URL")]
	CANNOT_USE_RESERVED_URL,
	[XmlEnum("CANNOT_USE_GOOGLE_URL")]
	CANNOT_USE_GOOGLE_URL,
	[XmlEnum("INVALID_URL")]
	INVALID_URL,
	[XmlEnum("UNKNOWN")]
	UNKNOWN
}
[GeneratedCode("System.Xml", "4.8.3752.0")]
[Serializable]
[XmlType(TypeName = "NetworkError.Reason", Namespace = "https://www.google.com/apis/ads/publisher/v202008")]
public enum NetworkErrorReason
{
	[XmlEnum("UNKNOWN")]
	UNKNOWN,
	[XmlEnum("MULTI_CURRENCY_NOT_SUPPORTED")]
	MULTI_CURRENCY_NOT_SUPPORTED,
	[XmlEnum("UNSUPPORTED_CURRENCY")]
	UNSUPPORTED_CURRENCY,
	[XmlEnum("NETWORK_CURRENCY_CANNOT_BE_SAME_AS_SECONDARY")]
	NETWORK_CURRENCY_CANNOT_BE_SAME_AS_SECONDARY,
	[XmlEnum("CANNOT_DELETE_CURRENCY_WITH_ACTIVE_RATE_CARDS")]
	CANNOT_DELETE_CURRENCY_WITH_ACTIVE_RATE_CARDS,
	[XmlEnum("DELEGATION_CHILD_NETWORK_CANNOT_BECOME_A_PARENT")]
	DELEGATION_CHILD_NETWORK_CANNOT_BECOME_A_PARENT,
	[XmlEnum("DELEGATION_PARENT_NETWORK_CANNOT_BECOME_A_CHILD")]
	DELEGATION_PARENT_NETWORK_CANNOT_BECOME_A_CHILD,
	[XmlEnum("CANNOT_ADD_SAME_NETWORK_AS_DELEGATION_CHILD")]
	CANNOT_ADD_SAME_NETWORK_AS_DELEGATION_CHILD,
	[XmlEnum("MAX_APPROVED_DELEGATION_CHILD_NETWORKS_EXCEEDED")]
	MAX_APPROVED_DELEGATION_CHILD_NETWORKS_EXCEEDED,
	[XmlEnum("MAX_PENDING_DELEGATION_CHILD_NETWORKS_EXCEEDED")]
	MAX_PENDING_DELEGATION_CHILD_NETWORKS_EXCEEDED,
	[XmlEnum("CHILD_NETWORK_ALREADY_EXISTS")]
	CHILD_NETWORK_ALREADY_EXISTS,
	[XmlEnum("IN_PARENT_DELEGATION_UNSUPPORTED_FOR_NETWORK")]
	IN_PARENT_DELEGATION_UNSUPPORTED_FOR_NETWORK
}
}
