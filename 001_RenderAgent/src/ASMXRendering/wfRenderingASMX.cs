using System.Configuration;
using System.Web.Services;
using System.Web.Services.Protocols;

namespace RenderAgent.ASMXRendering
{
    /// <summary>
    /// Client of the server's rendering ASMX service (/webservices/wfrendering.asmx). Its address
    /// is the appSetting "wfRenderingASMX" of the exe's config file.
    /// </summary>
    [WebServiceBinding(Name = "wfRenderingSoap", Namespace = "http://tempuri.org/")]
    public class wfRenderingASMX : SoapHttpClientProtocol
    {
        public wfRenderingASMX()
        {
            this.Url = ConfigurationManager.AppSettings["wfRenderingASMX"];
        }

        /// <summary>
        /// The next render job of the queue.
        /// </summary>
        [SoapDocumentMethod("http://tempuri.org/RetrieveRenderJobQ")]
        public BRIRONIX.Entity.Job.PickAndDropJob RetrieveRenderJobQ()
        {
            return (BRIRONIX.Entity.Job.PickAndDropJob)this.Invoke("RetrieveRenderJobQ", new object[0])[0];
        }
    }
}
