namespace GoogleAdManager.DFP_202002_Reports {
    using System.Xml.Serialization;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.3752.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(TypeName="CommonError.Reason", Namespace="https://www.google.com/apis/ads/publisher/v202002")]
    public enum CommonErrorReason {
        
        /// <remarks/>
        NOT_FOUND,
        
        /// <remarks/>
        ALREADY_EXISTS,
        
        /// <remarks/>
        NOT_APPLICABLE,
        
        /// <remarks/>
        DUPLICATE_OBJECT,
        
        /// <remarks/>
        CANNOT_UPDATE,
        
        /// <remarks/>
        CONCURRENT_MODIFICATION,
        
        /// <remarks/>
        UNKNOWN,
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.3752.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(TypeName="CurrencyCodeError.Reason", Namespace="https://www.google.com/apis/ads/publisher/v202002")]
    public enum CurrencyCodeErrorReason {
        
        /// <remarks/>
        INVALID,
        
        /// <remarks/>
        UNSUPPORTED,
    }
}
