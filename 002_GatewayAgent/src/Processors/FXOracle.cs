/*
 * Turns a text control file of double-brace tokens into one fax request to a dispatcher service
 * reached over WCF, then files the control file and its attachments. GWOracleFile stores the
 * config and endpoint, and ReadFile loads the text. ExtractToken pulls out the tokens,
 * AssignTokens fills the shared GatewayObject (reading attachments through ConvertFileToByte), and
 * SendFax authenticates, streams attachment bytes and sends. Afterwards the files go to a dated
 * complete or unauthorised folder, or to the exception folder on error, and an XML record is
 * written beside them. All state is static, so a second concurrent call would overwrite objCtl,
 * _configuration and the open channel.
 */
namespace GatewayAgent.Processors
{
    using System;
    using System.Collections;
    using System.IO;
    using System.Net;
    using System.Net.Security;
    using System.Security.Cryptography.X509Certificates;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.Text.RegularExpressions;
    using System.Threading;
    using GatewayAgent.Gateways;
    using log4net;

    public class FXOracle
    {
        private static ILog log = LogManager.GetLogger(typeof(FXOracle));
        /// <summary>
        /// Remembered so the catch in GWOracleFile can still build the name of the companion input
        /// file after ReadFile throws.
        /// </summary>
        static FileInfo _orcFileInfo;
        /// <summary>
        /// Replaced by the caller's config at the start of each GWOracleFile call; every other
        /// method reads it from here.
        /// </summary>
        static fConfig _configuration = new fConfig();
        /// <summary>
        /// Holds everything parsed from the current control file; ReadFile resets it, so parsed
        /// values never carry over from the previous file.
        /// </summary>
        static GatewayObject objCtl = new GatewayObject();
        static string[] _Attachments = new string[0];

        /// <summary>
        /// Entry point for one control file: no exception escapes, because any failure is logged
        /// and turned into moved files plus an XML record.
        /// </summary>
        public static void GWOracleFile(string orcFilePath, fConfig config)
        {
            // Set before the try so the catch can use the file name even when the failure happens
            // in the first step inside the try.
            _orcFileInfo = new FileInfo(orcFilePath);
            // Registers a process-wide TLS check, which only affects https endpoints opened later
            // through the binding.
            ServicePointManager.ServerCertificateValidationCallback += new RemoteCertificateValidationCallback(ValidateRemoteCertificate);

            try
            {
                _configuration = config;
                // The endpoint must be set here, before ReadFile, because OpenWCFConnection builds
                // its channel factory from this field.
                endPoint = new EndpointAddress(_configuration.FXServer);
                ReadFile(orcFilePath);
            }
            catch (Exception ex)
            {
                log.Error("GWORCFile Error: " + ex);                

                //Move File to Exceptions                
                string exFile = Oracle.MoveFile(orcFilePath, _configuration.ExceptionDirectory + Path.GetFileName(orcFilePath));
                // Moves the inbox file with the same base name and the configured input extension,
                // for example ORDER1.ORC with InputFileType PDF moves Inbox\ORDER1.PDF;
                // Split('.')[0] keeps the text before the first dot, so A.B.ORC gives A.
                Oracle.MoveFile(_configuration.InboxDirectory + "\\" + _orcFileInfo.Name.Split('.')[0] + '.' + _configuration.InputFileType,
                                _configuration.ExceptionDirectory + System.IO.Path.GetFileName(_orcFileInfo.Name.Split('.')[0] + '.' + _configuration.InputFileType));
                //Process exception file
                HandleException(ex, exFile);
               
            }
        }

        /// <summary>
        /// Reads the whole control file as text; a failure is logged here and passed up to
        /// GWOracleFile, which handles moving the files.
        /// </summary>
        private static void ReadFile(string path)
        {
            // A fresh object per file, so lists such as RecipientAddress and FileName start empty
            // and indexes line up only with this file's tokens.
            objCtl = new GatewayObject();

            try
            {
                string content = string.Empty;
                using (StreamReader sr = new StreamReader(path))
                {
                    content = sr.ReadToEnd();
                }

                ExtractToken(content, path);
            }
            catch (Exception ex)
            {
                log.Error("Read OracleFile: " + ex.Message);
               throw ex;
            }
        }

