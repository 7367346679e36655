namespace GoogleAdManager.DFP_202008_Reports {
  [System.Diagnostics.DebuggerStepThroughAttribute()]
  [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
  public partial class Report_ServiceInterfaceClient : System.ServiceModel.ClientBase<Report_ServiceInterface>, Report_ServiceInterface {
      
      public Report_ServiceInterfaceClient() {
      }
      
      public Report_ServiceInterfaceClient(string endpointConfigurationName) : 
              base(endpointConfigurationName) {
      }
      
      public Report_ServiceInterfaceClient(string endpointConfigurationName, string remoteAddress) : 
              base(endpointConfigurationName, remoteAddress) {
      }
      
      public Report_ServiceInterfaceClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
              base(endpointConfigurationName, remoteAddress) {
      }
      
      public Report_ServiceInterfaceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
              base(binding, remoteAddress) {
      }
      
      [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
      GoogleAdManager.DFP_202008_Reports.getReportDownloadUrlWithOptionsResponse GoogleAdManager.DFP_202008_Reports.Report_ServiceInterface.getReportDownloadUrlWithOptions(GoogleAdManager.DFP_202008_Reports.getReportDownloadUrlWithOptionsRequest request) {
          return base.Channel.getReportDownloadUrlWithOptions(request);
      }
      
      public string getReportDownloadUrlWithOptions(ref SoapRequestHeader RequestHeader, string reportJobId, ReportDownloadOptions reportDownloadOptions, out SoapResponseHeader ResponseHeader) {
          GoogleAdManager.DFP_202008_Reports.getReportDownloadUrlWithOptionsRequest inValue = new GoogleAdManager.DFP_202008_Reports.getReportDownloadUrlWithOptionsRequest();
          inValue.RequestHeader = RequestHeader;
          inValue.reportJobId = reportJobId;
          inValue.reportDownloadOptions = reportDownloadOptions;
          GoogleAdManager.DFP_202008_Reports.getReportDownloadUrlWithOptionsResponse retVal = ((GoogleAdManager.DFP_202008_Reports.Report_ServiceInterface)(this)).getReportDownloadUrlWithOptions(inValue);
          ResponseHeader = retVal.ResponseHeader;
          return retVal.rval;
      }
      
      [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
      GoogleAdManager.DFP_202008_Reports.getReportJobStatusResponse GoogleAdManager.DFP_202008_Reports.Report_ServiceInterface.getReportJobStatus(GoogleAdManager.DFP_202008_Reports.getReportJobStatusRequest request) {
          return base.Channel.getReportJobStatus(request);
      }
      
      public string getReportJobStatus(ref SoapRequestHeader RequestHeader, long reportJobId, out SoapResponseHeader ResponseHeader) {
          GoogleAdManager.DFP_202008_Reports.getReportJobStatusRequest inValue = new GoogleAdManager.DFP_202008_Reports.getReportJobStatusRequest();
          inValue.RequestHeader = RequestHeader;
          inValue.reportJobId = reportJobId;
          GoogleAdManager.DFP_202008_Reports.getReportJobStatusResponse retVal = ((GoogleAdManager.DFP_202008_Reports.Report_ServiceInterface)(this)).getReportJobStatus(inValue);
          ResponseHeader = retVal.ResponseHeader;
          return retVal.rval;
      }
  }
}
