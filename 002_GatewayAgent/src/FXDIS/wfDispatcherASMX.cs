/*
 * Each method passes its arguments to Invoke with the name of a service operation. Invoke sends
 * them as that operation's SOAP parameters, then returns the reply's values as an array whose
 * first element is cast to the method's return type. The constructor takes the service address
 * from config each time a client is created.
 */
using System.Configuration;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace GatewayAgent.FXDIS
{
    /// <summary>
    /// Client of the server's dispatcher ASMX service (/webservices/wfdispatcher.asmx). Its address
    /// is the appSetting "wfDispatcherASMX" of the exe's config file.
    /// </summary>
    [WebServiceBinding(Name = "wfDispatcherSoap", Namespace = "http://tempuri.org/")]
    public class wfDispatcherASMX : SoapHttpClientProtocol
    {
        public wfDispatcherASMX()
        {
            this.Url = ConfigurationManager.AppSettings["wfDispatcherASMX"];
        }

        [SoapDocumentMethod("http://tempuri.org/AuthenticateGateway")]
        public long AuthenticateGateway(long type, string user)
        {
            // The type goes over the wire as a long, so an enum value such as FERPA_LOGIN_TYPE
            // must be cast to long before the call.
            return (long)this.Invoke("AuthenticateGateway", new object[] { type, user })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/SendMessage")]
        public string SendMessage(string userId, string senderName, string senderCompany, string subject, string notes,
            string billingCode, string schedule, int priority, bool held, bool notifySuccess, bool notifyFail,
            bool coverPage, string[] trackLabels, string[] trackValues, string[] names, string[] companies,
            string[] addresses, bool[] isRaw, bool[] isEmail, string[] notifyAddresses, bool[] msf, bool[] mss,
            string[] docNames, string[] docPaths, object[] docBytes, bool[] isMerge)
        {
            // Invoke matches these values to the parameters of SendMessage by position, so this
            // array must keep the exact order of the method's signature. Adding, removing or
            // moving a parameter means changing both lists together. The documents' bytes travel
            // as object[], so each element can carry its own byte array.
            return (string)this.Invoke("SendMessage", new object[] { userId, senderName, senderCompany, subject, notes,
                billingCode, schedule, priority, held, notifySuccess, notifyFail, coverPage, trackLabels, trackValues,
                names, companies, addresses, isRaw, isEmail, notifyAddresses, msf, mss, docNames, docPaths, docBytes,
                isMerge })[0];
        }
    }
}