        /// <summary>
        /// Parses the tokens, sends one message and files the results; with fewer than two usable
        /// tokens it sends nothing and moves nothing, leaving the control file where it is.
        /// </summary>
        private static void ExtractToken(string content, string path)
        {
            ArrayList list = new ArrayList();

            // Matches text wrapped in double braces, for example {{FAX 5551234}}, where the inner
            // part may hold word characters, spaces, dots, slashes, backslashes, colons and the
            // listed punctuation.
            Regex reg = new Regex(@"{{([\w\s\t\e\.\r\x2F\x23\x5C\x3A,.#-@()]+)\}\}");
            MatchCollection matches = reg.Matches(content);            

            // A file with only one match is skipped entirely.
            if (matches.Count > 1)
            {
                foreach (Match m in matches)
                {
                    string token = m.Value;
                    // The BEGIN and END markers, in any case, only frame the file and carry no
                    // data.
                    if (!token.ToUpper().Equals("{{BEGIN}}") && !token.ToUpper().Equals("{{END}}"))
                    {
                        // Strips every trailing and leading brace, so {{FAX 5551234}} becomes FAX
                        // 5551234.
                        list.Add(token.TrimEnd('}', '}').TrimStart('{', '{'));
                    }
                }
            }           

            // send to server
            if (list.Count > 1)
            {               
                AssignTokens(list);

                // NoCover is the inverse of InclSenderCoverPage; SendMessage itself also receives
                // the config flag directly.
                if (_configuration.InclSenderCoverPage)
                {
                    objCtl.NoCover = false;
                }
                else
                {
                    objCtl.NoCover = true;
                }


                // Returns either the message id from the server or the literal UNAUTHORIZED when
                // no user id could be resolved.
                string result = SendFax();

                if (result.Equals("UNAUTHORIZED"))
                {
                    // The unauthorised folder gets a yyyyMMdd subfolder per day, created before
                    // any file is moved into it.
                    string destnLocationUnAuthDoc = _configuration.UnauthorisedDirectory + "\\" + DateTime.Now.ToString("yyyyMMdd");
                    Oracle.CreateWorkDirectory(destnLocationUnAuthDoc);

                    Oracle.MoveFile(path, destnLocationUnAuthDoc + "\\" + System.IO.Path.GetFileName(path));
                    for (int i = 0; i < objCtl.FileName.Count; i++)
                    {
                        // FileName entries from ATTACH are already bare names, so they take the
                        // first branch below; a COVERPAGE entry keeps the text as written, so a
                        // drive path there is reduced to its name in the inbox.
                        string srcAttachPath = objCtl.FileName[i].ToString();
                        string attachPath = string.Empty;

                        //trim path if in .ctl file
                         if (srcAttachPath.IndexOf(":\\") < 1 && srcAttachPath.IndexOf("\\\\") < 0)
                        {
                            // A relative name is looked up in the inbox, where the attachment is
                            // expected to sit beside the control file.
                            attachPath = _configuration.InboxDirectory + "\\" + srcAttachPath;
                        }
                         else if (srcAttachPath.IndexOf(":\\") > 0)
                         {
                             attachPath = _configuration.InboxDirectory + "\\" + System.IO.Path.GetFileName(srcAttachPath);
                         }

                        // With a network path neither branch runs, so attachPath stays empty when
                        // it is passed to the move.
                        Oracle.MoveFile(attachPath, destnLocationUnAuthDoc + "\\" + System.IO.Path.GetFileName(attachPath));

                    }

                    // Writes the XML record next to the moved control file, named after it with
                    // .xml appended.
                    HandleException(new Exception("Username invalid"), destnLocationUnAuthDoc + "\\" + System.IO.Path.GetFileName(path));
                }
                else
                {                   
                    //move to complete
                    string destnLocation = _configuration.CompleteDirectory + "\\" + DateTime.Now.ToString("yyyyMMdd");
                    // Completed files also go into a yyyyMMdd subfolder, created first.
                    Oracle.CreateWorkDirectory(destnLocation);

                    // The returned path names the moved control file and is where the success
                    // record is written.
                    string file = Oracle.MoveFile(path, destnLocation + "\\" + System.IO.Path.GetFileName(path));
                    for (int i = 0; i < objCtl.FileName.Count; i++)
                    {
                        string fname = string.Empty;

                        string srcAttachPath = objCtl.FileName[i].ToString();
                        //trim path if in .ctl file
                        if (srcAttachPath.IndexOf(":\\") < 1 && srcAttachPath.IndexOf("\\\\") < 0)
                        {
                            fname = _configuration.InboxDirectory + "\\" + srcAttachPath;
                        }
                        else if (srcAttachPath.IndexOf(":\\") > 0)
                        {
                            fname = _configuration.InboxDirectory + "\\" + System.IO.Path.GetFileName(srcAttachPath);
                        }

                        // Same path rules as the unauthorised branch: inbox plus bare name for
                        // relative or drive paths.
                        Oracle.MoveFile(fname, destnLocation + "\\" + System.IO.Path.GetFileName(fname));
                    }

                    // The success case reuses the exception writer, so a record whose message
                    // starts with Message create success holds the message id.
                    HandleException(new Exception("Message create success: " + result), file);
                }
            }           
        }

