/*
 * Takes a fax job described by a control file in the inbox, reads its subject and recipient fax
 * numbers, loads the one document it points to, sends everything to a fax server over a WCF
 * channel, and files the results. GWXeroxFile stores the configuration and endpoint and hands the
 * file to FXRelay.RelayProcessor. Any exception from there moves the control file and its
 * attachment to the exception directory with an XML error record. ReadFile starts a second path:
 * it resets the message state, ExtractFile parses the text, AttachmentLookup finds and reads the
 * document through xmsdesc.dat, and SendFax authenticates, streams attachments in chunks and
 * submits the message. All state is static, so these steps rely on configuration and endPoint
 * having been set first and on objCtl holding the current file's data; a numeric message id from
 * the server moves the job's files into a dated folder.
 */
using log4net;
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Serialization;
using GatewayAgent.Gateways;

namespace GatewayAgent.Processors
{
    public static class FXXeroxFile
    {
        private static log4net.ILog log = log4net.LogManager.GetLogger(typeof(FXXeroxFile));
        /// <summary>
        /// Replaced by the config passed to each GWXeroxFile call; every other method reads
        /// settings such as InboxDirectory, InputFileType and FXServer from here, so GWXeroxFile
        /// must run before them.
        /// </summary>
        private static fConfig configuration = new fConfig();
        /// <summary>
        /// Message being built for the current file: ReadFile replaces it, ExtractFile and
        /// AttachmentLookup add to its lists, and SendFax turns those lists into arrays.
        /// </summary>
        private static GatewayObject objCtl = new GatewayObject();
        private static string[] _Attachments = new string[] { };
        /// <summary>
        /// Recipient numbers, names and companies are parallel lists: ExtractFile adds one entry to
        /// each per recipient, so index i in all three describes the same recipient.
        /// </summary>
        private static ArrayList recipientNos = new ArrayList();
        private static ArrayList recipientNames = new ArrayList();
        private static ArrayList recipientCompany = new ArrayList();
        /// <summary>
        /// Starting binding only; OpenWCFConnection builds a new one for plain HTTP endpoints each
        /// time it reconnects.
        /// </summary>
        private static System.ServiceModel.WSHttpBinding binding = new System.ServiceModel.WSHttpBinding(SecurityMode.None, true);
        /// <summary>
        /// Lock object guarding the check-and-reopen of the shared channel in OpenWCFConnection.
        /// </summary>
        private static object wcfObj = new Object();

        /// <summary>
        /// Control file of the current job, set by GWXeroxFile and used by the catch block and
        /// AttachmentLookup to name and move the job's files.
        /// </summary>
        private static FileInfo xrxFileInfo;
        private static EndpointAddress endPoint;
        /// <summary>
        /// Shared channel and its factory, created by OpenWCFConnection and closed and set to null
        /// by CloseWCFConnection.
        /// </summary>
        private static wfDispatcherChannel theClient;
        private static ChannelFactory<wfDispatcherChannel> theFactory;

        public static void GWXeroxFile(string xrxFilePath, fConfig config)
        {
            xrxFileInfo = new FileInfo(xrxFilePath);

            // The validator is combined with whatever delegate is already in the process-wide
            // callback rather than replacing it, so each call to this method appends another copy.
            ServicePointManager.ServerCertificateValidationCallback = (ServicePointManager.ServerCertificateValidationCallback + new RemoteCertificateValidationCallback(ValidateRemoteCertificate));
            try
            {
                configuration = config;

                // Stored for OpenWCFConnection, which builds its channel against this address; a
                // malformed FXServer throws here and lands in the catch below.
                endPoint = new EndpointAddress(configuration.FXServer);

                FXRelay.RelayProcessor(xrxFilePath, config);
            }
            catch (Exception ex)
            {
                log.Error(ex);
                // MoveFile's return value is the control file's new path, which HandleException
                // below uses as the base name of the error record. ExceptionDirectory is joined
                // without a separator, so it has to end with one.
                string exPath = XeroxFile.MoveFile(xrxFilePath, configuration.ExceptionDirectory + Path.GetFileName(xrxFilePath));                                  // move control file

                // The attachment is named after the control file up to its first dot plus
                // InputFileType; e.g. control file job.v2.ctl with InputFileType pdf moves
                // Inbox\job.pdf.
                XeroxFile.MoveFile(configuration.InboxDirectory + "\\" + xrxFileInfo.Name.Split('.')[0] + "." + configuration.InputFileType, configuration.ExceptionDirectory + xrxFileInfo.Name.Split('.')[0] + "." + configuration.InputFileType);  // move attachment

                HandleException(ex, exPath);
            }
        }

