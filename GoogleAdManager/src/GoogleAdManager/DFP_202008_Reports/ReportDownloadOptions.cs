namespace GoogleAdManager.DFP_202008_Reports {
  using System;
  
  
  [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.3761.0")]
  [System.SerializableAttribute()]
  [System.Diagnostics.DebuggerStepThroughAttribute()]
  [System.ComponentModel.DesignerCategoryAttribute("code")]
  [System.Xml.Serialization.XmlTypeAttribute(Namespace="https://www.google.com/apis/ads/publisher/v202008")]
  public partial class ReportDownloadOptions {
      
      private ExportFormat exportFormatField;
      
      private bool exportFormatFieldSpecified;
      
      private bool useGzipCompressionField;
      
      private bool useGzipCompressionFieldSpecified;
      
      public ExportFormat exportFormat {
          get {
              return this.exportFormatField;
          }
          set {
              this.exportFormatField = value;
          }
      }
      
      [System.Xml.Serialization.XmlIgnoreAttribute()]
      public bool exportFormatSpecified {
          get {
              return this.exportFormatFieldSpecified;
          }
          set {
              this.exportFormatFieldSpecified = value;
          }
      }
      
      public bool useGzipCompression {
          get {
              return this.useGzipCompressionField;
          }
          set {
              this.useGzipCompressionField = value;
          }
      }
      
      [System.Xml.Serialization.XmlIgnoreAttribute()]
      public bool useGzipCompressionSpecified {
          get {
              return this.useGzipCompressionFieldSpecified;
          }
          set {
              this.useGzipCompressionFieldSpecified = value;
          }
      }
  }
}
