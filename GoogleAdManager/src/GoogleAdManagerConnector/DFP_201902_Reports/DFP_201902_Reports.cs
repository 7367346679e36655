#pragma warning disable 1591

namespace GoogleAdManagerConnector.DFP_201902_Reports {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="https://www.google.com/apis/ads/publisher/v201902", ConfigurationName="DFP_201902_Reports.ReportServiceInterface")]
    public interface ReportServiceInterface
    {
        
        // CODEGEN: Generating message contract since the operation getReportDownloadURL has multiple (2) return values.
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(ApiException), Action="", Name="ApiExceptionFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(ApplicationException))]
        GoogleAdManagerConnector.DFP_201902_Reports.getReportDownloadURLResponse getReportDownloadURL(GoogleAdManagerConnector.DFP_201902_Reports.getReportDownloadURLRequest request);
        
        // CODEGEN: Generating message contract since the operation getReportDownloadURL has multiple (2) return values.
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        System.Threading.Tasks.Task<GoogleAdManagerConnector.DFP_201902_Reports.getReportDownloadURLResponse> getReportDownloadURLAsync(GoogleAdManagerConnector.DFP_201902_Reports.getReportDownloadURLRequest request);
        
        // CODEGEN: Generating message contract since the operation getReportDownloadUrlWithOptions has multiple (2) return
        // values.
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(ApiException), Action="", Name="ApiExceptionFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(ApplicationException))]
        GoogleAdManagerConnector.DFP_201902_Reports.getReportDownloadUrlWithOptionsResponse getReportDownloadUrlWithOptions(GoogleAdManagerConnector.DFP_201902_Reports.getReportDownloadUrlWithOptionsRequest request);
        
        // CODEGEN: Generating message contract since the operation getReportDownloadUrlWithOptions has multiple (2) return
        // values.
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        System.Threading.Tasks.Task<GoogleAdManagerConnector.DFP_201902_Reports.getReportDownloadUrlWithOptionsResponse> getReportDownloadUrlWithOptionsAsync(GoogleAdManagerConnector.DFP_201902_Reports.getReportDownloadUrlWithOptionsRequest request);
        
        // CODEGEN: Generating message contract since the operation getReportJobStatus has multiple (2) return values.
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(ApiException), Action="", Name="ApiExceptionFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(ApplicationException))]
        GoogleAdManagerConnector.DFP_201902_Reports.getReportJobStatusResponse getReportJobStatus(GoogleAdManagerConnector.DFP_201902_Reports.getReportJobStatusRequest request);
        
        // CODEGEN: Generating message contract since the operation getReportJobStatus has multiple (2) return values.
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        System.Threading.Tasks.Task<GoogleAdManagerConnector.DFP_201902_Reports.getReportJobStatusResponse> getReportJobStatusAsync(GoogleAdManagerConnector.DFP_201902_Reports.getReportJobStatusRequest request);
        
        // CODEGEN: Generating message contract since the operation getSavedQueriesByStatement has multiple (2) return values.
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(ApiException), Action="", Name="ApiExceptionFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(ApplicationException))]
        GoogleAdManagerConnector.DFP_201902_Reports.getSavedQueriesByStatementResponse getSavedQueriesByStatement(GoogleAdManagerConnector.DFP_201902_Reports.getSavedQueriesByStatementRequest request);
        
        // CODEGEN: Generating message contract since the operation getSavedQueriesByStatement has multiple (2) return values.
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        System.Threading.Tasks.Task<GoogleAdManagerConnector.DFP_201902_Reports.getSavedQueriesByStatementResponse> getSavedQueriesByStatementAsync(GoogleAdManagerConnector.DFP_201902_Reports.getSavedQueriesByStatementRequest request);
        
        // CODEGEN: Generating message contract since the operation runReportJob has multiple (2) return values.
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(ApiException), Action="", Name="ApiExceptionFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(ApplicationException))]
        GoogleAdManagerConnector.DFP_201902_Reports.runReportJobResponse runReportJob(GoogleAdManagerConnector.DFP_201902_Reports.runReportJobRequest request);
        
        // CODEGEN: Generating message contract since the operation runReportJob has multiple (2) return values.
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        System.Threading.Tasks.Task<GoogleAdManagerConnector.DFP_201902_Reports.runReportJobResponse> runReportJobAsync(GoogleAdManagerConnector.DFP_201902_Reports.runReportJobRequest request);

    }

    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(TypeName="RequiredCollectionError.Reason", Namespace="https://www.google.com/apis/ads/publisher/v201902")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3056.0")]
    public enum RequiredCollectionErrorReason
    {
        
        REQUIRED,
        
        TOO_LARGE,
        
        TOO_SMALL,
        
        UNKNOWN,
    }

    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(TypeName="RequiredError.Reason", Namespace="https://www.google.com/apis/ads/publisher/v201902")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3056.0")]
    public enum RequiredErrorReason
    {
        
        REQUIRED,
    }

    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(TypeName="ServerError.Reason", Namespace="https://www.google.com/apis/ads/publisher/v201902")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3056.0")]
    public enum ServerErrorReason
    {
        
        SERVER_ERROR,
        
        SERVER_BUSY,
        
        UNKNOWN,
    }

    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(TypeName="StatementError.Reason", Namespace="https://www.google.com/apis/ads/publisher/v201902")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3056.0")]
    public enum StatementErrorReason
    {
        
        VARIABLE_NOT_BOUND_TO_VALUE,
        
        UNKNOWN,
    }

    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(TypeName="StringFormatError.Reason", Namespace="https://www.google.com/apis/ads/publisher/v201902")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3056.0")]
    public enum StringFormatErrorReason
    {
        
        UNKNOWN,
        
        ILLEGAL_CHARS,
        
        INVALID_FORMAT,
    }

    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(TypeName="StringLengthError.Reason", Namespace="https://www.google.com/apis/ads/publisher/v201902")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3056.0")]
    public enum StringLengthErrorReason
    {
        
        TOO_LONG,
        
        TOO_SHORT,
        
        UNKNOWN,
    }

    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="https://www.google.com/apis/ads/publisher/v201902")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3056.0")]
    public enum TimeZoneType
    {
        
        UNKNOWN,
        
        PROPOSAL_LOCAL,
        
        PUBLISHER,
        
        AD_EXCHANGE,
    }
}
