namespace GoogleAdManager.DFP_202008_Reports {
  using System;
  
  [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
  [System.ServiceModel.ServiceContractAttribute(Namespace="https://www.google.com/apis/ads/publisher/v202008", ConfigurationName="DFP_202008_Reports.ReportServiceInterface")]
  public interface ReportServiceInterface {
      
      [System.ServiceModel.OperationContractAttribute(Action="getReportDownloadUrlWithOptions", ReplyAction="*")]
      [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true, Style=System.ServiceModel.OperationFormatStyle.Rpc, Use=System.ServiceModel.OperationFormatUse.Literal)]
      [return: System.ServiceModel.MessageParameterAttribute(Name="rval")]
      getReportDownloadUrlWithOptionsResponse getReportDownloadUrlWithOptions(getReportDownloadUrlWithOptionsRequest request);
      
      [System.ServiceModel.OperationContractAttribute(Action="getReportJobStatus", ReplyAction="*")]
      [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true, Style=System.ServiceModel.OperationFormatStyle.Rpc, Use=System.ServiceModel.OperationFormatUse.Literal)]
      [return: System.ServiceModel.MessageParameterAttribute(Name="rval")]
      getReportJobStatusResponse getReportJobStatus(getReportJobStatusRequest request);

      [System.ServiceModel.OperationContractAttribute(Action="runReportJob", ReplyAction="*")]
      [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
      [System.ServiceModel.FaultContractAttribute(typeof(ApiException), Action="", Name="ApiExceptionFault")]
      runReportJobResponse runReportJob(runReportJobRequest request);

      [System.ServiceModel.OperationContractAttribute(Action="getSavedQueriesByStatement", ReplyAction="*")]
      [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
      [System.ServiceModel.FaultContractAttribute(typeof(ApiException), Action="", Name="ApiExceptionFault")]
      getSavedQueriesByStatementResponse getSavedQueriesByStatement(getSavedQueriesByStatementRequest request);
  }
}
