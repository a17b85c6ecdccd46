/*
 * Processes one XST job-control text file from the inbox. It reads the file, takes a sender login,
 * fax numbers and document names from the file's bracketed sections with regular expressions,
 * authenticates the sender over a WCF channel and submits a fax through the SDK SendFax object.
 * GWXSTFile is the entry point and must run first: it stores the file info, configuration and
 * endpoint in static fields that every later step reads. The WCF factory and client are static
 * too, and they are reused across calls while the channel stays Opened. On success, failed
 * authorisation or error, the control file and its same-named companion document are moved to a
 * complete, unauthorised or exception folder, and HandleException writes an XML note beside the
 * moved control file.
 */
using WelsaRix.SDK;
using log4net;
using System;
using System.Text.RegularExpressions;
using System.IO;
using System.Net;
using System.ServiceModel;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.ServiceModel.Channels;
using System.Xml.Serialization;
using GatewayAgent.Gateways;

namespace GatewayAgent.Processors
{
    public static class FXXSTFile
    {
        private static ILog log = LogManager.GetLogger(typeof(FXXSTFile));
        private static fConfig _configuration = new fConfig();
        private static GatewayObject objCtl = new GatewayObject();
        /// <summary>
        /// Holds the file currently being processed; ExtractFile uses it for the tracking key, the
        /// moves and the companion file name.
        /// </summary>
        private static FileInfo _xstFileInfo = null;
        /// <summary>
        /// Cleared at the start of each extraction; the unauthorised handler reads element 0, which
        /// is only reached after the list was found non-empty.
        /// </summary>
        private static string[] _Attachments = new string[0];
        /// <summary>
        /// Built from FXServer in GWXSTFile; OpenWCFConnection passes it to the channel factory, so
        /// it must be set before a connection is opened.
        /// </summary>
        private static EndpointAddress endPoint = null;

