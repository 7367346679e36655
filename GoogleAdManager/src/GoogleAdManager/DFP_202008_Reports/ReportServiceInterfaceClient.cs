namespace GoogleAdManager.DFP_202008_Reports {
  [System.Diagnostics.DebuggerStepThroughAttribute()]
  [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
  public partial class ReportServiceInterfaceClient : System.ServiceModel.ClientBase<ReportServiceInterface>, ReportServiceInterface {
      
      public ReportServiceInterfaceClient() {
      }
      
      public ReportServiceInterfaceClient(string endpointConfigurationName) : 
              base(endpointConfigurationName) {
      }
      
      public ReportServiceInterfaceClient(string endpointConfigurationName, string remoteAddress) : 
              base(endpointConfigurationName, remoteAddress) {
      }
      
      public ReportServiceInterfaceClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
              base(endpointConfigurationName, remoteAddress) {
      }
      
      public ReportServiceInterfaceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
              base(binding, remoteAddress) {
      }
      
      [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
      GoogleAdManager.DFP_202008_Reports.getReportDownloadUrlWithOptionsResponse GoogleAdManager.DFP_202008_Reports.ReportServiceInterface.getReportDownloadUrlWithOptions(GoogleAdManager.DFP_202008_Reports.getReportDownloadUrlWithOptionsRequest request) {
          return base.Channel.getReportDownloadUrlWithOptions(request);
      }
      
      public string getReportDownloadUrlWithOptions(ref SoapRequestHeader RequestHeader, string reportJobId, ReportDownloadOptions reportDownloadOptions, out SoapResponseHeader ResponseHeader) {
          GoogleAdManager.DFP_202008_Reports.getReportDownloadUrlWithOptionsRequest inValue = new GoogleAdManager.DFP_202008_Reports.getReportDownloadUrlWithOptionsRequest();
          inValue.RequestHeader = RequestHeader;
          inValue.reportJobId = reportJobId;
          inValue.reportDownloadOptions = reportDownloadOptions;
          GoogleAdManager.DFP_202008_Reports.getReportDownloadUrlWithOptionsResponse retVal = ((GoogleAdManager.DFP_202008_Reports.ReportServiceInterface)(this)).getReportDownloadUrlWithOptions(inValue);
          ResponseHeader = retVal.ResponseHeader;
          return retVal.rval;
      }
      
      [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
      GoogleAdManager.DFP_202008_Reports.getReportJobStatusResponse GoogleAdManager.DFP_202008_Reports.ReportServiceInterface.getReportJobStatus(GoogleAdManager.DFP_202008_Reports.getReportJobStatusRequest request) {
          return base.Channel.getReportJobStatus(request);
      }
      
      public string getReportJobStatus(ref SoapRequestHeader RequestHeader, long reportJobId, out SoapResponseHeader ResponseHeader) {
          GoogleAdManager.DFP_202008_Reports.getReportJobStatusRequest inValue = new GoogleAdManager.DFP_202008_Reports.getReportJobStatusRequest();
          inValue.RequestHeader = RequestHeader;
          inValue.reportJobId = reportJobId;
          GoogleAdManager.DFP_202008_Reports.getReportJobStatusResponse retVal = ((GoogleAdManager.DFP_202008_Reports.ReportServiceInterface)(this)).getReportJobStatus(inValue);
          ResponseHeader = retVal.ResponseHeader;
          return retVal.rval;
      }

      runReportJobResponse ReportServiceInterface.runReportJob(runReportJobRequest request) => base.Channel.runReportJob(request);

      getSavedQueriesByStatementResponse ReportServiceInterface.getSavedQueriesByStatement(getSavedQueriesByStatementRequest request) => base.Channel.getSavedQueriesByStatement(request);

      // The forms that the connector calls: the header in, the answer out, the response header returned.

      public SoapResponseHeader runReportJob(SoapRequestHeader RequestHeader, ReportJob reportJob, out ReportJob rval) {
          var retVal = ((ReportServiceInterface)(this)).runReportJob(new runReportJobRequest { RequestHeader = RequestHeader, reportJob = reportJob });
          rval = retVal.rval;
          return retVal.ResponseHeader;
      }

      public SoapResponseHeader getReportJobStatus(SoapRequestHeader RequestHeader, long reportJobId, out ReportJobStatus rval) {
          var retVal = ((ReportServiceInterface)(this)).getReportJobStatus(new getReportJobStatusRequest(RequestHeader, reportJobId));
          rval = (ReportJobStatus)System.Enum.Parse(typeof(ReportJobStatus), retVal.rval);
          return retVal.ResponseHeader;
      }

      public SoapResponseHeader getReportDownloadUrlWithOptions(SoapRequestHeader RequestHeader, long reportJobId, ReportDownloadOptions reportDownloadOptions, out string rval) {
          var retVal = ((ReportServiceInterface)(this)).getReportDownloadUrlWithOptions(new getReportDownloadUrlWithOptionsRequest(RequestHeader, reportJobId.ToString(), reportDownloadOptions));
          rval = retVal.rval;
          return retVal.ResponseHeader;
      }

      public SoapResponseHeader getSavedQueriesByStatement(SoapRequestHeader RequestHeader, Statement filterStatement, out SavedQueryPage rval) {
          var retVal = ((ReportServiceInterface)(this)).getSavedQueriesByStatement(new getSavedQueriesByStatementRequest { RequestHeader = RequestHeader, filterStatement = filterStatement });
          rval = retVal.rval;
          return retVal.ResponseHeader;
      }
  }
}
