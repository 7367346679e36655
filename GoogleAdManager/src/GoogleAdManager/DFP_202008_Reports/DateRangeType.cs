namespace GoogleAdManager.DFP_202008_Reports {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.3752.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "https://www.google.com/apis/ads/publisher/v202008")]
    public enum DateRangeType {

        TODAY,

        YESTERDAY,

        LAST_WEEK,

        LAST_MONTH,

        LAST_3_MONTHS,

        REACH_LIFETIME,

        CUSTOM_DATE,

        NEXT_DAY,

        NEXT_90_DAYS,

        NEXT_WEEK,

        NEXT_MONTH,

        CURRENT_AND_NEXT_MONTH,

        NEXT_QUARTER,

        NEXT_3_MONTHS,

        NEXT_12_MONTHS,
    }
}
