/*
 * Holds one job's state as a serializable record with five properties, each plainly reading and
 * writing its own field. The ID and path start as empty strings, the flags as false and the
 * message ID as zero.
 */
namespace RenderAgent {
    using System;
    
    
    /// <summary>
    /// Lets the runtime's serializers copy all five fields of an instance.
    /// </summary>
    [System.SerializableAttribute()]
    public class CurrentJob {
        
        /// <summary>
        /// Starts empty rather than null, but the setter still accepts null.
        /// </summary>
        private string jobIDField = string.Empty;

        private bool isReRenderField;

        /// <summary>
        /// Like the job ID, starts empty and is not guarded against null.
        /// </summary>
        private string pathField = string.Empty;

        private bool renderDocField;

        private long messageIDField;
        
        public string JobID {
            get {
                return this.jobIDField;
            }
            set {
                this.jobIDField = value;
            }
        }
        
        public bool IsReRender {
            get {
                return this.isReRenderField;
            }
            set {
                this.isReRenderField = value;
            }
        }
        
        public string Path {
            get {
                return this.pathField;
            }
            set {
                this.pathField = value;
            }
        }
        
        public bool RenderDoc {
            get {
                return this.renderDocField;
            }
            set {
                this.renderDocField = value;
            }
        }
        
        public long MessageID {
            get {
                return this.messageIDField;
            }
            set {
                this.messageIDField = value;
            }
        }
    }
}
