/*
 * Builds a single fax submission in memory and hands it to a dispatcher service. Callers first
 * authenticate through CheckUserID, or set UserID directly. CheckUserID opens a WCF channel that
 * every instance shares. Callers then fill sender, property, tracking, recipient and document data
 * through the setters; each append grows a group of parallel arrays by one slot at the same index.
 * Send merges any OBDocument entries into the document arrays, submits everything through the ASMX
 * proxy, parses the returned text as a numeric ID and closes the shared WCF channel. Each public
 * method catches its own errors and writes them to the Application event log under ServiceName
 * with its own event ID, rather than throwing.
 */
using System;
using System.Collections.Generic;
using GatewayAgent.FXDIS;
using BRIRONIX.Entity.Msg;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO;
using log4net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Net.Security;
using System.Net;


namespace WelsaRix.SDK
{
	/// <summary>
	/// Authentication API, return a valid WelsaRix user ID (Required)
	/// Call AddDocuments, AddRecipients, Set...(Optional)
	/// Call object.Send()
	/// </summary>
	public class SendFax
	{
        /// <summary>
        /// Connection state is static, so all SendFax instances share one endpoint, factory and
        /// channel. Every read or change of these three fields happens while wcfObj is held.
        /// </summary>
        private static EndpointAddress endPoint;
        private static ChannelFactory<wfDispatcherChannel> theFactory;
        private static wfDispatcherChannel theClient;
        private static log4net.ILog log = log4net.LogManager.GetLogger(typeof(SendFax));

        /// <summary>
        /// Per-instance proxy used only by Send to submit the message; authentication goes through
        /// the shared WCF channel instead.
        /// </summary>
        private wfDispatcherASMX _FCAPI = new wfDispatcherASMX();

		/// <summary>
		/// Starts at -1 until CheckUserID or UserID stores an ID; CheckUserID counts only values
		/// above 2 as authenticated.
		/// </summary>
		private long _User = -1;
		private string _FromName = string.Empty;
		private string _FromCompany = string.Empty;
		private string _Subject = string.Empty;
		private string _Notes = string.Empty;
		/// <summary>
		/// By default success notification is off and failure notification is on; SetSenderInfo
		/// overwrites both.
		/// </summary>
		private bool _isNotifySucc = false;
		private bool _isNotifyFail = true;
		private string sdkResult = string.Empty;

		private string _BillCode = string.Empty;
		private string _Schedule = string.Empty;
		/// <summary>
		/// Defaults: priority 60, not held, no default cover page, and an empty schedule until
		/// SetFaxProperty receives a future time.
		/// </summary>
		private int _Priority = 60;
		private bool _isHeld = false;
		private bool _useDefaultCoverPage = false;

		/// <summary>
		/// Tracking data is kept twice: as parallel label/value arrays passed to SendMessage and as
		/// TrackRec objects. SetTrackingProperty grows all three to the same length.
		/// </summary>
		private string[] _TrackLabel = new string[0];
		private string[] _TrackValue = new string[0];
        private TrackRec[] _Trackings = new TrackRec[0];

		/// <summary>
		/// Entry i of each recipient array describes the same recipient; AddRecipients grows them
		/// together using _ToAddress.Length as the next index. _Recipients holds the same data as
		/// OBRecipient objects.
		/// </summary>
		private string[] _ToName = new string[0];
		private string[] _ToCompany = new string[0];
		private string[] _ToAddress = new string[0];
		private bool[] _isRawFax = new bool[0];
		private bool[] _isEmail = new bool[0];
		private string[] _ToNotifyAddress = new string[0];
		private bool[] _isRRFOn = new bool[0];
		private bool[] _isRRSOn = new bool[0];
        private OBRecipient[] _Recipients = new OBRecipient[0];

