namespace GoogleAdManager.DFP_202008_Reports {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.3752.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(TypeName = "CurrencyCodeError.Reason", Namespace = "https://www.google.com/apis/ads/publisher/v202008")]
    public enum CurrencyCodeErrorReason {
        
        INVALID,
        
        UNSUPPORTED,
    }
}
