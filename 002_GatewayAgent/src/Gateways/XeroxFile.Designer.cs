namespace GatewayAgent.Gateways
{
    partial class XeroxFile
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
                watcher.Dispose();
                timer.Dispose();
                relayWatcher.Dispose();
                relayTimer.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
    }
}