		/// <summary>
		/// Document parallel arrays filled by the AddDocuments overloads. An entry carries a host
		/// path, client bytes, or neither (a cover page name). _Documents collects the entries from
		/// the OBDocument-based overload, and Send appends them to these arrays before submitting.
		/// </summary>
		private string[] _HostDocName = new string[0];
		private string[] _HostDocPath = new string[0];
		private object[] _UserDocBytes = new object[0];
		private bool[] _HostDocMerge = new bool[0];
        private OBDocument[] _Documents = new OBDocument[0];
        /// <summary>
        /// Static, so a URL set through ServiceURL on any instance applies to all. It is read only
        /// when OpenWCFConnection builds a new channel, so a change takes effect once the current
        /// channel is closed or no longer Opened.
        /// </summary>
        private static string serviceURL = "http://localhost:2372/webservices/wfdispatcher.svc";
        
        /// <summary>
        /// Event source name used by InsertEvent; it is created under the Application log on first
        /// use if missing.
        /// </summary>
        public string ServiceName = "FCAPI Unknown Module";

        /// <summary>
        ///     FCAPI Server's URL of ASMX or WCF, e.g. http://localhost:2372/webservices/wfdispatcher.asmx or
        ///     http://localhost:2372/webservices/wfdispatcher.svc
        ///      /// </summary>
        public string ServiceURL
        {
            get { return SendFax.serviceURL; }
            set { SendFax.serviceURL = value; }    
        }

		/// <summary>
		/// Set UserID only, this call will not process WelsaRix username/ID Authentication
		/// </summary>
		public long UserID { set { _User =  value; } }

		/// <summary>
		/// Result of the fax submission
		/// </summary>
		public string SDKResult { get { return sdkResult; } } //return FaxID if succeed

