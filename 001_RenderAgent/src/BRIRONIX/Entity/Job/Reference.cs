#pragma warning disable 1591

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
        
        private Resolution faxResoField;
        
        private bool isErrorField;
        
        private bool isReRenderField;
        
        private long messageIDField;
        
        private PaperSize pageTypeField;
        
        private bool renderDocField;
        
        private string renderJobIDField;
        
        private OutputType renderTypeField;
        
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
        public Resolution FaxReso {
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
        public PaperSize PageType {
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
        public OutputType RenderType {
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
}

#pragma warning restore 1591
