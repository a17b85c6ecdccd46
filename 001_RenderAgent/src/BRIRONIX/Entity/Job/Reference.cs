#pragma warning disable 1591

/// <summary>
/// The server's rendering WCF service (/webservices/wfrendering.svc). Each operation has its
/// Task-returning twin under the same action.
/// </summary>
[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
[System.ServiceModel.ServiceContractAttribute(ConfigurationName="wfRendering")]
public interface wfRendering {
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/wfRendering/RetrieveRenderJobQ", ReplyAction="http://tempuri.org/wfRendering/RetrieveRenderJobQResponse")]
    BRIRONIX.Entity.Job.PickAndDropJob RetrieveRenderJobQ();
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/wfRendering/RetrieveRenderJobQ", ReplyAction="http://tempuri.org/wfRendering/RetrieveRenderJobQResponse")]
    System.Threading.Tasks.Task<BRIRONIX.Entity.Job.PickAndDropJob> RetrieveRenderJobQAsync();
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/wfRendering/UpdateRenderJobStatus", ReplyAction="http://tempuri.org/wfRendering/UpdateRenderJobStatusResponse")]
    void UpdateRenderJobStatus(string jobID, string error, int status);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/wfRendering/UpdateRenderJobStatus", ReplyAction="http://tempuri.org/wfRendering/UpdateRenderJobStatusResponse")]
    System.Threading.Tasks.Task UpdateRenderJobStatusAsync(string jobID, string error, int status);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/wfRendering/UpdateWFRendering", ReplyAction="http://tempuri.org/wfRendering/UpdateWFRenderingResponse")]
    void UpdateWFRendering(string jobID, bool renderDoc, string[] xsacts, int pageCount, int size, string path, string storageID, int renderStatus, string errorInfo, string sourceID, string renderingID, bool isReRender);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/wfRendering/UpdateWFRendering", ReplyAction="http://tempuri.org/wfRendering/UpdateWFRenderingResponse")]
    System.Threading.Tasks.Task UpdateWFRenderingAsync(string jobID, bool renderDoc, string[] xsacts, int pageCount, int size, string path, string storageID, int renderStatus, string errorInfo, string sourceID, string renderingID, bool isReRender);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/wfRendering/GetFailedRender", ReplyAction="http://tempuri.org/wfRendering/GetFailedRenderResponse")]
    string GetFailedRender(string jobID);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/wfRendering/GetFailedRender", ReplyAction="http://tempuri.org/wfRendering/GetFailedRenderResponse")]
    System.Threading.Tasks.Task<string> GetFailedRenderAsync(string jobID);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/wfRendering/ServerStatus", ReplyAction="http://tempuri.org/wfRendering/ServerStatusResponse")]
    string ServerStatus();
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/wfRendering/ServerStatus", ReplyAction="http://tempuri.org/wfRendering/ServerStatusResponse")]
    System.Threading.Tasks.Task<string> ServerStatusAsync();
}

[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
public interface wfRenderingChannel : wfRendering, System.ServiceModel.IClientChannel {
}

/// <remarks/>
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
public class wfRenderingClient : System.ServiceModel.ClientBase<wfRendering>, wfRendering {
    
    public wfRenderingClient() {
    }
    
    public wfRenderingClient(string endpointConfigurationName) : 
            base(endpointConfigurationName) {
    }
    
    public wfRenderingClient(string endpointConfigurationName, string remoteAddress) : 
            base(endpointConfigurationName, remoteAddress) {
    }
    
    public wfRenderingClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
            base(endpointConfigurationName, remoteAddress) {
    }
    
    public wfRenderingClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
            base(binding, remoteAddress) {
    }
    
    public BRIRONIX.Entity.Job.PickAndDropJob RetrieveRenderJobQ() {
        return base.Channel.RetrieveRenderJobQ();
    }
    
    public System.Threading.Tasks.Task<BRIRONIX.Entity.Job.PickAndDropJob> RetrieveRenderJobQAsync() {
        return base.Channel.RetrieveRenderJobQAsync();
    }
    
    public void UpdateRenderJobStatus(string jobID, string error, int status) {
        base.Channel.UpdateRenderJobStatus(jobID, error, status);
    }
    
    public System.Threading.Tasks.Task UpdateRenderJobStatusAsync(string jobID, string error, int status) {
        return base.Channel.UpdateRenderJobStatusAsync(jobID, error, status);
    }
    
    public void UpdateWFRendering(string jobID, bool renderDoc, string[] xsacts, int pageCount, int size, string path, string storageID, int renderStatus, string errorInfo, string sourceID, string renderingID, bool isReRender) {
        base.Channel.UpdateWFRendering(jobID, renderDoc, xsacts, pageCount, size, path, storageID, renderStatus, errorInfo, sourceID, renderingID, isReRender);
    }
    
    public System.Threading.Tasks.Task UpdateWFRenderingAsync(string jobID, bool renderDoc, string[] xsacts, int pageCount, int size, string path, string storageID, int renderStatus, string errorInfo, string sourceID, string renderingID, bool isReRender) {
        return base.Channel.UpdateWFRenderingAsync(jobID, renderDoc, xsacts, pageCount, size, path, storageID, renderStatus, errorInfo, sourceID, renderingID, isReRender);
    }
    
    public string GetFailedRender(string jobID) {
        return base.Channel.GetFailedRender(jobID);
    }
    
    public System.Threading.Tasks.Task<string> GetFailedRenderAsync(string jobID) {
        return base.Channel.GetFailedRenderAsync(jobID);
    }
    
    public string ServerStatus() {
        return base.Channel.ServerStatus();
    }
    
    public System.Threading.Tasks.Task<string> ServerStatusAsync() {
        return base.Channel.ServerStatusAsync();
    }
}

namespace BRIRONIX.Entity.Job {
    using System.Runtime.Serialization;
    
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="PickAndDropJob", Namespace="http://schemas.datacontract.org/2004/07/BRIRONIX.Entity.Job")]
    public class PickAndDropJob : object, System.Runtime.Serialization.IExtensibleDataObject {
        
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        private RenderResolution faxResoField;
        
        private bool isErrorField;
        
        private bool isReRenderField;
        
        private long messageIDField;
        
        private RenderPaperSize pageTypeField;
        
        private bool renderDocField;
        
        private string renderJobIDField;
        
        private RenderOutputType renderTypeField;
        
        private bool skipBlankField;
        
        private long userIDField;
        
        private string xmlJobFilePathField;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public RenderResolution FaxReso {
            get {
                return this.faxResoField;
            }
            set {
                this.faxResoField = value;
            }
        }
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool IsError {
            get {
                return this.isErrorField;
            }
            set {
                this.isErrorField = value;
            }
        }
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool IsReRender {
            get {
                return this.isReRenderField;
            }
            set {
                this.isReRenderField = value;
            }
        }
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public long MessageID {
            get {
                return this.messageIDField;
            }
            set {
                this.messageIDField = value;
            }
        }
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public RenderPaperSize PageType {
            get {
                return this.pageTypeField;
            }
            set {
                this.pageTypeField = value;
            }
        }
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool RenderDoc {
            get {
                return this.renderDocField;
            }
            set {
                this.renderDocField = value;
            }
        }
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string RenderJobID {
            get {
                return this.renderJobIDField;
            }
            set {
                this.renderJobIDField = value;
            }
        }
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public RenderOutputType RenderType {
            get {
                return this.renderTypeField;
            }
            set {
                this.renderTypeField = value;
            }
        }
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool SkipBlank {
            get {
                return this.skipBlankField;
            }
            set {
                this.skipBlankField = value;
            }
        }
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public long UserID {
            get {
                return this.userIDField;
            }
            set {
                this.userIDField = value;
            }
        }
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string XmlJobFilePath {
            get {
                return this.xmlJobFilePathField;
            }
            set {
                this.xmlJobFilePathField = value;
            }
        }
    }
    
    /// <summary>
    /// A job's fax resolution (PickAndDropJob.FaxReso), in the order of the renderer's
    /// OutputResolutions, so that a cast maps one to the other.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="RenderResolution", Namespace="http://schemas.datacontract.org/2004/07/BRIRONIX.Entity.Job")]
    public enum RenderResolution : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Fax200dpi = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Fax400dpi = 1,
    }
    
    /// <summary>
    /// A job's TIFF encoding (PickAndDropJob.RenderType), in the order of the renderer's
    /// TIFEncodingModes (G4 to Tif_G4, MR to Tif_MR).
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="RenderOutputType", Namespace="http://schemas.datacontract.org/2004/07/BRIRONIX.Entity.Job")]
    public enum RenderOutputType : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        G4 = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        MR = 1,
    }
    
    /// <summary>
    /// A job's paper size (PickAndDropJob.PageType), in the order of the renderer's PageTypes.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="RenderPaperSize", Namespace="http://schemas.datacontract.org/2004/07/BRIRONIX.Entity.Job")]
    public enum RenderPaperSize : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PaperTypeLetter = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PaperTypeLegal = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PaperTypeA4 = 2,
    }
    
    /// <summary>
    /// The dither mode that RenderAgent's public RenderDoc overloads take; no value is read from it.
    /// </summary>
    public enum RenderDitherMode {
    }
}

#pragma warning restore 1591