        /// <summary>
        /// Replaced with a freshly configured WSHttpBinding each time a plain http channel is
        /// opened, so this initial instance is not the one the factory gets.
        /// </summary>
        private static WSHttpBinding binding = new WSHttpBinding(SecurityMode.None, true);
        /// <summary>
        /// Lock object for the shared channel. OpenWCFConnection takes it again while CheckUserID
        /// already holds it, which works because Monitor locks are re-entrant on the same thread.
        /// </summary>
        private static object wcfObj = new object();
        #region WCF Functions
        /// <summary>
        /// Reuses the shared channel and returns true when it is already Opened. Otherwise it tears
        /// down the old channel and factory and builds new ones from serviceURL, choosing the
        /// binding by URL scheme. It logs and returns false if creating or opening the channel
        /// throws.
        /// </summary>
        private static bool OpenWCFConnection()
        {
            bool ret = false;
            lock (wcfObj)
            {
                // Any state other than Opened (Created, Faulted, Closed and so on) forces a full
                // rebuild, so a faulted channel is replaced on the next call.
                if (theClient == null || theClient.State != CommunicationState.Opened)
                {
                    if (theClient != null)
                    {
                        log.DebugFormat("connection state: {0} - {1}", theClient.State.ToString(), DateTime.Now.ToString());
                    }

                    // Releases the previous client and factory before the static references are
                    // overwritten, so they are not left open and unreachable.
                    CloseWCFConnection();

                    try
                    {
                        endPoint = new EndpointAddress(serviceURL);

                        if (!serviceURL.StartsWith("https:", StringComparison.CurrentCultureIgnoreCase))
                        {
                            if (!serviceURL.StartsWith("net.tcp:", StringComparison.CurrentCultureIgnoreCase))
                            {

                                // The http and net.tcp branches both enable an ordered reliable
                                // session, and all three branches set all four timeouts to three
                                // minutes.
                                binding = new WSHttpBinding(SecurityMode.None, true);
                                binding.CloseTimeout = TimeSpan.FromMinutes(3);
                                binding.OpenTimeout = TimeSpan.FromMinutes(3);
                                binding.SendTimeout = TimeSpan.FromMinutes(3);
                                binding.ReceiveTimeout = TimeSpan.FromMinutes(3);
                                binding.ReliableSession.Ordered = true;
                                binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.None;
                                theFactory = new ChannelFactory<wfDispatcherChannel>(binding, endPoint);
                            }
                            else
                            {
                                
                                NetTcpBinding netTcp = new NetTcpBinding(SecurityMode.None, true);
                                netTcp.SendTimeout = TimeSpan.FromMinutes(3);
                                netTcp.ReceiveTimeout = TimeSpan.FromMinutes(3);
                                netTcp.OpenTimeout = TimeSpan.FromMinutes(3);
                                netTcp.CloseTimeout = TimeSpan.FromMinutes(3);
                                netTcp.ReliableSession.Ordered = true;
                                netTcp.Security.Transport.ClientCredentialType = TcpClientCredentialType.None;
                                theFactory = new ChannelFactory<wfDispatcherChannel>(netTcp, endPoint);
                            }
                        }
                        else
                        {
                            // Custom https stack assembled in order: text encoding, reliable
                            // session, then the HTTPS transport with anonymous authentication
                            // last, since WCF expects the transport element at the bottom of the
                            // stack.
                            CustomBinding _httpsbinding = new CustomBinding();
                            _httpsbinding.ReceiveTimeout = TimeSpan.FromMinutes(3);
                            _httpsbinding.SendTimeout = TimeSpan.FromMinutes(3);
                            _httpsbinding.OpenTimeout = TimeSpan.FromMinutes(3);
                            _httpsbinding.CloseTimeout = TimeSpan.FromMinutes(3);
                            _httpsbinding.Elements.Add(new System.ServiceModel.Channels.TextMessageEncodingBindingElement());
                            _httpsbinding.Elements.Add(new System.ServiceModel.Channels.ReliableSessionBindingElement());
                            System.ServiceModel.Channels.HttpsTransportBindingElement _httpstransferT = new System.ServiceModel.Channels.HttpsTransportBindingElement();
                            _httpstransferT.AuthenticationScheme = System.Net.AuthenticationSchemes.Anonymous;
                            _httpsbinding.Elements.Add(_httpstransferT);
                            theFactory = new ChannelFactory<wfDispatcherChannel>(_httpsbinding, endPoint);

                        }

                        theClient = theFactory.CreateChannel();
                        // Open is synchronous and can block up to the three-minute OpenTimeout; an
                        // exception here is caught below and becomes a false return.
                        theClient.Open();
                        
                        log.DebugFormat("connection is open: {0} | state: {1}", endPoint.Uri.AbsoluteUri, theClient.State.ToString());

                        ret = theClient != null && theClient.State == CommunicationState.Opened;
                        return ret;
                    }
                    catch (Exception ex)
                    {
                        log.Error("open conn error: " + ex.Message);
                        ret = false;
                        return ret;
                    }
                }

                // The channel was already Opened, so nothing is rebuilt.
                ret = true;
            }
            
            return ret;
        }

        /// <summary>
        /// Closes the shared client only if it is Opened, then closes the factory. Errors are
        /// logged and both references are nulled regardless, so the next OpenWCFConnection starts
        /// fresh. It takes no lock itself; its callers hold wcfObj.
        /// </summary>
        private static void CloseWCFConnection()
        {
            if (theClient != null)
            {
                try
                {
                    if (theClient.State == CommunicationState.Opened)
                    {
                        theClient.Close();
                    }
                }
                catch (Exception ex)
                {
                    log.Error("closing connection error: " + ex.Message);
                }
                theClient = null;
            }

            if (theFactory != null)
            {
                try
                {
                    theFactory.Close();
                }
                catch (Exception ex)
                {
                    log.Error("factory closing error: " + ex.Message);
                }
                theFactory = null;
            }
        }
        #endregion
        /// <summary>
        ///     Authenticates the gateway UserID
        /// </summary>
		public bool CheckUserID(string UserID, string Password)
		{
            bool isAuthenticated = false;
            try
            {
                lock (wcfObj)
                {
                    if (OpenWCFConnection())
                    {
                        // The server returns an ID for the gateway login type. That ID overwrites
                        // _User and is what Send later passes as the sender.
                        _User = theClient.AuthenticateGateway((long)FAXREST.FERPA_LOGIN_TYPE.TYPE_MSG_GATEWAY, UserID);
                    }
                }

                // IDs of 2 or below, including the initial -1, are not authenticated: a returned
                // 15 gives true, 0 gives false. If the connection could not be opened, the test
                // runs against whatever _User already held.
                if (_User > 2)
                    isAuthenticated = true;
            }
            catch (COMException comEx)
            {
                // Failures are logged as event 9001 and reported as false instead of thrown.
                InsertEvent(comEx.Message, EventLogEntryType.Warning, 9001);

            }
            catch (Exception ex)
            {
                InsertEvent(ex.Message, EventLogEntryType.Warning, 9001);
            }
            return isAuthenticated;
		}