        /// <summary>
        /// Starts a fresh message object and recipient lists for each file.
        /// </summary>
        private static void ReadFile(string path)
        {
            objCtl = new GatewayObject();
            recipientNos = new ArrayList();
            recipientNames = new ArrayList();
            recipientCompany = new ArrayList();
            
            try
            {
                string controlText = string.Empty;

                using (StreamReader sr = new StreamReader(path))
                {
                    controlText = sr.ReadToEnd();
                }
                
                // Parsing, the document lookup and the send all happen inside this call, so any
                // failure in them also passes through the catch below, which logs and rethrows.
                ExtractFile(controlText);
            }
            catch (Exception ex)
            {
                log.Error("Read Xerox XST: " + ex.Message);

                throw ex;
            }
        }
        
        private static void ExtractFile(string controlText)
        {
            // Matches the first double-quoted run on a line, quotes included, lazily so a second
            // quoted value isn't swallowed; e.g. string MetaDataValue = "12345"; yields "12345",
            // and Trim('"') leaves 12345.
            string pattern = "\\\".*?\\\"";

            try
            {
                using (StringReader sr = new StringReader(controlText))
                {
                    // Peek returns -1 at the end of the text, which ends the loop; blank lines are
                    // skipped below.
                    while (sr.Peek() > 0)
                    {
                        string strLine = sr.ReadLine();
                        if (!string.IsNullOrEmpty(strLine))
                        {
                            // Lines are trimmed before matching, so indented entries count. A line
                            // with no quoted value gives an empty Match value and an empty
                            // subject.
                            if (strLine.Trim().StartsWith("string JobTemplateDescription"))      // Subject
                            {
                                objCtl.Subject = Regex.Match(strLine.Trim(), pattern).Value.Trim('"');
                            }
                            else if (strLine.Trim().StartsWith("string MetaDataValue"))      // RecipientFax
                            {
                                // Each MetaDataValue line adds one recipient. Empty name and
                                // company entries keep the three lists aligned with the number,
                                // and IsRaw and IsEmail get one entry each so SendFax's
                                // per-recipient arrays share a length. A line without quotes still
                                // adds a recipient with an empty number.
                                string toFax = Regex.Match(strLine.Trim(), pattern).Value;
                                recipientCompany.Add(string.Empty);     // recipientCompany
                                recipientNames.Add(string.Empty);
                                recipientNos.Add(toFax.Trim('"'));
                                objCtl.IsRaw.Add(configuration.IsRaw);
                                objCtl.IsEmail.Add(false);
                                // These assignments point objCtl at the same list objects every
                                // time, so later additions are visible through objCtl as well.
                                objCtl.RecipientAddress = recipientNos;
                                objCtl.RecipientCompany = recipientCompany;
                                objCtl.RecipientName = recipientNames;
                            }
                        }
                    }
                }

                // With no recipient lines nothing is looked up or sent; the method returns without
                // error and the files stay in the inbox.
                if (recipientNos.Count > 0)
                {
                    AttachmentLookup();
                }
            }
            catch (Exception ex)
            {
                log.Error("Extract file error [67]: " + ex);
                throw;
            }
        }
        
