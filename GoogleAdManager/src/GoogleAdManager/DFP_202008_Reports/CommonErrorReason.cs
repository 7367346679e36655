namespace GoogleAdManager.DFP_202008_Reports {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.3752.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(TypeName = "CommonError.Reason", Namespace = "https://www.google.com/apis/ads/publisher/v202008")]
    public enum CommonErrorReason {
        
        NOT_FOUND,
        
        ALREADY_EXISTS,
        
        NOT_APPLICABLE,
        
        DUPLICATE_OBJECT,
        
        CANNOT_UPDATE,
        
        CONCURRENT_MODIFICATION,
        
        UNKNOWN,
    }
}