		/// <summary>
		/// Set sender's information
		/// </summary>
		public void SetSenderInfo(string Name, string Company, string Subject, string Notes, bool isNotifySuccess, bool isNotifyFailed)
		{
            try
            {
                // Trim on a null argument throws, and the exception is logged as 9002. Fields
                // assigned before the null keep their new values; later ones keep their old
                // values.
                _FromName = Name.Trim();
                _FromCompany = Company.Trim();
                _Subject = Subject.Trim();
                _Notes = Notes.Trim();
                _isNotifySucc = isNotifySuccess;
                _isNotifyFail = isNotifyFailed;
            }
            catch (COMException comEx)
            {
                InsertEvent(comEx.Message, EventLogEntryType.Warning, 9002);

            }
            catch (Exception ex)
            {
                InsertEvent(ex.Message, EventLogEntryType.Warning, 9002);
            }
		}

		/// <summary>
		/// Set fax properties
		/// </summary>
		public void SetFaxProperty(bool isHeldForPreview, string BillingCode, DateTime SendTime, int Priority, bool useDefaultCoverPage)
		{
            try
            {
                _isHeld = isHeldForPreview;
                _BillCode = BillingCode.Trim();

                // Only a time later than now is stored, formatted as yyyy/MM/dd HH:mm:ss. A past
                // or current time leaves _Schedule unchanged, so it stays empty unless an earlier
                // call set it.
                if (SendTime > DateTime.Now) _Schedule = string.Format("{0:yyyy/MM/dd HH:mm:ss}", SendTime);
                _Priority = Priority;
                _useDefaultCoverPage = useDefaultCoverPage;
            }
            catch (COMException comEx)
            {
                InsertEvent(comEx.Message, EventLogEntryType.Warning, 9003);

            }
            catch (Exception ex)
            {
                InsertEvent(ex.Message, EventLogEntryType.Warning, 9003);
            }
		}

		/// <summary>
		/// Set tracking information
		/// </summary>
		public void SetTrackingProperty(string trackLabel, string trackValue)
		{
            try
            {
                // The label array length is the next slot: after two calls it is 2, so all three
                // arrays grow to 3 and the new pair lands at index 2.
                int lastTrack = _TrackLabel.Length;
                Array.Resize(ref _TrackLabel, lastTrack + 1);
                _TrackLabel[lastTrack] = trackLabel;

                Array.Resize(ref _TrackValue, lastTrack + 1);
                _TrackValue[lastTrack] = trackValue;

                TrackRec trc = new TrackRec();
                trc.DisplayLabel = trackLabel;
                trc.TrackValue = trackValue;

                Array.Resize(ref _Trackings, lastTrack+1);
                _Trackings[lastTrack] = trc;

            }
            catch (COMException comEx)
            {
                InsertEvent(comEx.Message, EventLogEntryType.Warning, 9012);

            }
            catch (Exception ex)
            {
                InsertEvent(ex.Message, EventLogEntryType.Warning, 9012);
            }
		}