        /// <summary>
        /// Resolves the document through two indirections: the first line of xmsdesc.dat names a
        /// .dat file, and that file's first line names the document. E.g. xmsdesc.dat holding job7
        /// leads to Inbox\job7.dat, whose first line doc7.pdf gives Inbox\doc7.pdf. It then sends,
        /// and on success files everything away.
        /// </summary>
        private static void AttachmentLookup()
        {
            string descFilePath = configuration.InboxDirectory + "\\xmsdesc.dat";
            string datFile = string.Empty;
            string documentFile = string.Empty;

            // A missing xmsdesc.dat or .dat file throws, and the exception travels up through
            // ExtractFile and ReadFile.
            using (StreamReader sr = new StreamReader(descFilePath))
            {
                    if (sr.Peek() > 0)
                    {
                        datFile = sr.ReadLine();
                    }
            }

            if (!string.IsNullOrEmpty(datFile))
            {
                datFile = configuration.InboxDirectory + "\\" + datFile + ".dat";
                using (StreamReader sr1 = new StreamReader(datFile))
                {
                    if (sr1.Peek() > 0)
                    {
                        documentFile = sr1.ReadLine();
                    }
                }
                // After this documentFile holds at least the inbox path, so the empty check below only fails
                // when xmsdesc.dat gave no first line.
                documentFile = configuration.InboxDirectory + "\\" + documentFile;
            }

            // One attachment is added with IsDocMerge false, so SendFax streams its bytes before
            // sending. Adding an entry to every attachment list keeps their indices aligned.
            // ConvertFileToByte throws if the extension doesn't match InputFileType or the file
            // never appears.
            if (!string.IsNullOrEmpty(documentFile))
            {
                objCtl.IsDocMerge.Add(false);
                objCtl.DocPath.Add(string.Empty);
                objCtl.FileName.Add(new FileInfo(documentFile).Name);
                objCtl.DataBinary.Add(ConvertFileToByte(documentFile));
            }
            
            // Success is judged only by whether the returned id parses as a number. UNAUTHORIZED,
            // or the empty string left by a failed connection, fails the test, and then no file is
            // moved.
            long _result = 0;
            string _msgId = SendFax();
            
            if (long.TryParse(_msgId, out _result))
            {
                // Completed jobs are grouped in a subfolder named by the local date in yyyyMMdd
                // form.
                string completeFolder = configuration.CompleteDirectory + "\\" + System.DateTime.Now.ToString("yyyyMMdd");

                XeroxFile.CreateWorkDirectory(completeFolder);

                string movedPath = XeroxFile.MoveFile(xrxFileInfo.FullName, completeFolder + "\\" + Path.GetFileName(xrxFileInfo.FullName));                                  // move control file

                XeroxFile.MoveFile(configuration.InboxDirectory + "\\" + xrxFileInfo.Name.Split('.')[0] + "." + configuration.InputFileType, completeFolder + "\\" + xrxFileInfo.Name.Split('.')[0] + "." + configuration.InputFileType);    // move attachment

                // HandleException is reused to write a success record: the XML beside the moved
                // control file carries the message id in ErrorInfo.
                HandleException(new Exception("Message create Success. " + _msgId), movedPath);
                
                // The .dat and document files are moved after the record is written; xmsdesc.dat
                // itself stays in the inbox.
                XeroxFile.MoveFile(datFile, completeFolder + "\\" + Path.GetFileName(datFile));

                XeroxFile.MoveFile(documentFile, completeFolder + "\\" + Path.GetFileName(documentFile));
            }
        }