        /// <summary>
        /// Entry point for one control file; the static fields it assigns are shared, so
        /// overlapping calls would overwrite each other's file info and configuration.
        /// </summary>
        public static void GWXSTFile(string xstFilePath, fConfig config)
        {
            _xstFileInfo = new FileInfo(xstFilePath);
            // The handler is added to the process-wide callback list on every call, so it applies
            // to all TLS connections made through ServicePointManager.
            ServicePointManager.ServerCertificateValidationCallback += new RemoteCertificateValidationCallback(ValidateRemoteCertificate);
            try
            {
                _configuration = config;
                // Set before ReadFile because extraction may open the WCF channel, which needs
                // this endpoint.
                endPoint = new EndpointAddress(_configuration.FXServer);
                ReadFile(xstFilePath);
            }
            catch (Exception ex)
            {
                log.Error(ex);
                // ExceptionDirectory is joined to the file name with no separator, so it must end
                // with one.
                string exName = XeroxXST.MoveFile(xstFilePath, _configuration.ExceptionDirectory + Path.GetFileName(xstFilePath));
                // The companion name is the part before the first dot plus InputFileType, e.g.
                // job1.xst with type pdf gives inbox\job1.pdf; job.v2.xst also gives job.pdf.
                XeroxXST.MoveFile(string.Format(@"{0}\{1}.{2}", _configuration.InboxDirectory, _xstFileInfo.Name.Split(new char[] { '.' })[0], _configuration.InputFileType), _configuration.ExceptionDirectory + _xstFileInfo.Name.Split(new char[] { '.' })[0] + "." + _configuration.InputFileType);
                HandleException(ex, exName);
            }
        }
        /// <summary>
        /// Replaced with a freshly configured binding whenever OpenWCFConnection takes the plain
        /// HTTP branch.
        /// </summary>
        private static WSHttpBinding binding = new WSHttpBinding(SecurityMode.None, true);
        private static ChannelFactory<wfDispatcherChannel> theFactory = null;
        private static wfDispatcherChannel theClient = null;
        /// <summary>
        /// Lock object guarding creation and replacement of theFactory and theClient in
        /// OpenWCFConnection.
        /// </summary>
        private static object wcfObj = new object();
        /// <summary>
        /// Reads the whole control file into memory and hands the text to ExtractFile; read errors
        /// are logged and rethrown to GWXSTFile, which moves both files to the exception folder.
        /// </summary>
        private static void ReadFile(string path)
        {
            try
            {
                string xstText = string.Empty;
                using (StreamReader streamReader = new StreamReader(path))
                {
                    xstText = streamReader.ReadToEnd(); //read all lines of the text file
                }
                ExtractFile(xstText);
            }
            catch (Exception ex)
            {
                log.Error("Read XST: " + ex.Message);

                throw ex;
            }
        }
        /// <summary>
        /// Builds and sends the fax from the control text and files the result; its own catch
        /// blocks do the moving, so errors reach GWXSTFile only if a move or the XML write itself
        /// fails.
        /// </summary>
        private static void ExtractFile(string xstText)
        {
            WelsaRix.SDK.SendFax send = new WelsaRix.SDK.SendFax();
            send.ServiceName = "Solberex FujiXerox XST";
            send.ServiceURL = _configuration.FXServer;

            try
            {
                string[] recipient = new string[0];
                string strUser = "";
                _Attachments = new string[0];
                // Matches a section from a bracketed header of word characters, spaces or
                // underscores through the text "end", where the body is printable characters, tabs
                // or line breaks that contain no square brackets.
                Regex rgx = new Regex("\\[[\\w_ ]+\\][\\x20-\\x5A\\x5C\\x5E-\\x7E\\n\\r\\t]+end");
                foreach (Match match in rgx.Matches(xstText))
                {
                    // If a section type appears more than once, the later match overwrites the
                    // earlier result.
                    if (match.Value.StartsWith("[service xrx_svc_file]"))
                        strUser = GetFaxUser(match.Value);
                    else if (match.Value.StartsWith("[doc_object xrx_document]"))
                        _Attachments = GetFaxImages(match.Value);
                    else if (match.Value.StartsWith("[description xrx_dscrpt_metadata]"))
                        recipient = GetFaxNumber(match.Value);
                }
                // Both lists must be non-empty; if either is empty, the "No fax number found"
                // exception is thrown and handled as a general error.
                if (recipient.Length > 0 && _Attachments.Length > 0)
                {
                    long userId = ValidateControlFileUser(strUser);
                    long resultMsg = 0;

                    // Only ids above 2 proceed; -1 from a failed connection or lookup falls to the
                    // credential exception.
                    if (userId > 2)
                    {
                        send.SetSenderInfo(string.Empty, string.Empty, string.Empty, string.Empty,
                                                _configuration.InclSenderNotification, _configuration.InclSenderNotification);

                        send.SetFaxProperty(false, string.Empty, DateTime.Now, 60, _configuration.InclSenderCoverPage);
                        // Uses the control file name as the tracking value so the job can be
                        // matched back to its file.
                        send.SetTrackingProperty("Tracking Key 1", _xstFileInfo.Name);

                        for (int cntr = 0; cntr < recipient.Length; cntr++)
                        {
                            send.AddRecipients(string.Empty, string.Empty, recipient[cntr], _configuration.IsRaw, false, string.Empty);
                        }

                        for (int cntr2 = 0; cntr2 < _Attachments.Length; cntr2++)
                        {
                            // Each document is read from the inbox under its derived name, which
                            // is the object name plus InputFileType.
                            send.AddDocuments(_configuration.InboxDirectory + "\\" + _Attachments[cntr2], _Attachments[cntr2]);
                        }
                        send.UserID = userId;

                        long sendResult = send.Send();

                        // Success is decided by whether SDKResult parses as a number, not by the
                        // value Send returned.
                        if (long.TryParse(send.SDKResult, out resultMsg))
                        {
                            // Completed files go into a per-day subfolder named in yyyyMMdd form,
                            // which is created if needed.
                            string completeFolder = _configuration.CompleteDirectory + "\\" + System.DateTime.Now.ToString("yyyyMMdd");
                            XeroxXST.CreateWorkDirectory(completeFolder);
                            string movedPath = XeroxXST.MoveFile(_xstFileInfo.FullName, completeFolder + "\\" + System.IO.Path.GetFileName(_xstFileInfo.FullName));
                            XeroxXST.MoveFile(_configuration.InboxDirectory + "\\" + _xstFileInfo.Name.Split(new char[] { '.' })[0] + "." + _configuration.InputFileType, completeFolder + "\\" + _xstFileInfo.Name.Split(new char[] { '.' })[0] + "." + _configuration.InputFileType);
                            // HandleException is reused on success to write an XML note holding
                            // the send result beside the moved control file.
                            HandleException(new Exception("Message create success: " + sendResult), movedPath);
                        }
                        else
                        {
                            throw new Exception("Send error: " + sendResult);
                        }
                    }
                    else
                    {
                        throw new InvalidCredentialException("Invalid user name. User authorization failed.");
                    }
                }
                else
                {
                    throw new Exception("No fax number found.");
                }
            }
            catch (InvalidCredentialException icex)
            {
                // The unauthorised folder is also concatenated without a separator, so it must end
                // with one.
                string movedPath = XeroxXST.MoveFile(_xstFileInfo.FullName, _configuration.UnauthorisedDirectory + Path.GetFileName(_xstFileInfo.FullName));
                // Only the first attachment is moved here; any other documents stay in the inbox.
                XeroxXST.MoveFile(_configuration.InboxDirectory + "\\" + _Attachments[0], _configuration.UnauthorisedDirectory + _Attachments[0]);
                HandleException(icex, movedPath);
            }
            catch (System.Runtime.InteropServices.COMException comex)
            {
                log.Error("Extract File COM Err: " + comex.Message);
                string movedPath = XeroxXST.MoveFile(_xstFileInfo.FullName, _configuration.ExceptionDirectory + Path.GetFileName(_xstFileInfo.FullName));
                XeroxXST.MoveFile(_configuration.InboxDirectory + "\\" + _xstFileInfo.Name.Split(new char[] { '.' })[0] + "." + _configuration.InputFileType, _configuration.ExceptionDirectory + _xstFileInfo.Name.Split(new char[] { '.' })[0] + "." + _configuration.InputFileType);
                HandleException(comex, movedPath);
            }
            catch (Exception ex)
            {
                log.Error("Extract File Err: " + ex.Message);
                string movedPath = XeroxXST.MoveFile(_xstFileInfo.FullName, _configuration.ExceptionDirectory + Path.GetFileName(_xstFileInfo.FullName));
                XeroxXST.MoveFile(_configuration.InboxDirectory + "\\" + _xstFileInfo.Name.Split(new char[] { '.' })[0] + "." + _configuration.InputFileType, _configuration.ExceptionDirectory + _xstFileInfo.Name.Split(new char[] { '.' })[0] + "." + _configuration.InputFileType);
                HandleException(ex, movedPath);
            }
        }
        /// <summary>
        /// Collects one fax number per entry block in the metadata section. Parsing errors are
        /// logged, and whatever was gathered so far is returned.
        /// </summary>
        private static string[] GetFaxNumber(string section)
        {
            string[] recipient = new string[0];
            try
            {
                // Lazily matches an entry block with a single-digit index up to its first closing
                // brace, so entry_10{ does not match.
                Regex rgxKey = new Regex("entry_[0-9]\\{[\\x20-\\x5A\\x5C\\x5E-\\x7E\\n\\r\\t]+?\\}");
                foreach (Match matchKey in rgxKey.Matches(section))
                {
                    Regex rgx = new Regex("string MetaDataValue = \"[\\d-\\(\\)]+\";", RegexOptions.Singleline);
                    foreach (Match match in rgx.Matches(matchKey.Value))
                    {
                        Regex rgxValue = new Regex("[\\d-\\(\\)]+");
                        foreach (Match matchValue in rgxValue.Matches(match.Value))
                        {
                            if (matchValue.Value != "")
                            {
                                // The array grows by one per number, which keeps the recipients in
                                // document order.
                                Array.Resize(ref recipient, recipient.Length + 1);
                                recipient[recipient.Length - 1] = matchValue.Value;
                                break;
                            }
                        }
                        // Only the first MetaDataValue line in each entry is used.
                        break;
                    }
                }
            }
            catch (System.Runtime.InteropServices.COMException comex)
            {
                log.Error("Get Fax No COM Err: " + comex.Message);
            }
            catch (Exception ex)
            {
                log.Error("Get Fax No Err: " + ex.Message);
            }

            return recipient;

        }
        /// <summary>
        /// Collects one document file name per doc block in the document-object section; errors are
        /// logged and the partial list is returned.
        /// </summary>
        private static string[] GetFaxImages(string section)
        {
            string[] images = new string[0];
            try
            {
                Regex rgxKey = new Regex("doc_[0-9]\\{[\\x20-\\x5A\\x5C\\x5E-\\x7E\\n\\r\\t]+?\\}");
                foreach (Match matchKey in rgxKey.Matches(section))
                {
                    // Only names made of word characters match, so a name containing a dot or
                    // hyphen is skipped.
                    Regex rgx = new Regex("string DocumentObjectName = \"[\\w]+\";", RegexOptions.Singleline);
                    foreach (Match match in rgx.Matches(matchKey.Value))
                    {
                        Regex rgxValue = new Regex("\"[\\w]+\"");
                        foreach (Match matchValue in rgxValue.Matches(match.Value))
                        {
                            if (matchValue.Value != "")
                            {
                                Array.Resize(ref images, images.Length + 1);
                                // Strips the quotes and appends the configured type, e.g. "img001"
                                // with type tif becomes img001.tif.
                                images[images.Length - 1] = matchValue.Value.Replace("\"", "") + string.Format(".{0}", _configuration.InputFileType);
                                break;
                            }
                        }
                        break;
                    }
                }
            }
            catch (System.Runtime.InteropServices.COMException comex)
            {
                log.Error("Get Img COM Err: " + comex.Message);
            }
            catch (Exception ex)
            {
                log.Error("Get Img Err: " + ex.Message);
            }

            return images;
        }
        /// <summary>
        /// Returns the network filing login name from the file-service section, or an empty string
        /// if none is found or parsing fails.
        /// </summary>
        private static string GetFaxUser(string section)
        {
            string strUser = string.Empty;
            try
            {
                // This pattern is greedy, unlike the other two, so one match runs to the last
                // closing brace in the section.
                Regex rgxKey = new Regex("file_[0-9]\\{[\\x20-\\x5A\\x5C\\x5E-\\x7E\\n\\r\\t]+\\}");
                foreach (Match matchKey in rgxKey.Matches(section))
                {
                    Regex rgx = new Regex("string UserNetworkFilingLoginName = \"[\\\\\\w\\d\\._-]+\";", RegexOptions.Singleline);
                    foreach (Match match in rgx.Matches(matchKey.Value))
                    {
                        Regex rgxValue = new Regex("\"[\\\\\\w\\d\\._-]+\"");
                        foreach (Match matchValue in rgxValue.Matches(match.Value))
                        {
                            if (matchValue.Value != "")
                            {
                                strUser = matchValue.Value.Replace("\"", "");
                                break;
                            }
                        }
                        break;
                    }
                }
            }
            catch (System.Runtime.InteropServices.COMException comex)
            {
                log.Error("Get Fax User COM Err: " + comex.Message);
            }
            catch (Exception ex)
            {
                log.Error("Get Fax User Err: " + ex.Message);
            }

            return strUser;
        }
        /// <summary>
        /// Resolves the sender to a gateway user id over WCF. It returns -1 when the channel cannot
        /// be opened, when there is no user and anonymous use is off, or when the call throws.
        /// </summary>
        private static long ValidateControlFileUser(string user)
        {
            long userId = -1;
            string strUser = user;
            if (OpenWCFConnection())
            {
                try
                {
                    if (string.IsNullOrEmpty(user))
                    {
                        // With no login in the file, the configured default user is tried only
                        // when anonymous use is allowed.
                        if (_configuration.AllowAnonymousUser)
                        {
                            strUser = _configuration.DefaultUsername;
                            userId = theClient.AuthenticateGateway((long)FAXREST.FERPA_LOGIN_TYPE.TYPE_MSG_GATEWAY, strUser);
                        }
                    }
                    else
                    {
                        userId = theClient.AuthenticateGateway((long)FAXREST.FERPA_LOGIN_TYPE.TYPE_MSG_GATEWAY, strUser);
                        // An id below 100 for a named user triggers a second attempt with the
                        // default user when anonymous use is allowed, e.g. 50 becomes the default
                        // user's id.
                        if (userId < 100 && _configuration.AllowAnonymousUser)
                        {
                            userId = theClient.AuthenticateGateway((long)FAXREST.FERPA_LOGIN_TYPE.TYPE_MSG_GATEWAY, _configuration.DefaultUsername);
                            log.Info("allow anonymous authentication triggered");
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.Error("User validation error: " + ex.Message);
                }
            }

            return userId;
        }
        /// <summary>
        /// Serialises the exception message and full text to path plus ".xml", so the note sits
        /// beside the moved file.
        /// </summary>
        private static void HandleException(Exception ex, string path)
        {
            fException objEx = new fException();
            objEx.ErrorInfo = ex.Message;
            objEx.ExtendedInfo = ex.ToString();

            string strXMLPath = string.Format("{0}.xml", path);
            XmlSerializer serializer = new XmlSerializer(typeof(fException));
            StreamWriter streamWriter = new StreamWriter(strXMLPath);
            serializer.Serialize(streamWriter, objEx);
            streamWriter.Flush();
            streamWriter.Close();
        }
        /// <summary>
        /// Returns true at once if the shared client is already Opened. Otherwise it discards the
        /// old client and factory, builds a binding from the FXServer scheme, opens a new channel
        /// and reports whether it reached Opened.
        /// </summary>
        private static bool OpenWCFConnection()
        {
            bool ret = false;
            lock (wcfObj)
            {
                // A client that is faulted, closed or never created leads to a full rebuild.
                if (theClient == null || theClient.State != CommunicationState.Opened)
                {
                    if (theClient != null)
                    {
                        log.DebugFormat("connection state: {0} - {1}", theClient.State.ToString(), DateTime.Now.ToString());
                    }

                    // Runs inside the lock so no other caller uses the old client while it is
                    // being torn down.
                    CloseWCFConnection();

                    try
                    {
                        // https uses a custom binding, net.tcp uses NetTcpBinding, and anything
                        // else uses an unsecured WSHttpBinding; every branch enables a reliable
                        // session and three-minute timeouts.
                        if (!_configuration.FXServer.StartsWith("https:", StringComparison.CurrentCultureIgnoreCase))
                        {
                            if (!_configuration.FXServer.StartsWith("net.tcp:", StringComparison.CurrentCultureIgnoreCase))
                            {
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
                                NetTcpBinding tcpBinding = new NetTcpBinding(SecurityMode.None, true);
                                tcpBinding.SendTimeout = TimeSpan.FromMinutes(3);
                                tcpBinding.ReceiveTimeout = TimeSpan.FromMinutes(3);
                                tcpBinding.OpenTimeout = TimeSpan.FromMinutes(3);
                                tcpBinding.CloseTimeout = TimeSpan.FromMinutes(3);
                                tcpBinding.ReliableSession.Ordered = true;
                                tcpBinding.Security.Transport.ClientCredentialType = TcpClientCredentialType.None;

                                theFactory = new ChannelFactory<wfDispatcherChannel>(tcpBinding, endPoint);
                            }
                        }
                        else
                        {
                            // The element order follows WCF's rule: encoding and reliable session
                            // come before the transport, which must be the last element.
                            CustomBinding myBinding = new CustomBinding();
                            myBinding.ReceiveTimeout = TimeSpan.FromMinutes(3);
                            myBinding.SendTimeout = TimeSpan.FromMinutes(3);
                            myBinding.OpenTimeout = TimeSpan.FromMinutes(3);
                            myBinding.CloseTimeout = TimeSpan.FromMinutes(3);
                            myBinding.Elements.Add(new TextMessageEncodingBindingElement());
                            myBinding.Elements.Add(new ReliableSessionBindingElement());

                            HttpsTransportBindingElement httpsTransport = new HttpsTransportBindingElement();
                            httpsTransport.AuthenticationScheme = System.Net.AuthenticationSchemes.Anonymous;
                            myBinding.Elements.Add(httpsTransport);
                            theFactory = new ChannelFactory<wfDispatcherChannel>(myBinding, endPoint);
                        }

                        // On failure the catch returns false and leaves theClient as set, or null,
                        // so the next call rebuilds.
                        theClient = theFactory.CreateChannel();
                        theClient.Open();

                        log.DebugFormat("connection is open: {0} | state: {1}", endPoint.Uri.AbsoluteUri, theClient.State.ToString());

                    }
                    catch (Exception ex)
                    {
                        log.Error("open conn error: " + ex.Message);
                        ret = false;
                        return ret;
                    }

                    if (theClient == null) return false;
                    return (theClient.State == CommunicationState.Opened);
                }

                ret = true;
            }
            return ret;
        }
        /// <summary>
        /// Releases the shared client and factory. Close errors are only logged and the fields are
        /// still cleared, so a fresh pair is always built afterwards.
        /// </summary>
        private static void CloseWCFConnection()
        {
            if (theClient != null)
            {
                try
                {
                    if (theClient.State == CommunicationState.Opened)
                        theClient.Close();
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
        /// <summary>
        /// Accepts a server certificate only when chain and name checks report no policy errors.
        /// </summary>
        private static bool ValidateRemoteCertificate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors policyError)
        {
            return policyError == SslPolicyErrors.None;
        }
    }
}
