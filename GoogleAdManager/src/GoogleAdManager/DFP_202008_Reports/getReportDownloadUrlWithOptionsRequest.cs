namespace GoogleAdManager.DFP_202008_Reports {
  [System.Diagnostics.DebuggerStepThroughAttribute()]
  [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
  [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
  [System.ServiceModel.MessageContractAttribute(WrapperName="getReportDownloadUrlWithOptions", WrapperNamespace="https://www.google.com/apis/ads/publisher/v202008", IsWrapped=true)]
  public partial class getReportDownloadUrlWithOptionsRequest {
      
      [System.ServiceModel.MessageHeaderAttribute(Namespace="https://www.google.com/apis/ads/publisher/v202008")]
      public SoapRequestHeader RequestHeader;
      
      [System.ServiceModel.MessageBodyMemberAttribute(Namespace="https://www.google.com/apis/ads/publisher/v202008", Order=0)]
      public string reportJobId;
      
      [System.ServiceModel.MessageBodyMemberAttribute(Namespace="https://www.google.com/apis/ads/publisher/v202008", Order=1)]
      public GoogleAdManager.DFP_202008_Reports.ReportDownloadOptions reportDownloadOptions;
      
      public getReportDownloadUrlWithOptionsRequest() {
      }
      
      public getReportDownloadUrlWithOptionsRequest(SoapRequestHeader RequestHeader, string reportJobId, GoogleAdManager.DFP_202008_Reports.ReportDownloadOptions reportDownloadOptions) {
          this.RequestHeader = RequestHeader;
          this.reportJobId = reportJobId;
          this.reportDownloadOptions = reportDownloadOptions;
      }
  }
}