		/// <summary>
		/// Add recipients
		/// </summary>
		public void AddRecipients(string Name, string Company, string FaxNumber, bool isRaw, bool isEmail, string NotifyAddress)
		{
            try
            {
                // Null Name, Company, FaxNumber and NotifyAddress become empty strings; other
                // values are trimmed before storing.
                int lastRecipient = _ToAddress.Length;
                Array.Resize(ref _ToName, lastRecipient + 1);
                _ToName[lastRecipient] = Name == null ? "" : Name.Trim();

                Array.Resize(ref _ToCompany, lastRecipient + 1);
                _ToCompany[lastRecipient] = Company == null ? "" : Company.Trim();

                Array.Resize(ref _ToAddress, lastRecipient + 1);
                _ToAddress[lastRecipient] = FaxNumber == null ? "" : FaxNumber.Trim();

                Array.Resize(ref _isRawFax, lastRecipient + 1);
                _isRawFax[lastRecipient] = isRaw;

                Array.Resize(ref _isRRFOn, lastRecipient + 1);
                // The RRF and RRS flags are both on exactly when NotifyAddress has non-whitespace
                // text. For example, "  " gives false for both and stores an empty address.
                _isRRFOn[lastRecipient] = string.IsNullOrWhiteSpace(NotifyAddress) ? false : true;

                Array.Resize(ref _isRRSOn, lastRecipient + 1);
                _isRRSOn[lastRecipient] = string.IsNullOrWhiteSpace(NotifyAddress) ? false : true;

                Array.Resize(ref _ToNotifyAddress, lastRecipient + 1);
                _ToNotifyAddress[lastRecipient] = NotifyAddress == null ? "" : NotifyAddress.Trim();

                Array.Resize(ref _isEmail, lastRecipient + 1);
                _isEmail[lastRecipient] = isEmail;

                OBRecipient tmpRecip = new OBRecipient();

                tmpRecip.DisplayAddr = FaxNumber == null ? "" : FaxNumber.Trim() ;
                tmpRecip.CanonicalAddr = tmpRecip.DisplayAddr;
                tmpRecip.ContactTypeID = 1;
                // isEmail takes precedence over isRaw: (true, true) gives Email, (false, true)
                // gives Mobile and (false, false) gives Fax. The parallel arrays still keep both
                // flags as passed.
                if (isEmail)
                    tmpRecip.AddressType = (int)AddressTypes.Email;
                else
                {
                    if (isRaw)
                        tmpRecip.AddressType = (int)AddressTypes.Mobile;
                    else
                        tmpRecip.AddressType = (int)AddressTypes.Fax;                  
                }


                tmpRecip.CompanyName = Company == null ? "" : Company.Trim();
                tmpRecip.IsRRFOn = string.IsNullOrWhiteSpace(NotifyAddress) ? false : true;
                tmpRecip.IsRRSOn = string.IsNullOrWhiteSpace(NotifyAddress) ? false : true;
                tmpRecip.Name = Name == null ? "" : Name.Trim();

                tmpRecip.ContactTypeID = 1;

                if (string.IsNullOrWhiteSpace(NotifyAddress))
                {
                    // With no notify address the recipient gets an empty, non-null notify list.
                    tmpRecip.NotifyList = new OBNotify[] { };
                }
                else
                {
                    BRIRONIX.Entity.Msg.OBNotify[] OutNotifyLists = new BRIRONIX.Entity.Msg.OBNotify[1];
                    BRIRONIX.Entity.Msg.OBNotify OutNotify = new BRIRONIX.Entity.Msg.OBNotify();
                    OutNotify.CanonicalAddress = OutNotify.DisplayAddress = NotifyAddress.Trim();
                    OutNotifyLists[0] = OutNotify;
                }

                Array.Resize(ref _Recipients, lastRecipient + 1);
                _Recipients[lastRecipient] = tmpRecip;

            }
            catch (COMException comEx)
            {
                InsertEvent(comEx.Message, EventLogEntryType.Warning, 9004);

            }
            catch (Exception ex)
            {
                InsertEvent(ex.Message, EventLogEntryType.Warning, 9004);
            }
		}      

