using System.ComponentModel;

namespace GatewayAgent.Gateways
{
    /// <summary>
    /// Designer component with no behaviour beyond its component container.
    /// </summary>
    public class RightFax : System.ComponentModel.Component
    {
        public RightFax(){
            //This call is required by the Windows.Forms Designer.
            InitializeComponent();
        }

        public RightFax(System.ComponentModel.IContainer container)
        {
            // Registers with the container so it is disposed along with it. A null container
            // throws here.
            container.Add(this);
            InitializeComponent();
        }

            #region Component Designer generated code
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Releases the container only on an explicit Dispose, not from a finalizer.
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
        #endregion
        #endregion

    }
}