        /// <summary>
        /// Returns the server's authentication result for the job's user. It returns -1 when the
        /// channel can't be opened, when the name is empty and anonymous use is off, or when the
        /// first call throws. SendFax treats anything below 3 as unauthorized, and the same
        /// threshold triggers the fallback here.
        /// </summary>
        private static long ValidateControlFileUser()
        {
            long _result = -1;

            string _userName = objCtl.UserName;

            if (OpenWCFConnection())
            {
                try
                {
                    if (string.IsNullOrEmpty(objCtl.UserName))          // allow anonymous?
                    {
                        if (configuration.AllowAnonymousUser)
                        {
                            _userName = configuration.DefaultUsername;

                            _result = theClient.AuthenticateGateway((long)FAXREST.FERPA_LOGIN_TYPE.TYPE_MSG_GATEWAY, _userName);          // Xerox Gateway id "2"
                        }
                    }
                    else
                    {
                        // Strips a configured prefix before authenticating; e.g. prefix FX turns
                        // FXuser1 into user1. Names without the prefix are sent unchanged.
                        if (!string.IsNullOrEmpty(configuration.UsernamePrefix) && _userName.StartsWith(configuration.UsernamePrefix))
                        {
                            _userName = _userName.Remove(0, configuration.UsernamePrefix.Length);
                        }
                    
                        _result = theClient.AuthenticateGateway((long)FAXREST.FERPA_LOGIN_TYPE.TYPE_MSG_GATEWAY, _userName);          // Xerox Gateway id "2"

                        // When the named user is rejected and anonymous use is allowed, a second
                        // attempt with DefaultUsername replaces the result.
                        if (_result < 3 && configuration.AllowAnonymousUser)
                        {
                            _userName = configuration.DefaultUsername;
                            _result = theClient.AuthenticateGateway((long)FAXREST.FERPA_LOGIN_TYPE.TYPE_MSG_GATEWAY, _userName);
                            log.Info("allow anonymous authentication triggered.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged and swallowed. The method then returns -1, or the first
                    // attempt's result if only the fallback call threw.
                    log.Error("User validation error: " + ex.Message);
                }
            }
            return _result;
        }

        /// <summary>
        /// Authenticates, turns objCtl's ArrayLists into the typed arrays SendMessage takes,
        /// uploads non-merge attachments, then submits the message. It returns the server's reply,
        /// UNAUTHORIZED, or an empty string if no channel could be opened.
        /// </summary>
        private static string SendFax()
        {
            string result = string.Empty;

            // Runs first, so after a successful authentication the channel is already open for the
            // upload below.
            long userValidation = ValidateControlFileUser();

            string[] recipientNames = new string[] { };
            string[] recipientCompanies = new string[] { };
            string[] addresses = new string[] { };
            string[] fileNames = new string[] { };
            object[] attachments = new object[] { };
            bool[] IsDocMerges = new bool[]{ };
            string[] _docPaths = new string[] { };
            // The single tracking value pairs with the single header name "Tracking Key" passed to
            // SendMessage.
            string[] trackingKeys = new string[] { objCtl.TrackingKey };
            bool[] IsRaw = new bool[] { };
            bool[] IsEmail = new bool[] { };
            string[] notifications = new string[] { };
            bool[] isMSF = new bool[] { };
            bool[] isMSS = new bool[] { };

            if (objCtl.RecipientAddress.Count > 0)
            {
                addresses = new string[objCtl.RecipientAddress.Count];
                objCtl.RecipientAddress.CopyTo(addresses);
            }

            // Per-recipient lists are padded in place to the address count; e.g. 2 addresses and 0
            // companies adds two empty strings. A list already longer than the addresses gives a
            // negative count, the loop doesn't run, and the array keeps the extra entries. The
            // same pattern follows for names, MSF, MSS and notifications.
            if (objCtl.RecipientCompany.Count != objCtl.RecipientAddress.Count)
            {
                int lenCount = objCtl.RecipientAddress.Count - objCtl.RecipientCompany.Count;
                for (int i = 0; i < lenCount; i++)
                {
                    objCtl.RecipientCompany.Add("");
                }

                recipientCompanies = new string[objCtl.RecipientCompany.Count];
                objCtl.RecipientCompany.CopyTo(recipientCompanies);
            }
            else
            {
                recipientCompanies = new string[objCtl.RecipientCompany.Count];
                objCtl.RecipientCompany.CopyTo(recipientCompanies);
            }

            if (objCtl.RecipientName.Count != objCtl.RecipientAddress.Count)
            {
                int lenCount = objCtl.RecipientAddress.Count - objCtl.RecipientName.Count;
                for (int i = 0; i < lenCount; i++)
                {
                    objCtl.RecipientName.Add("");
                }

                recipientNames = new string[objCtl.RecipientName.Count];
                objCtl.RecipientName.CopyTo(recipientNames);
            }
            else
            {
                recipientNames = new string[objCtl.RecipientName.Count];
                objCtl.RecipientName.CopyTo(recipientNames);
            }

            if (objCtl.MSFNotification.Count != objCtl.RecipientAddress.Count)
            {
                int lenCount = objCtl.RecipientAddress.Count - objCtl.MSFNotification.Count;
                for (int i = 0; i < lenCount; i++)
                {
                    objCtl.MSFNotification.Add(false);
                }

                isMSF = new bool[objCtl.MSFNotification.Count];
                objCtl.MSFNotification.CopyTo(isMSF);
            }
            else
            {
                isMSF = new bool[objCtl.MSFNotification.Count];
                objCtl.MSFNotification.CopyTo(isMSF);
            }

            if (objCtl.MSSNotification.Count != objCtl.RecipientAddress.Count)
            {
                int lenCount = objCtl.RecipientAddress.Count - objCtl.MSSNotification.Count;
                for (int i = 0; i < lenCount; i++)
                {
                    objCtl.MSSNotification.Add(false);
                }

                isMSS = new bool[objCtl.MSSNotification.Count];
                objCtl.MSSNotification.CopyTo(isMSS);
            }
            else
            {
                isMSS = new bool[objCtl.MSSNotification.Count];
                objCtl.MSSNotification.CopyTo(isMSS);
            }

            if (objCtl.Notification.Count != objCtl.RecipientAddress.Count)
            {
                int lenCount = objCtl.RecipientAddress.Count - objCtl.Notification.Count;
                for (int i = 0; i < lenCount; i++)
                {
                    objCtl.Notification.Add("");
                }

                notifications = new string[objCtl.Notification.Count];
                objCtl.Notification.CopyTo(notifications);
            }
            else
            {
                notifications = new string[objCtl.Notification.Count];
                objCtl.Notification.CopyTo(notifications);
            }

            // Attachment-side arrays are copied only when non-empty and stay zero-length
            // otherwise. FileName, DataBinary, IsDocMerge and DocPath must share indices, because
            // the upload loop walks IsDocMerges and reads attachments at the same position.
            if (objCtl.FileName.Count > 0)
            {
                fileNames = new string[objCtl.FileName.Count];
                objCtl.FileName.CopyTo(fileNames);
            }

            if (objCtl.DataBinary.Count > 0)
            {
                attachments = new object[objCtl.DataBinary.Count];
                objCtl.DataBinary.CopyTo(attachments);
            }

            if (objCtl.IsDocMerge.Count > 0)
            {
                IsDocMerges = new bool[objCtl.IsDocMerge.Count];
                objCtl.IsDocMerge.CopyTo(IsDocMerges);
            }

            if (objCtl.DocPath.Count > 0)
            {
                _docPaths = new string[objCtl.DocPath.Count];
                objCtl.DocPath.CopyTo(_docPaths);
            }

            if (objCtl.IsEmail.Count > 0)
            {
                IsEmail = new bool[objCtl.IsEmail.Count];
                objCtl.IsEmail.CopyTo(IsEmail);
            }

            if (objCtl.IsRaw.Count > 0)
            {
                IsRaw = new bool[objCtl.IsRaw.Count];
                objCtl.IsRaw.CopyTo(IsRaw);
            }

            // A result below 3 means no authenticated user, so nothing is uploaded or sent.
            if (userValidation < 3)
            {
                result = "UNAUTHORIZED";
            }
            else
            {
                // Zero recipients throws here instead of sending, and the exception propagates to
                // the caller.
                if (objCtl.RecipientAddress.Count < 1) throw new Exception("Invalid recipient address. Must contain more that one address.");       // must contain recipients...

                if (OpenWCFConnection())
                {
                    log.Debug("begin streaming attachment to server.");

                    // Only non-merge entries are streamed; merge entries keep their original value
                    // for SendMessage.
                    for (int j = 0; j < IsDocMerges.Length; j++)                // Attachment?
                    {
                        if (!IsDocMerges[j])
                        {
                            byte[] source = attachments[j] as byte[];

                            // The file is sent in 16,384-byte (0x4000) chunks after the total size
                            // is announced; e.g. 40,000 bytes go as 16,384, 16,384 and 7,232, then
                            // count reaches 0 and the loop ends. A zero-length file sends Begin
                            // and End with no chunks.
                            int bytesLeft = source.Length;

                            byte[] buffer = new byte[0x4000];

                            int index = 0;

                            theClient.UploadAttBegin(bytesLeft);

                            while (true)
                            {
                                int count = Math.Min(buffer.Length, bytesLeft);

                                if (count <= 0) break;

                                System.Buffer.BlockCopy(source, index, buffer, 0, count);

                                // The buffer is reused, so count says how many of its bytes belong
                                // to this chunk; after the last, shorter chunk, bytes from the
                                // previous chunk remain beyond count.
                                theClient.UploadAtt(buffer, count);

                                index += count;

                                bytesLeft -= count;
                            }

                            theClient.UploadAttEnd();

                            // Once uploaded, the entry is replaced with a one-byte array so
                            // SendMessage doesn't carry the file's full bytes a second time.
                            attachments[j] = new byte[1];
                        }
                    }

                    log.Debug("complete streaming attachment to server. begin sending...");

                    // The authentication result goes as the first argument, and
                    // InclSenderNotification fills two adjacent flag arguments.
                    result = theClient.SendMessage(userValidation.ToString(), objCtl.SenderName, objCtl.SenderCompany, objCtl.Subject, objCtl.Notes, objCtl.BillingCode, "", objCtl.Priority, false, configuration.InclSenderNotification, configuration.InclSenderNotification, configuration.InclSenderCoverPage, new string[] { "Tracking Key" }, trackingKeys, recipientNames, recipientCompanies, addresses, IsRaw, IsEmail, notifications, isMSF, isMSS, fileNames, _docPaths, attachments, IsDocMerges);

                }

                log.Debug("msg sent: " + result);

                // The channel is closed after each authenticated send, so the next job opens a new
                // one.
                CloseWCFConnection();
            }

            return result;
        }

        /// <summary>
        /// Returns the whole file's bytes after checking its extension and waiting for it to
        /// appear. It throws when the extension isn't allowed or the file is still missing after
        /// the retries.
        /// </summary>
        private static byte[] ConvertFileToByte(string filename)
        {
            byte[] _DataBinary = null;

            if (IsFileAllowed(Path.GetExtension(filename)))
            {
                // Paths with no drive (":\" at index 1 or later) and no UNC "\\" are treated as
                // relative to the inbox; e.g. doc7.pdf becomes Inbox\doc7.pdf, while
                // C:\in\doc7.pdf is left alone.
                if (filename.IndexOf(@":\") < 1 && filename.IndexOf(@"\\") < 0)
                {
                    filename = configuration.InboxDirectory + "\\" + filename;
                }

                try
                {
                    // Polls up to RetryAttempt times, 500 ms apart; e.g. RetryAttempt 4 waits at
                    // most about 2 seconds. Finding the file sets counter past the limit to leave
                    // the loop, and with RetryAttempt 0 no check is made.
                    for (int counter = 0; counter < configuration.RetryAttempt; counter++)
                    {
                        if (IsFileReady(filename))
                        {
                            counter = configuration.RetryAttempt + 1;
                        }
                        else
                        {
                            System.Threading.Thread.Sleep(500);
                        }
                    }

                    if (File.Exists(filename))
                    {
                        using (FileStream fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read))
                        {
                            BinaryReader BinaryFile = new BinaryReader(fileStream);
                            // Files larger than int.MaxValue bytes make Convert.ToInt32 throw, so
                            // the whole file must fit in one int-sized array.
                            int length = Convert.ToInt32(fileStream.Length);

                            _DataBinary = BinaryFile.ReadBytes(length);
                            BinaryFile.Close();
                        }
                    }
                    else
                    {
                        throw new Exception("Invalid file. Does not exist: " + filename);
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
            else
            {
                throw new Exception("File attachment not permitted.");
            }

            return _DataBinary;
        }

        /// <summary>
        /// Dots are removed and the comparison ignores case; e.g. .PDF against InputFileType pdf
        /// passes. An empty InputFileType lets every extension through, and a file with no
        /// extension passes only in that case.
        /// </summary>
        private static bool IsFileAllowed(string ext)
        {
            bool result = false;

            string _extension = ext.Replace(".", "");

            if (string.IsNullOrEmpty(configuration.InputFileType))
            {
                result = true;
            }
            else if (_extension.Trim().ToUpper().Equals(configuration.InputFileType.ToUpper()))
            {
                result = true;
            }

            return result;
        }
        
        /// <summary>
        /// Ready here means only that the file exists.
        /// </summary>
        private static bool IsFileReady(String file)
        {
            bool result = false;

            if (File.Exists(file))
            {
                result = true;
            }
            else
            {
                result = false;
            }
            
            return result;
        }
        
        /// <summary>
        /// Writes the exception's message and full text as an fException XML file named path plus
        /// .xml, e.g. Exception\job1.ctl gives Exception\job1.ctl.xml. It is used for both failure
        /// and success records, and an existing file of that name is overwritten.
        /// </summary>
        private static void HandleException(Exception ex, string path)
        {
            fException fe = new fException();

            fe.ErrorInfo = ex.Message;

            fe.ExtendedInfo = ex.ToString();

            string fn = string.Format("{0}.xml", path);

            XmlSerializer xs = new XmlSerializer(typeof(fException));

            StreamWriter sw = new StreamWriter(fn);

            xs.Serialize(sw, fe);

            sw.Flush();

            sw.Close();
        }
        
        /// <summary>
        /// Returns true at once if the cached channel is open. Otherwise it disposes of the old
        /// channel and factory, picks a binding from FXServer's scheme and opens a new channel
        /// against endPoint. It returns false when opening throws or the channel doesn't end up
        /// Opened.
        /// </summary>
        private static bool OpenWCFConnection()
        {
            bool _result = false;

            lock (wcfObj)
            {
                // A channel in any other state, such as Faulted or Closed, is discarded rather
                // than reused.
                if (theClient == null || (theClient.State != CommunicationState.Opened))
                {
                    if (theClient != null)
                    {
                        log.DebugFormat("connection state: {0} - {1}", theClient.State.ToString(), System.DateTime.Now.ToString());
                    }

                    CloseWCFConnection();

                    try
                    {
                        // Scheme checks ignore case: https: uses a custom binding, net.tcp: uses a
                        // NetTcpBinding, and anything else uses a WSHttpBinding. All three use
                        // reliable sessions, no client credentials and 3-minute timeouts.
                        if (!configuration.FXServer.StartsWith("https:", System.StringComparison.CurrentCultureIgnoreCase))                   //http server
                        {
                            if (!configuration.FXServer.StartsWith("net.tcp:", System.StringComparison.CurrentCultureIgnoreCase))
                            {
                                binding = new System.ServiceModel.WSHttpBinding(SecurityMode.None, true);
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
                                theFactory = new ChannelFactory<wfDispatcherChannel>(
                                        new NetTcpBinding(SecurityMode.None, true)
                                        {
                                            SendTimeout = TimeSpan.FromMinutes(3),
                                            ReceiveTimeout = TimeSpan.FromMinutes(3),
                                            OpenTimeout = TimeSpan.FromMinutes(3),
                                            CloseTimeout = TimeSpan.FromMinutes(3),
                                            ReliableSession =
                                            {
                                                Ordered = true
                                            },
                                            Security =
                                            {
                                                Transport =
                                                {
                                                    ClientCredentialType = System.ServiceModel.TcpClientCredentialType.None
                                                }
                                            }
                                        }, endPoint);
                            }
                        }
                        else
                        {
                            CustomBinding httpsBinding = new CustomBinding
                            {
                                ReceiveTimeout = TimeSpan.FromMinutes(3),
                                SendTimeout = TimeSpan.FromMinutes(3),
                                OpenTimeout = TimeSpan.FromMinutes(3),
                                CloseTimeout = TimeSpan.FromMinutes(3),
                                Elements =
                            {
                                new TextMessageEncodingBindingElement(),
                                new ReliableSessionBindingElement()
                            }
                            };


                            HttpsTransportBindingElement httpsTransport = new HttpsTransportBindingElement();
                            httpsTransport.AuthenticationScheme = System.Net.AuthenticationSchemes.Anonymous;

                            // The transport element is added after the encoding and session
                            // elements because WCF expects the transport at the bottom of a custom
                            // binding's stack.
                            httpsBinding.Elements.Add(httpsTransport);

                            theFactory = new ChannelFactory<wfDispatcherChannel>(httpsBinding, endPoint);
                        }

                        theClient = theFactory.CreateChannel();
                        // Open can block up to the 3-minute OpenTimeout; a failure is caught below
                        // and reported as false.
                        theClient.Open();
                        log.DebugFormat("connection is open: {0} | state: {1}", endPoint.Uri.AbsoluteUri, theClient.State.ToString());
                    }
                    catch (Exception ex)
                    {
                        log.Error("open conn error: " + ex.Message);
                        _result = false;
                        return _result;
                    }
                }
                else
                {
                    _result = true;
                    return _result;
                }
            }

            // Reached only after a new channel was created and opened without an exception.
            if (theClient == null)
                return false;
            return (theClient.State == CommunicationState.Opened);
        }
        
        /// <summary>
        /// Closes the channel only when it is Opened; in any other state it is just dropped. Both
        /// fields are set to null even when closing fails, so the next OpenWCFConnection builds a
        /// new factory and channel.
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

        /// <summary>
        /// Accepts a server certificate only when no SSL policy error is reported; a name mismatch,
        /// an untrusted chain or a missing certificate rejects it.
        /// </summary>
        private static bool ValidateRemoteCertificate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors policyError)
        {
            bool validCert = (policyError == SslPolicyErrors.None);

            return validCert;
        }
    }
}