		/// <summary>
		/// Call AddDocuments first or after adding tracking, recipients, properties 
		/// ONLY used to specify 1 UNC file to include in a fax from WelsaRix host side
		/// </summary>
		public void AddDocuments(string HostFilePath, string HostFileName, bool isMerged)
		{
            try
            {
                // The next index comes from _HostDocName. The host path is recorded with no client
                // bytes and the merge flag as given; the name is not checked here, for null or for
                // uniqueness.
                int lastDocument = _HostDocName.Length;
                Array.Resize(ref _HostDocName, lastDocument + 1);
                _HostDocName[lastDocument] = HostFileName;//has to be unique

                Array.Resize(ref _HostDocPath, lastDocument + 1);
                _HostDocPath[lastDocument] = HostFilePath;

                Array.Resize(ref _UserDocBytes, lastDocument + 1);
                _UserDocBytes[lastDocument] = null;

                Array.Resize(ref _HostDocMerge, lastDocument + 1);
                _HostDocMerge[lastDocument] = isMerged;
            }
            catch (COMException comEx)
            {
                InsertEvent(comEx.Message, EventLogEntryType.Warning, 9005);

            }
            catch (Exception ex)
            {
                InsertEvent(ex.Message, EventLogEntryType.Warning, 9005);
            }
		}

        /// <summary>
        /// Call AddDocuments first or after adding tracking, recipients, properties
        /// ONLY used to specify a Cover Page File to include in a fax from WelsaRix host side
        /// </summary>
        public void AddDocuments(string coverPageName)
        {
            try
            {
                int lastDocument = _HostDocName.Length;
                Array.Resize(ref _HostDocName, lastDocument + 1);
                // A cover page entry has an empty path, no bytes and merge set to true, so only
                // its name identifies it.
                _HostDocName[lastDocument] = coverPageName;//has to be unique

                Array.Resize(ref _HostDocPath, lastDocument + 1);
                _HostDocPath[lastDocument] = string.Empty;

                Array.Resize(ref _UserDocBytes, lastDocument + 1);
                _UserDocBytes[lastDocument] = null;

                Array.Resize(ref _HostDocMerge, lastDocument + 1);
                _HostDocMerge[lastDocument] = true;
            }
            catch (COMException comEx)
            {
                InsertEvent(comEx.Message, EventLogEntryType.Warning, 9005);

            }
            catch (Exception ex)
            {
                InsertEvent(ex.Message, EventLogEntryType.Warning, 9005);
            }
        }

		/// <summary>
		/// Call AddDocuments first or after adding tracking, recipients, properties 
		/// Used to specify 1 SOURCE FILE NAME with NAME to load to include in a fax from client side
		/// </summary>
		public void AddDocuments(string FileName, string docName)
		{
            try
            {
                // A missing file is skipped without logging. A read failure is logged by GetBytes
                // as 9007 and then skipped, because both cases yield an empty array.
                byte[] bytes = GetBytes(FileName);
                if (bytes.Length == 0) return;

                int lastDocument = _HostDocName.Length;
                Array.Resize(ref _HostDocName, lastDocument + 1);
                _HostDocName[lastDocument] = docName;

                Array.Resize(ref _HostDocPath, lastDocument + 1);
                _HostDocPath[lastDocument] = string.Empty;

                Array.Resize(ref _UserDocBytes, lastDocument + 1);
                _UserDocBytes[lastDocument] = bytes;

                Array.Resize(ref _HostDocMerge, lastDocument + 1);
                _HostDocMerge[lastDocument] = false;
            }
            catch (COMException comEx)
            {
                InsertEvent(comEx.Message, EventLogEntryType.Warning, 9006);

            }
            catch (Exception ex)
            {
                InsertEvent(ex.Message, EventLogEntryType.Warning, 9006);
            }
		}    
        
