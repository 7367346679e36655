using System;
using System.CodeDom.Compiler;
using System.Xml.Serialization;

namespace GoogleAdManager.DFP_202008_PQL
{
[GeneratedCode("System.Xml", "4.8.3752.0")]
[Serializable]
[XmlType(TypeName = "AdUnitCodeError.Reason", Namespace = "https://www.google.com/apis/ads/publisher/v202008")]
public enum AdUnitCodeErrorReason
{
	[XmlEnum("INVALID_CHARACTERS")]
	INVALID_CHARACTERS,
	[XmlEnum("INVALID_CHARACTERS_WHEN_UTF_CHARACTERS_ARE_ALLOWED")]
	INVALID_CHARACTERS_WHEN_UTF_CHARACTERS_ARE_ALLOWED,
	[XmlEnum("INVALID_CHARACTERS_FOR_LEGACY_AD_EXCHANGE_TAG")]
	INVALID_CHARACTERS_FOR_LEGACY_AD_EXCHANGE_TAG,
	[XmlEnum("LEADING_FORWARD_SLASH")]
	LEADING_FORWARD_SLASH,
	[XmlEnum("RESERVED_CODE")]
	RESERVED_CODE,
	[XmlEnum("UNKNOWN")]
	UNKNOWN
}
[GeneratedCode("System.Xml", "4.8.3752.0")]
[Serializable]
[XmlType(TypeName = "AdUnitHierarchyError.Reason", Namespace = "https://www.google.com/apis/ads/publisher/v202008")]
public enum AdUnitHierarchyErrorReason
{
	[XmlEnum("INVALID_DEPTH")]
	INVALID_DEPTH,
	[XmlEnum("INVALID_PARENT")]
	INVALID_PARENT,
	[XmlEnum("UNKNOWN")]
	UNKNOWN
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
[XmlType(TypeName = "AudienceSegmentCriteria.ComparisonOperator", Namespace = "https://www.google.com/apis/ads/publisher/v202008")]
public enum AudienceSegmentCriteriaComparisonOperator
{
	[XmlEnum("IS")]
	IS,
	[XmlEnum("IS_NOT")]
	IS_NOT
}
[GeneratedCode("System.Xml", "4.8.3752.0")]
[Serializable]
[XmlType(TypeName = "AudienceSegmentError.Reason", Namespace = "https://www.google.com/apis/ads/publisher/v202008")]
public enum AudienceSegmentErrorReason
{
	[XmlEnum("FIRST_PARTY_AUDIENCE_SEGMENT_NOT_SUPPORTED")]
	FIRST_PARTY_AUDIENCE_SEGMENT_NOT_SUPPORTED,
	[XmlEnum("ONLY_RULE_BASED_FIRST_PARTY_AUDIENCE_SEGMENTS_CAN_BE_CREATED")]
	ONLY_RULE_BASED_FIRST_PARTY_AUDIENCE_SEGMENTS_CAN_BE_CREATED,
	[XmlEnum("AUDIENCE_SEGMENT_ID_NOT_FOUND")]
	AUDIENCE_SEGMENT_ID_NOT_FOUND,
	[XmlEnum("INVALID_AUDIENCE_SEGMENT_RULE")]
	INVALID_AUDIENCE_SEGMENT_RULE,
	[XmlEnum("AUDIENCE_SEGMENT_RULE_TOO_LONG")]
	AUDIENCE_SEGMENT_RULE_TOO_LONG,
	[XmlEnum("INVALID_AUDIENCE_SEGMENT_NAME")]
	INVALID_AUDIENCE_SEGMENT_NAME,
	[XmlEnum("DUPLICATE_AUDIENCE_SEGMENT_NAME")]
	DUPLICATE_AUDIENCE_SEGMENT_NAME,
	[XmlEnum("INVALID_AUDIENCE_SEGMENT_DESCRIPTION")]
	INVALID_AUDIENCE_SEGMENT_DESCRIPTION,
	[XmlEnum("INVALID_AUDIENCE_SEGMENT_PAGEVIEWS")]
	INVALID_AUDIENCE_SEGMENT_PAGEVIEWS,
	[XmlEnum("INVALID_AUDIENCE_SEGMENT_RECENCY")]
	INVALID_AUDIENCE_SEGMENT_RECENCY,
	[XmlEnum("INVALID_AUDIENCE_SEGMENT_MEMBERSHIP_EXPIRATION")]
	INVALID_AUDIENCE_SEGMENT_MEMBERSHIP_EXPIRATION,
	[XmlEnum("INVALID_AUDIENCE_SEGMENT_CUSTOM_KEY_NAME")]
	INVALID_AUDIENCE_SEGMENT_CUSTOM_KEY_NAME,
	[XmlEnum("INVALID_AUDIENCE_SEGMENT_CUSTOM_VALUE_NAME")]
	INVALID_AUDIENCE_SEGMENT_CUSTOM_VALUE_NAME,
	[XmlEnum("INVALID_AUDIENCE_SEGMENT_CUSTOM_VALUE_MATCH_TYPE")]
	INVALID_AUDIENCE_SEGMENT_CUSTOM_VALUE_MATCH_TYPE,
	[XmlEnum("INVALID_NESTED_FIRST_PARTY_AUDIENCE_SEGMENT")]
	INVALID_NESTED_FIRST_PARTY_AUDIENCE_SEGMENT,
	[XmlEnum("INVALID_NESTED_THIRD_PARTY_AUDIENCE_SEGMENT")]
	INVALID_NESTED_THIRD_PARTY_AUDIENCE_SEGMENT,
	[XmlEnum("INACTIVE_NESTED_AUDIENCE_SEGMENT")]
	INACTIVE_NESTED_AUDIENCE_SEGMENT,
	[XmlEnum("AUDIENCE_SEGMENT_GLOBAL_LICENSE_ERROR")]
	AUDIENCE_SEGMENT_GLOBAL_LICENSE_ERROR,
	[XmlEnum("SEGMENT_VIOLATED_POLICY")]
	SEGMENT_VIOLATED_POLICY,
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
[XmlType(Namespace = "https://www.google.com/apis/ads/publisher/v202008")]
public enum ChangeHistoryEntityType
{
	[XmlEnum("UNKNOWN")]
	UNKNOWN,
	[XmlEnum("BASE_RATE")]
	BASE_RATE,
	[XmlEnum("COMPANY")]
	COMPANY,
	[XmlEnum("CONTACT")]
	CONTACT,
	[XmlEnum("CREATIVE")]
	CREATIVE,
	[XmlEnum("CREATIVE_SET")]
	CREATIVE_SET,
	[XmlEnum("CUSTOM_FIELD")]
	CUSTOM_FIELD,
	[XmlEnum("CUSTOM_KEY")]
	CUSTOM_KEY,
	[XmlEnum("CUSTOM_VALUE")]
	CUSTOM_VALUE,
	[XmlEnum("PLACEMENT")]
	PLACEMENT,
	[XmlEnum("AD_UNIT")]
	AD_UNIT,
	[XmlEnum("LABEL")]
	LABEL,
	[XmlEnum("LINE_ITEM")]
	LINE_ITEM,
	[XmlEnum("NETWORK")]
	NETWORK,
	[XmlEnum("ORDER")]
	ORDER,
	[XmlEnum("PREMIUM_RATE")]
	PREMIUM_RATE,
	[XmlEnum("PRODUCT")]
	PRODUCT,
	[XmlEnum("PRODUCT_PACKAGE")]
	PRODUCT_PACKAGE,
	[XmlEnum("PRODUCT_PACKAGE_ITEM")]
	PRODUCT_PACKAGE_ITEM,
	[XmlEnum("PRODUCT_TEMPLATE")]
	PRODUCT_TEMPLATE,
	[XmlEnum("PROPOSAL")]
	PROPOSAL,
	[XmlEnum("PROPOSAL_LINK")]
	PROPOSAL_LINK,
	[XmlEnum("PROPOSAL_LINE_ITEM")]
	PROPOSAL_LINE_ITEM,
	[XmlEnum("PACKAGE")]
	PACKAGE,
	[XmlEnum("RATE_CARD")]
	RATE_CARD,
	[XmlEnum("ROLE")]
	ROLE,
	[XmlEnum("TEAM")]
	TEAM,
	[XmlEnum("USER")]
	USER,
	[XmlEnum("WORKFLOW")]
	WORKFLOW
}
[GeneratedCode("System.Xml", "4.8.3752.0")]
[Serializable]
[XmlType(Namespace = "https://www.google.com/apis/ads/publisher/v202008")]
public enum ChangeHistoryOperation
{
	[XmlEnum("CREATE")]
	CREATE,
	[XmlEnum("UPDATE")]
	UPDATE,
	[XmlEnum("DELETE")]
	DELETE,
	[XmlEnum("UNKNOWN")]
	UNKNOWN
}
[GeneratedCode("System.Xml", "4.8.3752.0")]
[Serializable]
[XmlType(TypeName = "CmsMetadataCriteria.ComparisonOperator", Namespace = "https://www.google.com/apis/ads/publisher/v202008")]
public enum CmsMetadataCriteriaComparisonOperator
{
	[XmlEnum("EQUALS")]
	EQUALS,
	[XmlEnum("NOT_EQUALS")]
	NOT_EQUALS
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
[XmlType(TypeName = "CreativeError.Reason", Namespace = "https://www.google.com/apis/ads/publisher/v202008")]
public enum CreativeErrorReason
{
	[XmlEnum("FLASH_AND_FALLBACK_URL_ARE_SAME")]
	FLASH_AND_FALLBACK_URL_ARE_SAME,
	[XmlEnum("INVALID_INTERNAL_REDIRECT_URL")]
	INVALID_INTERNAL_REDIRECT_URL,
	[XmlEnum("DESTINATION_URL_REQUIRED")]
	DESTINATION_URL_REQUIRED,
	[XmlEnum("DESTINATION_URL_NOT_EMPTY")]
	DESTINATION_URL_NOT_EMPTY,
	[XmlEnum("DESTINATION_URL_TYPE_NOT_SUPPORTED")]
	DESTINATION_URL_TYPE_NOT_SUPPORTED,
	[XmlEnum("CANNOT_CREATE_OR_UPDATE_LEGACY_DFP_CREATIVE")]
	CANNOT_CREATE_OR_UPDATE_LEGACY_DFP_CREATIVE,
	[XmlEnum("CANNOT_CREATE_OR_UPDATE_LEGACY_DFP_MOBILE_CREATIVE")]
	CANNOT_CREATE_OR_UPDATE_LEGACY_DFP_MOBILE_CREATIVE,
	[XmlEnum("MISSING_FEATURE")]
	MISSING_FEATURE,
	[XmlEnum("INVALID_COMPANY_TYPE")]
	INVALID_COMPANY_TYPE,
	[XmlEnum("INVALID_ADSENSE_CREATIVE_SIZE")]
	INVALID_ADSENSE_CREATIVE_SIZE,
	[XmlEnum("INVALID_AD_EXCHANGE_CREATIVE_SIZE")]
	INVALID_AD_EXCHANGE_CREATIVE_SIZE,
	[XmlEnum("DUPLICATE_ASSET_IN_CREATIVE")]
	DUPLICATE_ASSET_IN_CREATIVE,
	[XmlEnum("CREATIVE_ASSET_CANNOT_HAVE_ID_AND_BYTE_ARRAY")]
	CREATIVE_ASSET_CANNOT_HAVE_ID_AND_BYTE_ARRAY,
	[XmlEnum("CANNOT_CREATE_OR_UPDATE_UNSUPPORTED_CREATIVE")]
	CANNOT_CREATE_OR_UPDATE_UNSUPPORTED_CREATIVE,
	[XmlEnum("CANNOT_CREATE_PROGRAMMATIC_CREATIVES")]
	CANNOT_CREATE_PROGRAMMATIC_CREATIVES,
	[XmlEnum("INVALID_SIZE_FOR_THIRD_PARTY_IMPRESSION_TRACKER")]
	INVALID_SIZE_FOR_THIRD_PARTY_IMPRESSION_TRACKER,
	[XmlEnum("UNKNOWN")]
	UNKNOWN
}
[GeneratedCode("System.Xml", "4.8.3752.0")]
[Serializable]
[XmlType(TypeName = "CustomCriteria.ComparisonOperator", Namespace = "https://www.google.com/apis/ads/publisher/v202008")]
public enum CustomCriteriaComparisonOperator
{
	[XmlEnum("IS")]
	IS,
	[XmlEnum("IS_NOT")]
	IS_NOT
}
[GeneratedCode("System.Xml", "4.8.3752.0")]
[Serializable]
[XmlType(TypeName = "CustomCriteriaSet.LogicalOperator", Namespace = "https://www.google.com/apis/ads/publisher/v202008")]
public enum CustomCriteriaSetLogicalOperator
{
	[XmlEnum("AND")]
	AND,
	[XmlEnum("OR")]
	OR
}
[GeneratedCode("System.Xml", "4.8.3752.0")]
[Serializable]
[XmlType(Namespace = "https://www.google.com/apis/ads/publisher/v202008")]
public enum DayOfWeek
{
	[XmlEnum("MONDAY")]
	MONDAY,
	[XmlEnum("TUESDAY")]
	TUESDAY,
	[XmlEnum("WEDNESDAY")]
	WEDNESDAY,
	[XmlEnum("THURSDAY")]
	THURSDAY,
	[XmlEnum("FRIDAY")]
	FRIDAY,
	[XmlEnum("SATURDAY")]
	SATURDAY,
	[XmlEnum("SUNDAY")]
	SUNDAY
}
[GeneratedCode("System.Xml", "4.8.3752.0")]
[Serializable]
[XmlType(Namespace = "https://www.google.com/apis/ads/publisher/v202008")]
public enum DeliveryTimeZone
{
	[XmlEnum("PUBLISHER")]
	PUBLISHER,
	[XmlEnum("BROWSER")]
	BROWSER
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
}
