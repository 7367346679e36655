namespace GoogleAdManager.DFP_202008_Reports {
  [System.Diagnostics.DebuggerStepThroughAttribute()]
  [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
  [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
  [System.ServiceModel.MessageContractAttribute(WrapperName="getReportJobStatusResponse", WrapperNamespace="https://www.google.com/apis/ads/publisher/v202008", IsWrapped=true)]
  public partial class getReportJobStatusResponse {
      
      [System.ServiceModel.MessageHeaderAttribute(Namespace="https://www.google.com/apis/ads/publisher/v202008")]
      public SoapResponseHeader ResponseHeader;
      
      [System.ServiceModel.MessageBodyMemberAttribute(Namespace="https://www.google.com/apis/ads/publisher/v202008", Order=0)]
      public string rval;
      
      public getReportJobStatusResponse() {
      }
      
      public getReportJobStatusResponse(SoapResponseHeader ResponseHeader, string rval) {
          this.ResponseHeader = ResponseHeader;
          this.rval = rval;
      }
  }
}