        /// <summary>
        /// Unlike the other overloads, stores an OBDocument in _Documents rather than the parallel
        /// arrays, with merge off and the given first-page flag. Send later appends its bytes and
        /// name to the document arrays with an empty path.
        /// </summary>
        public void AddDocuments(bool removefirstpage, string filename, string docname)
        {
            byte[] bytes = GetBytes(filename);
            if (bytes.Length == 0) return;

            int lastDocument = _Documents.Length;

            OBDocument obd = new OBDocument();
            obd.FileBytes = bytes;
            obd.IsMerge = false;
            obd.FileName = docname;
            obd.DocType = DocTypes.StandardDoc;
            obd.Remove1stPage = removefirstpage;
            obd.AttachSourcePath = string.Empty;
            obd.DocumentID = 0;

            Array.Resize(ref _Documents, lastDocument + 1);
            _Documents[lastDocument] = obd;
        
        }

        /// <summary>
        /// Returns the file contents, or an empty array when the file does not exist or reading
        /// fails (logged as 9007); it never returns null.
        /// </summary>
        private byte[] GetBytes(string FileName)
        {
            byte[] bytes = new byte[] { };
            if (File.Exists(FileName))
            {
                try
                {
                    bytes = File.ReadAllBytes(FileName);
                }
                catch (COMException comEx)
                {
                    InsertEvent(comEx.Message, EventLogEntryType.Warning, 9007);

                }
                catch (Exception ex)
                {
                    InsertEvent(ex.Message, EventLogEntryType.Warning, 9007);
                }
            }
            return bytes;
        }
		/// <summary>
		/// Call AddDocuments first or after adding tracking, recipients, properties 
		/// Used when fax images is loaded from the buffer in client side
		/// </summary>
		public void AddDocuments(byte[] FileBytes, string docName)
		{
            try
            {
                // A null FileBytes throws here and is logged as 9008; an empty array is ignored
                // without logging.
                if (FileBytes.Length == 0)
                {
                    return;
                }
                int lastDocument = _HostDocName.Length;
                Array.Resize(ref _HostDocName, lastDocument + 1);
                _HostDocName[lastDocument] = docName;

                Array.Resize(ref _HostDocPath, lastDocument + 1);
                _HostDocPath[lastDocument] = string.Empty;

                Array.Resize(ref _UserDocBytes, lastDocument + 1);
                _UserDocBytes[lastDocument] = FileBytes;

                Array.Resize(ref _HostDocMerge, lastDocument + 1);
                _HostDocMerge[lastDocument] = false;
            }
            catch (COMException comEx)
            {
                InsertEvent(comEx.Message, EventLogEntryType.Warning, 9008);

            }
            catch (Exception ex)
            {
                InsertEvent(ex.Message, EventLogEntryType.Warning, 9008);
            }
		}  

		/// <summary>
		/// Delegate another user to submit a fax on your behalf
		/// </summary>
		public long Send(string Delegator)
		{
            long ret = 0;
            try
            {
                // A null or whitespace-only delegator sends directly as the current user.
                if (Delegator == null)
                {
                    ret = Send();
                }
                else if (Delegator.Trim() == "")
                {
                    ret = Send();
                }
                else
                {
                    ret = SendDelegate(Delegator);
                    // The fax is sent only when the delegate step returns 1; otherwise that step's
                    // value is returned unchanged.
                    if (ret == 1)
                    {
                        ret = Send();
                    }
                }
            }
            catch (COMException comEx)
            {
                InsertEvent(comEx.Message, EventLogEntryType.Warning, 9009);

            }
            catch (Exception ex)
            {
                InsertEvent(ex.Message, EventLogEntryType.Warning, 9009);
            }
            return ret;
		}

        /// <summary>
        /// Certificate check registered by Send: a server certificate is accepted only when there
        /// are no SSL policy errors.
        /// </summary>
        private static bool ValidateRemoteCertificate(
           object sender,
           System.Security.Cryptography.X509Certificates.X509Certificate cert,
           System.Security.Cryptography.X509Certificates.X509Chain chain,
           System.Net.Security.SslPolicyErrors policyError)
        {
            return policyError == SslPolicyErrors.None;
        }

