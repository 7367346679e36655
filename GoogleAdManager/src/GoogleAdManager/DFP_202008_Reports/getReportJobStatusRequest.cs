namespace GoogleAdManager.DFP_202008_Reports {
  [System.Diagnostics.DebuggerStepThroughAttribute()]
  [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
  [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
  [System.ServiceModel.MessageContractAttribute(WrapperName="getReportJobStatus", WrapperNamespace="https://www.google.com/apis/ads/publisher/v202008", IsWrapped=true)]
  public class getReportJobStatusRequest {
      
      [System.ServiceModel.MessageHeaderAttribute(Namespace="https://www.google.com/apis/ads/publisher/v202008")]
      public SoapRequestHeader RequestHeader;
      
      [System.ServiceModel.MessageBodyMemberAttribute(Namespace="https://www.google.com/apis/ads/publisher/v202008", Order=0)]
      public long reportJobId;
      
      public getReportJobStatusRequest() {
      }
      
      public getReportJobStatusRequest(SoapRequestHeader RequestHeader, long reportJobId) {
          this.RequestHeader = RequestHeader;
          this.reportJobId = reportJobId;
      }
  }
}
