namespace GoogleAdManager.DFP_202002_Reports {
    using System.Xml.Serialization;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.3752.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="https://www.google.com/apis/ads/publisher/v202002")]
    public enum DateRangeType {
        
        /// <remarks/>
        TODAY,
        
        /// <remarks/>
        YESTERDAY,
        
        /// <remarks/>
        LAST_WEEK,
        
        /// <remarks/>
        LAST_MONTH,
        
        /// <remarks/>
        LAST_3_MONTHS,
        
        /// <remarks/>
        REACH_LIFETIME,
        
        /// <remarks/>
        CUSTOM_DATE,
        
        /// <remarks/>
        NEXT_DAY,
        
        /// <remarks/>
        NEXT_90_DAYS,
        
        /// <remarks/>
        NEXT_WEEK,
        
        /// <remarks/>
        NEXT_MONTH,
        
        /// <remarks/>
        CURRENT_AND_NEXT_MONTH,
        
        /// <remarks/>
        NEXT_QUARTER,
        
        /// <remarks/>
        NEXT_3_MONTHS,
        
        /// <remarks/>
        NEXT_12_MONTHS,
    }
}