		/// <summary>
		/// Send fax by self
		/// </summary>
		public long Send()
		{
            long ret = 0;

            string result = string.Empty;

            // Registers the check on the process-wide ServicePointManager, so it applies to every
            // HTTPS connection the process makes through it, not just this instance.
            ServicePointManager.ServerCertificateValidationCallback += ValidateRemoteCertificate;
         
            try
            {
                // Copies the document arrays into lists, appends each _Documents entry with an
                // empty path, and writes the lists back. For example, two host documents plus one
                // OBDocument give arrays of length 3 with the OBDocument at index 2.
                List<string> Hname = new List<string>(_HostDocName);
                List<string> Hpath = new List<string>(_HostDocPath);
                List<object> Hbyte = new List<object>(_UserDocBytes);
                List<bool> Hmerge = new List<bool>(_HostDocMerge);

                foreach (OBDocument docu in _Documents)
                {
                    Hbyte.Add(docu.FileBytes);
                    Hmerge.Add(docu.IsMerge);
                    Hname.Add(docu.FileName);
                    Hpath.Add(string.Empty);

                }
                _HostDocMerge = Hmerge.ToArray();
                _HostDocName = Hname.ToArray();
                _HostDocPath = Hpath.ToArray();
                _UserDocBytes = Hbyte.ToArray();

                // All arrays are passed positionally. The Add methods keep each group (recipients,
                // documents, tracking) at equal length, so index i lines up across a group.
                result = _FCAPI.SendMessage(_User.ToString(), _FromName, _FromCompany,
                                        _Subject, _Notes, _BillCode, _Schedule, _Priority,_isHeld, 
                                        _isNotifySucc, _isNotifyFail, _useDefaultCoverPage, _TrackLabel, _TrackValue, _ToName, _ToCompany, _ToAddress,
                                        _isRawFax, _isEmail, _ToNotifyAddress, _isRRFOn, _isRRSOn,
                                        _HostDocName, _HostDocPath, _UserDocBytes, _HostDocMerge);

                // Non-numeric text leaves ret at 0, while SDKResult keeps the raw string. For
                // example, "12345" returns 12345 and an error message returns 0.
                long.TryParse(result, out ret);
                sdkResult = result.ToString();

                // Closes the shared channel after a successful call, so the next CheckUserID opens
                // a new one. This step is skipped if SendMessage throws.
                lock (wcfObj)
                {
                    CloseWCFConnection();
                }
            }
            catch (COMException comEx)
            {
                // COM errors are logged as 9010 and all others as 9011; either way the method
                // returns 0.
                InsertEvent(comEx.Message, EventLogEntryType.Warning, 9010);

            }
            catch (Exception ex)
            {
                InsertEvent(ex.Message, EventLogEntryType.Warning, 9011);
            }
            return ret;
		}

		/// <summary>
		/// Pass to Upper wrapper
		/// </summary>
		private long SendDelegate(string Delegator)
		{
			return 0;
		}

        /// <summary>
        ///     Inserts an Event into the Application Event Log under the ServiceName source
        /// </summary>
        /// <param name="_ErrorMessage">The Description of the Event</param>
        /// <param name="_ErrorType">The Type of Event (Error, Warning or Information)</param>
        /// <param name="_EventID">The Associated Event ID</param>
        private void InsertEvent(string _ErrorMessage, EventLogEntryType _ErrorType, int _EventID)
        {
            // Every failure, such as lacking rights to create the event source, is swallowed so
            // that logging cannot throw out of the catch blocks that call it.
            try
            {
                if (!EventLog.SourceExists(ServiceName))
                {
                    EventLog.CreateEventSource(ServiceName, "Application");
                }

                EventLog.WriteEntry(ServiceName, _ErrorMessage, _ErrorType, _EventID);
            }
            catch
            {
            }
        }
    }
}