        /// <summary>
        /// Converts the list fields of objCtl into arrays, authenticates, streams attachment bytes
        /// and sends; it returns the server message id or UNAUTHORIZED.
        /// </summary>
        private static string SendFax()
        {
            string msgId = string.Empty;
            // Authentication runs first and opens the connection as a side effect; it throws if
            // the server cannot be reached.
            long userid = ValidateControlFileUser();
            string[] recipientName = new string[0];
            string[] recipientCompany = new string[0];
            string[] recipientAddress = new string[0];
            string[] Attachments = new string[0];
            object[] oData = new object[0];
            bool[] isDoc = new bool[0];
            string[] lstDocPath = new string[0];
            // Always one element, even when no TRACKING token was given, paired with the single
            // field name Tracking Key in the call below.
            string[] tracking = new string[1] { objCtl.TrackingKey };
            bool[] bRaw = new bool[0];
            bool[] bEmail = new bool[0];
            string[] notification = new string[0];
            bool[] bMSFNotify = new bool[0];
            bool[] bMSSNotify = new bool[0];

            // RecipientAddress holds one entry per FAX token and sets the length every
            // per-recipient array is padded to.
            if (objCtl.RecipientAddress.Count > 0)
            {
                recipientAddress = new string[objCtl.RecipientAddress.Count];
                objCtl.RecipientAddress.CopyTo(recipientAddress);
            }

            //Add this fix because there is a mismatch of sizes of arrays
            //which could lead to null send to engines
            if (objCtl.RecipientCompany.Count != objCtl.RecipientAddress.Count)
            {
               // Pads companies to the address count, for example three FAX and one COMPANY token
               // give two empty strings and three entries; with more companies than addresses
               // diffCount is negative and the list is passed as it is.
               int diffCount = objCtl.RecipientAddress.Count - objCtl.RecipientCompany.Count;
               for (int i = 0; i < diffCount; i++) { objCtl.RecipientCompany.Add(""); }
 
               recipientCompany = new string[objCtl.RecipientCompany.Count];
               objCtl.RecipientCompany.CopyTo(recipientCompany);
            }
            else
            {
               recipientCompany = new string[objCtl.RecipientCompany.Count];
               objCtl.RecipientCompany.CopyTo(recipientCompany);
            }

            //Add this fix because there is a mismatch of sizes of arrays
            //which could lead to null send to engines
            if (objCtl.RecipientName.Count != objCtl.RecipientAddress.Count)
            {
               // AssignTokens adds one empty name per FAX token, so names usually match already
               // and this branch pads only when they differ.
               int diffCount = objCtl.RecipientAddress.Count - objCtl.RecipientName.Count;
               for (int i = 0; i < diffCount; i++) { objCtl.RecipientName.Add(""); }
 
               recipientName = new string[objCtl.RecipientName.Count];
               objCtl.RecipientName.CopyTo(recipientName);
            }
            else 
            {
               recipientName = new string[objCtl.RecipientName.Count];
               objCtl.RecipientName.CopyTo(recipientName);
            }

            //Add this fix because there is a mismatch of sizes of arrays
            //which could lead to null send to engines
            if (objCtl.MSFNotification.Count != objCtl.RecipientAddress.Count)
            {
               // Missing notify flags default to false, one per recipient.
               int diffCount = objCtl.RecipientAddress.Count - objCtl.MSFNotification.Count;
               for (int i = 0; i < diffCount; i++) { objCtl.MSFNotification.Add(false); }
 
               bMSFNotify = new bool[objCtl.MSFNotification.Count];
               objCtl.MSFNotification.CopyTo(bMSFNotify);
            }
            else 
            {
               bMSFNotify = new bool[objCtl.MSFNotification.Count];
               objCtl.MSFNotification.CopyTo(bMSFNotify);
            }

            //Add this fix because there is a mismatch of sizes of arrays
            //which could lead to null send to engines
            if (objCtl.MSSNotification.Count != objCtl.RecipientAddress.Count)
            {
               // Same padding for the second notify flag list, default false.
               int diffCount = objCtl.RecipientAddress.Count - objCtl.MSSNotification.Count;
               for (int i = 0; i < diffCount; i++) { objCtl.MSSNotification.Add(false); }
 
               bMSSNotify = new bool[objCtl.MSSNotification.Count];
               objCtl.MSSNotification.CopyTo(bMSSNotify);
            }
            else
            {
               bMSSNotify = new bool[objCtl.MSSNotification.Count];
               objCtl.MSSNotification.CopyTo(bMSSNotify);
            }

            //Add this fix because there is a mismatch of sizes of arrays
            //which could lead to null send to engines
            if (objCtl.Notification.Count != objCtl.RecipientAddress.Count)
            {
               // Missing notification strings default to empty, one per recipient.
               int diffCount = objCtl.RecipientAddress.Count - objCtl.Notification.Count;
               for (int i = 0; i < diffCount; i++) { objCtl.Notification.Add(""); }
 
               notification = new string[objCtl.Notification.Count];
               objCtl.Notification.CopyTo(notification);
            }
            else
            {
               notification = new string[objCtl.Notification.Count];
               objCtl.Notification.CopyTo(notification);
            }

            // FileName, DataBinary, IsDocMerge and DocPath receive one entry for each ATTACH or
            // COVERPAGE token, at the same positions, so index i refers to the same attachment in
            // every one of these arrays.
            if (objCtl.FileName.Count > 0)
            {
                Attachments = new string[objCtl.FileName.Count];
                objCtl.FileName.CopyTo(Attachments);
            }

            if (objCtl.DataBinary.Count > 0)
            {
                oData = new object[objCtl.DataBinary.Count];
                objCtl.DataBinary.CopyTo(oData);
            }

            if (objCtl.IsDocMerge.Count > 0)
            {
                isDoc = new bool[objCtl.IsDocMerge.Count];
                objCtl.IsDocMerge.CopyTo(isDoc);
            }

            if (objCtl.DocPath.Count > 0)
            {
                lstDocPath = new string[objCtl.DocPath.Count];
                objCtl.DocPath.CopyTo(lstDocPath);
            }

            if (objCtl.IsEmail.Count > 0)
            {
   		        bEmail = new bool[objCtl.IsEmail.Count];
                objCtl.IsEmail.CopyTo(bEmail);
            }

            if (objCtl.IsRaw.Count > 0)
            {
		        bRaw = new bool[objCtl.IsRaw.Count];
                objCtl.IsRaw.CopyTo(bRaw);
            }

            // A user id of -1 means authentication did not run or found no user, so nothing is
            // sent.
            if (userid == -1)
            {
                msgId = "UNAUTHORIZED";
            }
            else
            {
                // At least one FAX token is required before anything is uploaded.
                if (objCtl.RecipientAddress.Count < 1)
                {
                    throw new Exception("Invalid recipient address. Must contain more that one address.");
                }

                // Reuses the channel opened during authentication when it is still open.
                if (OpenWCFConnection())
                {
                    log.Debug("begin streaming attachment to server.");
                    // Walks the attachments by index; cover page entries (isDoc true, data null)
                    // are skipped, and only file bytes are streamed.
                    for (int i = 0; i < isDoc.Length; i++)
                    {
                        //stream only data if not doc
                        if (!isDoc[i])
                        {
                            // The bytes were read by ConvertFileToByte when the ATTACH token was
                            // parsed.
                            byte[] byteArray = oData[i] as byte[];
                            int bytesRemaining = byteArray.Length;
                            // Chunk size is 16384 bytes: a 40000-byte file goes up as 16384, 16384
                            // and 7232 bytes, then bytesRemaining reaches 0 and the loop ends.
                            byte[] buffer = new byte[16384];
                            int offset = 0;

                            // Each attachment is framed by UploadAttBegin with its total length
                            // and UploadAttEnd, with the chunks in between in order.
                            theClient.UploadAttBegin(bytesRemaining);

                            while (true)
                            {
                                int bytesToCopy = Math.Min(buffer.Length, bytesRemaining);
                                if (bytesToCopy <= 0)
                                    break;

                                Buffer.BlockCopy(byteArray, offset, buffer, 0, bytesToCopy);
                                // The count tells the server how much of the buffer is valid,
                                // since the last chunk usually fills only part of it.
                                theClient.UploadAtt(buffer, bytesToCopy);

                                offset += bytesToCopy;
                                bytesRemaining -= bytesToCopy;
                            }

                            // After the upload the entry is replaced by a one-byte array, so the
                            // later SendMessage call does not carry the file again.
                            theClient.UploadAttEnd();

                            //Zero Out content
                            oData[i] = new byte[1];
                        }
                    }
                    log.Debug("complete streaming attachment to server. begin sending...");
                    // Arguments are positional; the sender notification flag from config is passed
                    // for two parameters, and the return address is left empty.
                    msgId = theClient.SendMessage(userid.ToString(),
                                                     objCtl.SenderName,
                                                     objCtl.SenderCompany,
                                                     objCtl.Subject,
                                                     objCtl.Notes,
                                                     objCtl.BillingCode, 
                                                     "", // return address
                                                     objCtl.Priority,
                                                     false,
                                                     _configuration.InclSenderNotification,                                                
                                                     _configuration.InclSenderNotification, 
                                                     _configuration.InclSenderCoverPage,
                                                     new string[]{"Tracking Key"}, tracking, 
                                                     recipientName, 
                                                     recipientCompany, 
                                                     recipientAddress, 
                                                     bRaw, 
                                                     bEmail, 
                                                     notification,
                                                     bMSFNotify,
                                                     bMSSNotify,
                                                     Attachments, 
                                                     lstDocPath, 
                                                     oData, 
                                                     isDoc);                     
                }
                else
                {
                    throw new Exception("Unable to open the connection to the server.");
                }
                log.Debug("msg sent: " + msgId);
                // The channel is closed only after a successful send; an exception above leaves it
                // for the next OpenWCFConnection to replace.
                CloseWCFConnection();
            }

           return msgId;
        }

        /// <summary>
        /// Resolves the control file's user to a server user id, returning -1 when none is found
        /// and anonymous use is off.
        /// </summary>
        private static long ValidateControlFileUser()
        {
            long userid = -1;
            string gatewayusr = objCtl.UserName;

            if (OpenWCFConnection())
            {
                try
                {
                    // With no USERID token, the configured default user is used only when
                    // anonymous users are allowed; otherwise -1 remains.
                    if (string.IsNullOrEmpty(objCtl.UserName))
                    {
                        if (_configuration.AllowAnonymousUser)
                        {
                            gatewayusr = _configuration.DefaultUsername;
                            userid = theClient.AuthenticateGateway((int)GatewayObject.GatewaySource.Oracle, gatewayusr);
                        }
                    }
                    else
                    {
                        // UserName was upper-cased by AssignTokens and StartsWith compares case,
                        // so the prefix only matches as written in upper case; prefix GW turns
                        // GWUSER01 into USER01.
                        if (!string.IsNullOrEmpty(_configuration.UsernamePrefix) && gatewayusr.StartsWith(_configuration.UsernamePrefix))
                        {
                            gatewayusr = gatewayusr.Remove(0, _configuration.UsernamePrefix.Length);
                        }

                        // The gateway source is sent as its integer value, so server and enum must
                        // agree on numbering.
                        userid = theClient.AuthenticateGateway((int)GatewayObject.GatewaySource.Oracle, gatewayusr);

                        // As the comment below says, an id under 3 is treated as not found, which
                        // triggers the default user when anonymous use is allowed.
                        if (userid < 3)
                        {
                            //not found - try anonymous
                            if (_configuration.AllowAnonymousUser)
                            {
                                gatewayusr = _configuration.DefaultUsername;
                                userid = theClient.AuthenticateGateway((int)GatewayObject.GatewaySource.Oracle, gatewayusr);
                                log.Info("allow anonymous authentication triggered.");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.Error("User validation error: " + ex.Message);
                    throw;
                }
            }
            else
            {
                throw new Exception("Unable to open the connection to the server.");
            }

            return userid;
        }

        /// <summary>
        /// Fills objCtl from the tokens in file order; the key is the text before the first space
        /// and is matched by case, and unknown keys are ignored.
        /// </summary>
        private static void AssignTokens(ArrayList tokens)
        {
            foreach (string s in tokens)
            {
                // A token with no space is its own key, so a bare FAX still matches and yields an
                // empty address.
                string key = s.Split(' ')[0];
                switch (key)
                {
                    case "FAX":
                        // Values are upper-cased, then the key letters are trimmed as a set of
                        // characters; the space after the key stops the trim, so FAX 5551234 gives
                        // 5551234.
                        objCtl.RecipientAddress.Add(s.ToUpper().TrimStart(new char[] { 'F', 'A', 'X' }).Trim());
                        objCtl.RecipientName.Add(string.Empty);
                        objCtl.IsRaw.Add(_configuration.IsRaw);
                        objCtl.IsEmail.Add(false);
                        break;

                    case "COMMENT":
                        // A repeated single-value key such as COMMENT or SUBJECT overwrites the
                        // earlier one; the last one wins.
                        objCtl.Notes = s.ToUpper().TrimStart(new char[] { 'C', 'O', 'M', 'M', 'E', 'N', 'T' }).Trim();
                        break;

                    case "SUBJECT":
                        objCtl.Subject = s.ToUpper().TrimStart(new char[] { 'S', 'U', 'B', 'J', 'E', 'C', 'T' }).Trim();
                        break;

                    case "COMPANY":
                        // Companies are matched to recipients by position, and missing ones are
                        // padded later in SendFax.
                        objCtl.RecipientCompany.Add(s.ToUpper().TrimStart(new char[] { 'C', 'O', 'M', 'P', 'A', 'N', 'Y' }).Trim());
                        break;

                    case "USERID":
                        objCtl.UserName = s.ToUpper().TrimStart(new char[] { 'U', 'S', 'E', 'R', 'I', 'D' }).Trim();
                        break;

                    case "EMAIL":
                        objCtl.SenderAddress = s.ToUpper().TrimStart(new char[] { 'E', 'M', 'A', 'I', 'L' }).Trim();
                        break;

                    case "ATTACH":
                        // The full path is kept for reading; only the bare name is stored in
                        // FileName for the upload and later move.
                        string attachPath = s.ToUpper().TrimStart(new char[] { 'A', 'T', 'T', 'A', 'C', 'H' }).Trim();
                        objCtl.FileName.Add(System.IO.Path.GetFileName(s.ToUpper().TrimStart(new char[] { 'A', 'T', 'T', 'A', 'C', 'H' }).Trim()));
                        objCtl.DocPath.Add(string.Empty);
                        objCtl.IsDocMerge.Add(false);
                        // Reads the file now, so a missing or disallowed attachment throws during
                        // parsing and the whole file goes to exceptions.
                        objCtl.DataBinary.Add(ConvertFileToByte(attachPath));
                        break;

                    case "OWNER":
                        objCtl.SenderName = s.ToUpper().TrimStart(new char[] { 'O', 'W', 'N', 'E', 'R' }).Trim();
                        break;

                    case "BILLING":
                        objCtl.BillingCode = s.ToUpper().TrimStart(new char[] { 'B', 'I', 'L', 'L', 'I', 'N', 'G' }).Trim();
                        break;

                    case "COVERPAGE":
                        objCtl.CoverPageName = s.ToUpper().TrimStart(new char[] { 'C', 'O', 'V', 'E', 'R', 'P', 'A', 'G', 'E' }).Trim();
                        // A cover page is inserted at index 0 of each attachment list, keeping
                        // them aligned; a later COVERPAGE token goes in front of an earlier one.
                        objCtl.FileName.Insert(0, objCtl.CoverPageName);
                        objCtl.IsDocMerge.Insert(0, true);
                        objCtl.DocPath.Insert(0, string.Empty);
                        objCtl.DataBinary.Insert(0, null);
                        break;
                    case "TRACKING":
                        objCtl.TrackingKey = s.ToUpper().TrimStart(new char[] { 'T', 'R', 'A', 'C', 'K', 'I', 'N', 'G' }).Trim();
                        break;
                    default:
                        break;
                }
            }

        }

        /// <summary>
        /// Returns the file's bytes after checking its extension and where it lives; it throws when
        /// the type is not allowed, a relative path leaves the inbox, or the file cannot be found.
        /// </summary>
        private static byte[] ConvertFileToByte(string filename)
        {
            byte[] fileContents = null;

            if (IsFileAllowed(System.IO.Path.GetExtension(filename)))
            {
                //trim path if in .ctl file
                if (filename.IndexOf(":\\") < 1 && filename.IndexOf("\\\\") < 0)
                {
                    // A relative name is joined to the inbox and checked after normalisation, so a
                    // name with .. segments that climbs out of the inbox is refused.
                    filename = _configuration.InboxDirectory + "\\" + filename;
                    if (!IsInInbox(filename))
                    {
                        throw new Exception("File attachment not permitted.");
                    }
                }
                else if (!IsInInbox(filename))
                {
                    //a drive or network path outside the inbox: its file is taken from the inbox, where it is moved from
                    filename = _configuration.InboxDirectory + "\\" + System.IO.Path.GetFileName(filename);
                }
                try
                {
                    //wait for file to be available: retry within a limit set in the config file
		            // if after the limit the file is not there, then proceed to the next method and possibly
		            // an exception will be raised
                    for (int retries = 0; retries < _configuration.RetryAttempt; retries++)
                    {
                        if (IsFileReady(filename))
                        {
                            // Setting the counter past the limit ends the loop at once when the
                            // file is found.
                            retries = _configuration.RetryAttempt + 1;
                        }
                        else
                        {
                            // With RetryAttempt 4 and the file absent, the loop checks four times
                            // and sleeps about two seconds in total; RetryAttempt 0 skips waiting.
                            Thread.Sleep(500); //half second
                        }
                    }
                    if (File.Exists(filename))
                    {
                        using (FileStream fStream = new FileStream(filename, FileMode.Open, FileAccess.Read))
                        {
                            BinaryReader br = new BinaryReader(fStream);
                            // Convert.ToInt32 throws an OverflowException for files larger than
                            // int.MaxValue bytes.
                            int FileLength = Convert.ToInt32(fStream.Length);
                            fileContents = br.ReadBytes(FileLength);
                            br.Close();
                        }
                    }
                    else
                    {
                        // Only a drive path gets a second look in the inbox by bare name; any
                        // other path that does not exist throws.
                        if (filename.IndexOf(":\\") > 0)
                        {
                            log.Debug(string.Format("First look at {0} failed. Trying inbox file {1}", filename, _configuration.InboxDirectory + "\\" + System.IO.Path.GetFileName(filename)));
                            using (FileStream fStream = new FileStream(_configuration.InboxDirectory + "\\" + System.IO.Path.GetFileName(filename), FileMode.Open, FileAccess.Read))
                            {
                                BinaryReader br = new BinaryReader(fStream);
                                int FileLength = Convert.ToInt32(fStream.Length);
                                fileContents = br.ReadBytes(FileLength);
                                br.Close();
                            }
                        }
                        else
                        {
                            throw new Exception("Invalid file. Does not exist: " + filename);
                        }
                    }
                }
                catch (Exception e)
                {
                    throw e;
                }
            }
            else
            {
                throw new Exception("File attachment not permitted.");
            }

            return fileContents;
        }

        /// <summary>
        /// True when the path, after normalisation by GetFullPath, lies under the inbox folder,
        /// compared without case.
        /// </summary>
        private static bool IsInInbox(string path)
        {
            // The trailing separator makes C:\Inbox2\a.pdf fail the test against C:\Inbox, which a
            // plain prefix check would accept.
            string baseDir = Path.GetFullPath(_configuration.InboxDirectory + "\\");
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseDir += Path.DirectorySeparatorChar;
            }
            return Path.GetFullPath(path).StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Compares the extension without dots to InputFileType, ignoring case; an empty
        /// InputFileType allows every extension, including none.
        /// </summary>
        private static bool IsFileAllowed(string ext)
        {
            bool allow = false;
            // Path.GetExtension gives .PDF, which becomes PDF here.
            string s = ext.Replace(".", "");

            if (string.IsNullOrEmpty(_configuration.InputFileType))
                allow = true;
            else if (s.ToUpper().Equals(_configuration.InputFileType.ToUpper()))
                allow = true;

            return allow;
        }
        
        /// <summary>
        /// Is File Ready to be read?
        /// </summary>
        private static bool IsFileReady(string file)
        {
            // Readiness is only existence; a file still being written counts as ready.
            bool isReady = false;
            if (File.Exists(file))
                isReady = true;
            else
                isReady = false;

            return isReady;
        }
        
        /// <summary>
        /// Serialises the message and full text of the exception to path plus .xml; the same writer
        /// records successes and unauthorised results.
        /// </summary>
        private static void HandleException(Exception ex, string path)
        {
            fException exceptionData = new fException();
            exceptionData.ErrorInfo = ex.Message;
            exceptionData.ExtendedInfo = ex.ToString();
            // For Complete\yyyyMMdd\A.ORC the record is Complete\yyyyMMdd\A.ORC.xml.
            string fileName = string.Format("{0}.xml", path);

            System.Xml.Serialization.XmlSerializer xmlFormat = new System.Xml.Serialization.XmlSerializer(typeof(fException));
            // StreamWriter replaces any existing file with the same name.
            StreamWriter stream = new StreamWriter(fileName);
            xmlFormat.Serialize(stream, exceptionData);
            stream.Flush();
            stream.Close();
        }

        /// <summary>
        /// Replaced inside OpenWCFConnection before use on the plain http path.
        /// </summary>
        static WSHttpBinding binding = new WSHttpBinding(SecurityMode.None, true);
        /// <summary>
        /// Replaced from config in GWOracleFile before any connection is opened.
        /// </summary>
        static EndpointAddress endPoint = new EndpointAddress("http://localhost:2374/webservices/wfdispatcher.svc");
        /// <summary>
        /// A single shared channel, reused across calls while it stays open.
        /// </summary>
        private static wfDispatcherChannel theClient;
        private static ChannelFactory<wfDispatcherChannel> theFactory;
        /// <summary>
        /// Lock object serialising the check-and-reopen in OpenWCFConnection.
        /// </summary>
        private static object wcfObj = new object();

        /// <summary>
        /// Returns true when an open channel already exists; otherwise it disposes the old one and
        /// builds a new factory and channel, with the binding chosen by the scheme of FXServer. It
        /// returns false after logging a failure.
        /// </summary>
        private static bool OpenWCFConnection()
        {
            bool tmp = false;

            lock (wcfObj)
            {
                if (theClient == null || theClient.State != CommunicationState.Opened)
                {
                    if (theClient != null)
                    {
                        log.DebugFormat("connection state: {0} - {1}", theClient.State.ToString(), DateTime.Now.ToString());
                    }

                    // Clears any faulted or closed channel and its factory before a new one is
                    // built.
                    CloseWCFConnection();
                    try
                    {
                        // Plain http and net.tcp both use a reliable session with no message or
                        // transport security; https uses the custom binding below.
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
                            // Text encoding, then reliable session, then https transport, in that
                            // order, since a custom binding stack ends with its transport element.
                            CustomBinding customBinding = new CustomBinding();
                            customBinding.ReceiveTimeout = TimeSpan.FromMinutes(3);
                            customBinding.SendTimeout = TimeSpan.FromMinutes(3);
                            customBinding.OpenTimeout = TimeSpan.FromMinutes(3);
                            customBinding.CloseTimeout = TimeSpan.FromMinutes(3);
                            customBinding.Elements.Add(new TextMessageEncodingBindingElement());
                            customBinding.Elements.Add(new ReliableSessionBindingElement());
                            HttpsTransportBindingElement httpsTransport = new HttpsTransportBindingElement();
                            httpsTransport.AuthenticationScheme = System.Net.AuthenticationSchemes.Anonymous;
                            customBinding.Elements.Add(httpsTransport);

                            theFactory = new ChannelFactory<wfDispatcherChannel>(customBinding, endPoint);
                        }
                        // Open blocks for at most the three-minute OpenTimeout before throwing
                        // into the catch.
                        theClient = theFactory.CreateChannel();
                        theClient.Open();
                        log.DebugFormat("connection is open: {0} | state: {1}", endPoint.Uri.AbsoluteUri, theClient.State.ToString());
                    }
                    catch (Exception ex)
                    {
                        log.Error("open conn error: " + ex.Message);
                        tmp = false;
                        return tmp;
                    }
                }
                else
                {
                    tmp = true;
                    return tmp;
                }
            }

            // Reached only after a new channel is opened, and reports its current state.
            return ((theClient == null) ? false : theClient.State == CommunicationState.Opened);
        }

        /// <summary>
        /// Closes the channel and factory if present and sets both to null; close errors are logged
        /// and not thrown, so callers can always go on to reopen.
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
                catch (Exception e)
                {
                    log.Error("closing connection error: " + e.Message);
                }
                // Reset even when Close failed, so the next open always builds a new channel.
                theClient = null;
            }

            if (theFactory != null)
            {
                try
                {
                    theFactory.Close();
                }
                catch (Exception e)
                {
                    log.Error("factory closing error: " + e.Message);
                }
                theFactory = null;
            }
        }

        /// <summary>
        /// Accepts a server certificate only when .NET reports no policy errors, such as a name
        /// mismatch or an untrusted chain.
        /// </summary>
        private static bool ValidateRemoteCertificate(Object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors policyError)
        {
            return policyError == SslPolicyErrors.None;
        }
    }
}
