/*
 * Turns one scanner control file into an outgoing fax or e-mail message for a remote dispatcher
 * service. GWHPDS parses the file's ##HEADER value lines into the static objCtl and loads each
 * listed image. It then checks the user over a WCF channel, streams the images in chunks and sends
 * the message. The control file and its images go to a dated complete or unauthorized folder, or
 * to the exception folder on any error, and an XML result record is written beside them. All
 * parsing and connection state is static and shared between calls, so files must be handled one at
 * a time.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.ServiceModel;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using log4net;

/*
DESCRIPTION: 
 * Class to process HP20 Digital Sender Control File (*.hpds) message type 
 * 		and send to Fax server
 * -HPDS File Formatting
 *  -Must include the scanned image file to be faxed
 */
namespace GatewayAgent.Processors
{
	public static class FXHpds
	{
		/// <summary>
		/// Set on each GWHPDS call; the catch block uses its name to find the companion image in
		/// the inbox.
		/// </summary>
		private static System.IO.FileInfo _hpdsFileInfo;
        private static ILog log = LogManager.GetLogger(typeof(FXHpds));
        /// <summary>
        /// Replaced by the caller's config at the start of each GWHPDS call; every path, flag and
        /// server setting below is read from it.
        /// </summary>
        private static fConfig _configuration = new fConfig();        
        /// <summary>
        /// Collects the parsed values of the current control file; ReadFile replaces it before
        /// parsing, and SendFax turns its lists into arrays.
        /// </summary>
        private static GatewayObject objCtl = new GatewayObject();
        private static string[] _Attachments = new string[0];
        /// <summary>
        /// Only read when the control file names one of the guest users, as the account to
        /// authenticate in its place.
        /// </summary>
        private static string _ScannerName = string.Empty;
        private static string _ScannerHostname = string.Empty;
        /// <summary>
        /// Channel and factory live across calls; OpenWCFConnection reuses an opened channel and
        /// CloseWCFConnection clears both.
        /// </summary>
        private static wfDispatcherChannel theClient = null;
        private static ChannelFactory<wfDispatcherChannel> theFactory = null;
        private static System.ServiceModel.WSHttpBinding binding = new System.ServiceModel.WSHttpBinding(SecurityMode.None, true);
        /// <summary>
        /// Default only; GWHPDS replaces it with the FXServer address before any connection is
        /// opened.
        /// </summary>
        private static System.ServiceModel.EndpointAddress endPoint =
            new System.ServiceModel.EndpointAddress("http://localhost:2374/webservices/wfdispatcher.svc");
        /// <summary>
        /// Lock object that serializes opening and rebuilding the channel in OpenWCFConnection.
        /// </summary>
        private static object wcfObj = new object();

        /// <summary>
        /// Entry point for one control file; a missing image, missing recipient or I/O error thrown
        /// during ReadFile lands in the catch, which moves everything to the exception folder.
        /// </summary>
        public static void GWHPDS(string hpFilePath, fConfig config){
			_hpdsFileInfo = new FileInfo(hpFilePath);
            // The callback is added to ServicePointManager, which is process-wide, and accepts a
            // server certificate only when there are no SSL policy errors.
            ServicePointManager.ServerCertificateValidationCallback += new RemoteCertificateValidationCallback(ValidateRemoteCertificate);
			try
			{
				_configuration = config;
                // The scheme of FXServer (https, net.tcp or anything else) also selects the
                // binding in OpenWCFConnection.
                endPoint = new System.ServiceModel.EndpointAddress(_configuration.FXServer);
                ReadFile(hpFilePath);
			}
			catch(Exception exc)
			{
                log.Error("GWHPDSFile Error: " + exc);
                // The returned destination of the control file is where the XML error record is
                // written.
                string newPath = Gateways.HPDS.MoveFile(hpFilePath, _configuration.ExceptionDirectory + Path.GetFileName(hpFilePath));
                // The companion image shares the control file's name up to the first dot, e.g.
                // SCAN1.HPDS with InputFileType TIF moves Inbox\SCAN1.TIF.
                Gateways.HPDS.MoveFile(_configuration.InboxDirectory + "\\" + 
                    _hpdsFileInfo.Name.Split('.')[0] + "." + _configuration.InputFileType, _configuration.ExceptionDirectory + 
                    _hpdsFileInfo.Name.Split('.')[0] + "." + _configuration.InputFileType); 
                // objCtl holds the images parsed by ReadFile, which resets it first thing, so
                // these are the files of this control file.
                for (int i = 0; i < objCtl.FileName.Count; i++)
                {
                    string newimgPath = string.Empty;
                    string imgPath = objCtl.FileName[i].ToString();
                    // A name with no drive part (":\" at index 1 or later) and no "\\" share
                    // prefix is relative, e.g. DOC.TIF becomes Inbox\DOC.TIF; others are used as
                    // they are.
                    if (imgPath.IndexOf(":\\") < 1 && imgPath.IndexOf("\\\\") < 0)
                    {
                        newimgPath = _configuration.InboxDirectory + "\\" + imgPath;
                    }
                    else
                    {
                        newimgPath = imgPath;
                    }
                    Gateways.HPDS.MoveFile(newimgPath, _configuration.ExceptionDirectory + "\\" + Path.GetFileName(newimgPath)); 
                }
                HandleException(exc, newPath);
			}
		}

		/// <summary>
		/// Parses the control file, sends the message, then files the control file and its images
		/// by outcome and writes an XML record of the result.
		/// </summary>
		private static void ReadFile(string path)
		{
			MatchCollection mcol;
			string strRes;
            objCtl = new GatewayObject();
			mcol = ReadHPDSControlFile(path);
			//iterate through the matches
			if  (mcol.Count > 0)
			{
				foreach ( Match mitem in mcol ) 
				{
					GroupCollection groups = mitem.Groups;
					// Header and value are both uppercased, so every stored value, file names and
					// subject included, is uppercase from here on.
					AssignHPDSObject(groups["ParamHeader"].Value.ToUpper() + "|" + 
						groups["ParamValue"].Value.ToUpper());
				}
			}
			
			//Send fax or attachment
			strRes = SendFax();
			
            // Only the literal UNAUTHORIZED result from SendFax goes to the unauthorized folder;
            // any other result string takes the completion path.
            if (strRes.Equals("UNAUTHORIZED"))
            {
                string newPath = string.Empty;
                // Files are grouped in a subfolder named by the current date in yyyyMMdd form,
                // created before any move.
                string unauthorisedDir = _configuration.UnauthorisedDirectory + "\\" + DateTime.Now.ToString("yyyyMMdd");
                Gateways.HPDS.CreateWorkDirectory(unauthorisedDir);
                Gateways.HPDS.MoveFile(path, unauthorisedDir + "\\" + Path.GetFileName(path));
                for (int i = 0; i < objCtl.FileName.Count; i++)
                {
                    string imgPath = objCtl.FileName[i].ToString();
                    string newimgPath = string.Empty;
                    if (imgPath.IndexOf(":\\") < 1 && imgPath.IndexOf("\\\\") < 0)
                    {
                        newimgPath = _configuration.InboxDirectory + "\\" + imgPath;
                    }
                    else
                    {
                        newimgPath = imgPath.TrimEnd(_configuration.InputFileType.ToCharArray());
                    }
                    // newPath ends as the destination of the last image moved, and the XML record
                    // is named after it.
                    newPath = Gateways.HPDS.MoveFile(newimgPath, unauthorisedDir + "\\" + Path.GetFileName(newimgPath));                    
                }                
                HandleException(new Exception("Authentication Error: Invalid user or password"), newPath);
            }
            else
            {
                string newPath = string.Empty;
                string completedir = _configuration.CompleteDirectory + "\\" + DateTime.Now.ToString("yyyyMMdd");
                Gateways.HPDS.CreateWorkDirectory(completedir);
                Gateways.HPDS.MoveFile(path, completedir + "\\" + Path.GetFileName(path));
                for (int i = 0; i < objCtl.FileName.Count; i++)
                {
                    string newimgPath = string.Empty;
                    string imgPath = objCtl.FileName[i].ToString();
                    if (imgPath.IndexOf(":\\") < 1 && imgPath.IndexOf("\\\\") < 0)
                    {
                        newimgPath = _configuration.InboxDirectory + "\\" + imgPath;
                    }
                    else
                    {
                        newimgPath = imgPath.TrimEnd(_configuration.InputFileType.ToCharArray());
                    }
                    newPath = Gateways.HPDS.MoveFile(newimgPath, completedir + "\\" + Path.GetFileName(newimgPath));
                }
                // Success is recorded through the same XML writer as errors, with the service's
                // result in the message text.
                HandleException(new Exception("Message create success: " + strRes), newPath);
            }
		}

		/// <summary>
		/// Maps one "HEADER|VALUE" pair onto objCtl; headers not listed in the switch are ignored.
		/// </summary>
		private static void AssignHPDSObject(string hpdsVal)
		{
			string[] hpdsVals = hpdsVal.Split(new char[] { '|' });
			switch(hpdsVals[0].ToUpper())
			{
				case "USERNAME":
					objCtl.UserName = hpdsVals[1].Trim();
					break;
				case "DIAL":
					AssignAddress(hpdsVals[1].Trim());
					break;
				case "BILLBACK":
					objCtl.BillingCode = hpdsVals[1].Trim();
					break;
				case "FILENAME":
                    // A value with a drive colon keeps only its last backslash segment as the
                    // name, e.g. C:\SCANS\DOC.TIF is stored as DOC.TIF, while the bytes are still
                    // read from the full path.
                    if (hpdsVals[1].IndexOf(":") > 0)
                    {
                        string[] imgArr = hpdsVals[1].Split(new char[] { '\\' });
                        objCtl.FileName.Add(imgArr.GetValue(imgArr.Length - 1).ToString().Trim());
                    }
                    else
                    {
					    objCtl.FileName.Add(hpdsVals[1].Trim());
                    }
					// The four per-file lists get one entry per FILENAME line, so their indexes
					// stay aligned for SendFax.
					objCtl.IsDocMerge.Add(false); //always file merge:: true = html body ::false - attachment
					objCtl.DocPath.Add(string.Empty);
					// A missing image throws from ConvertFileToByte and aborts the whole parse.
					objCtl.DataBinary.Add(ConvertFileToByte(hpdsVals[1]));
					break;
				case "REQ-ID":
					objCtl.TrackingKey = hpdsVals[1].Trim();
					break;
				case "DESCRIPTION":
					objCtl.Subject = hpdsVals[1].Trim();
					break;
                case "SCANNERNAME":
                    _ScannerName = string.Empty;
                    _ScannerName = hpdsVals[1].Trim();
                    break;
                case "SCANNERHOSTNAME":
                    _ScannerHostname = string.Empty;
                    _ScannerHostname = hpdsVals[1].Trim();
                    break;
                case "COVERPAGENAME":
                    objCtl.CoverPageName = hpdsVals[1].Trim();
                    break;
                case "NOCOVER":
                    // Only the header matters here; the value after NOCOVER is not read.
                    objCtl.NoCover = true;
                    break;
			}
		}

		/// <summary>
		/// Each DIAL line adds one entry to RecipientAddress, IsRaw and IsEmail, keeping the three
		/// lists the same length.
		/// </summary>
		private static void AssignAddress(string addr)
		{
            objCtl.RecipientAddress.Add(addr);
            objCtl.IsRaw.Add(_configuration.IsRaw);	 
			// A value shaped like user@domain, with a domain of dotted labels or a bracketed
			// numeric address, is flagged as e-mail; anything else, such as a digit string, is
			// flagged as not e-mail.
			if (IsEmail(addr))
			{
                objCtl.IsEmail.Add(true);
			}
			else
			{
                objCtl.IsEmail.Add(false);
			}
		}

		private static bool IsEmail(string addr)
		{
			// Returns true if the specified input string is an e-mail message address.
			return Regex.IsMatch(addr, @"^([\w-\.]+)@((\[[0-9]{1,3}" + @"\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([\w-]+\.)+))([a-zA-Z]{2,4}|[0-9]{1,3})(\]?)$");
		}

        private static string StripFileMask(string filepath)
        {
            // Returns the text before the first comma, e.g. "A.TIF,MASK" gives "A.TIF"; a path
            // that starts with a comma gives an empty string.
            return Regex.Match(filepath, @"^(?<file>[^,]+)").Value;            
        }

        private static MatchCollection ReadHPDSControlFile(string filepath)
        {
            MatchCollection mcol = null;
            // Reads the whole control file and logs it before matching.
            using (StreamReader sr = new StreamReader(filepath))
            {
                String strFile = sr.ReadToEnd();
                log.Debug(strFile);
                // Each line of the form ##HEADER value gives one match: the header is word
                // characters and hyphens, one whitespace character follows, and the value runs to
                // the end of that line because '.' stops at a line feed. For "##REQ-ID 77" the
                // header is REQ-ID and the value 77.
                Regex rx = new Regex("##(?<ParamHeader>([\\w-]*))\\s(?<ParamValue>(\\d*\\w*\\p{S}*\\.*\\w*\\d*.*))",
                    RegexOptions.IgnoreCase | RegexOptions.Multiline);
                mcol = rx.Matches(strFile);
            }
            return mcol;
        }

        private static byte[] ConvertFileToByte(string filename)
        {
            byte[] fileContent = null;
            // Relative names are resolved against the inbox with the same rule as the file moves
            // in GWHPDS.
            if (filename.IndexOf(":\\") < 1 &&  filename.IndexOf("\\\\") < 0)
            {
                filename = _configuration.InboxDirectory + "\\" + filename.Trim();
            }
            try
            {
                if (System.IO.File.Exists(filename.Trim()))
                {
                    using (System.IO.FileStream fileStream =
                        new System.IO.FileStream(filename.Trim(), System.IO.FileMode.Open, System.IO.FileAccess.Read))
                    {
                        System.IO.BinaryReader binaryReader = new System.IO.BinaryReader(fileStream);
                        // Convert.ToInt32 throws OverflowException for a file longer than
                        // int.MaxValue bytes.
                        int byteLength = Convert.ToInt32(fileStream.Length);
                        fileContent = binaryReader.ReadBytes(byteLength);
                        binaryReader.Close();
                    }
                }
                else
                {
                    throw new Exception("Invalid file. Does not exist: " + filename);
                }                
            }
            catch(Exception ex)
            {
                throw ex;	
            }
            return fileContent;
        }

		private static bool IsFileAllowed(string ext)
		{
			bool ret = false;
			// The dot is removed and the compare ignores case, so ".tif" matches an InputFileType
			// of TIF; an empty InputFileType allows every extension.
			string imgext = ext.Replace(".", "");
			if (string.IsNullOrEmpty(_configuration.InputFileType))
			{
				ret = true;
			}
			else
			{
				if (imgext.Trim().ToUpper().Equals(_configuration.InputFileType.ToUpper()))
				{
					ret = true;
				}
			}
			return ret;
		}

		/// <summary>
		/// Authenticates first, converts objCtl's lists into the arrays SendMessage takes, and,
		/// when authorized, uploads each attachment before sending the message.
		/// </summary>
		private static string SendFax()
		{
			string strResult = string.Empty;
			long authResult = ValidateControlFileUser();

			string[] _RecipientName = new string[0];
			string[] _RecipientCompany = new string[0];
			string[] _RecipientAddress = new string[0];
			string[] _filename = new string[0];
			object[] _dataBinary = new object[0];
			bool[] _isDocMerge = new bool[0];
            bool[] _isRaw = new bool[0];
			string[] _DocPath = new string[0];
			string[] trackValues = new string[1];
			trackValues[0] = objCtl.TrackingKey;
			bool[] _isEmail = new bool[0];
            bool[] _isMSFNotification = new bool[0];
            bool[] _isMSSNotification = new bool[0];
			string[] _Notification = new string[0];

			if (objCtl.RecipientAddress.Count > 0)
			{
				_RecipientAddress = new string[objCtl.RecipientAddress.Count];
                objCtl.RecipientAddress.CopyTo(_RecipientAddress);
			}

			// Per-recipient lists are padded with empty entries up to the number of recipients,
			// e.g. two DIAL lines and no names give two empty names; a longer list gives a
			// negative count and is left as it is.
			if (objCtl.RecipientCompany.Count != objCtl.RecipientAddress.Count)
			{
				int missingCompanies = objCtl.RecipientAddress.Count - objCtl.RecipientCompany.Count;
				for(int i = 0; i < missingCompanies; i++)
				{
                    objCtl.RecipientCompany.Add(string.Empty);
				}
				_RecipientCompany = new string[objCtl.RecipientCompany.Count];
                objCtl.RecipientCompany.CopyTo(_RecipientCompany);
			}
			else
			{
				_RecipientCompany = new string[objCtl.RecipientCompany.Count];
                objCtl.RecipientCompany.CopyTo(_RecipientCompany);
			}

			if (objCtl.RecipientName.Count != objCtl.RecipientAddress.Count)
			{
				int missingNames = objCtl.RecipientAddress.Count - objCtl.RecipientName.Count;
				for(int i = 0; i < missingNames; i++)
				{
                    objCtl.RecipientName.Add(string.Empty);
				}
				_RecipientName = new string[objCtl.RecipientName.Count];
                objCtl.RecipientName.CopyTo(_RecipientName);
			}
			else
			{
				_RecipientName = new string[objCtl.RecipientName.Count];
                objCtl.RecipientName.CopyTo(_RecipientName);
			}

            // The two notification flag lists are padded with false in the same way.
            if (objCtl.MSFNotification.Count != objCtl.RecipientAddress.Count)
            {
                int missingMSF = objCtl.RecipientAddress.Count - objCtl.MSFNotification.Count;
                for (int i = 0; i < missingMSF; i++)
                {
                    objCtl.MSFNotification.Add(false);
                }
                _isMSFNotification = new bool[objCtl.MSFNotification.Count];
                objCtl.MSFNotification.CopyTo(_isMSFNotification);
            }
            else
            {
                _isMSFNotification = new bool[objCtl.MSFNotification.Count];
                objCtl.MSFNotification.CopyTo(_isMSFNotification);
            }

            if (objCtl.MSSNotification.Count != objCtl.RecipientAddress.Count)
            {
                int missingMSS = objCtl.RecipientAddress.Count - objCtl.MSSNotification.Count;
                for (int i = 0; i < missingMSS; i++)
                {
                    objCtl.MSSNotification.Add(false);
                }
                _isMSSNotification = new bool[objCtl.MSSNotification.Count];
                objCtl.MSSNotification.CopyTo(_isMSSNotification);
            }
            else
            {
                _isMSSNotification = new bool[objCtl.MSSNotification.Count];
                objCtl.MSSNotification.CopyTo(_isMSSNotification);
            }

			if (objCtl.Notification.Count != objCtl.RecipientAddress.Count)
			{
				int missingNotifications = objCtl.RecipientAddress.Count - objCtl.Notification.Count;
				for(int i = 0; i < missingNotifications; i++)
				{
                    objCtl.Notification.Add(string.Empty);
				}
				_Notification = new string[objCtl.Notification.Count];
                objCtl.Notification.CopyTo(_Notification);
			}
			else
			{
				_Notification = new string[objCtl.Notification.Count];
                objCtl.Notification.CopyTo(_Notification);
			}

            // Per-file arrays stay zero length when there is no FILENAME line; since each FILENAME
            // appends to all four lists, their indexes match.
            if (objCtl.FileName.Count > 0)
            {
                _filename = new string[objCtl.FileName.Count];
                objCtl.FileName.CopyTo(_filename);
            }

            if (objCtl.DataBinary.Count > 0)
            {
                _dataBinary = new object[objCtl.DataBinary.Count];
                objCtl.DataBinary.CopyTo(_dataBinary);
            }

            if (objCtl.IsDocMerge.Count > 0)
            {
                _isDocMerge = new bool[objCtl.IsDocMerge.Count];
                objCtl.IsDocMerge.CopyTo(_isDocMerge);
            }

            if (objCtl.DocPath.Count > 0)
            {
                _DocPath = new string[objCtl.DocPath.Count];
                objCtl.DocPath.CopyTo(_DocPath);
            }

            if (objCtl.IsEmail.Count > 0)
			{
				_isEmail = new bool[objCtl.IsEmail.Count];
                objCtl.IsEmail.CopyTo(_isEmail);
			}

            if (objCtl.IsRaw.Count > 0)
            {
                _isRaw = new bool[objCtl.IsRaw.Count];
                objCtl.IsRaw.CopyTo(_isRaw);
            }
			// The UNAUTHORIZED branch neither sends nor calls CloseWCFConnection, so the channel
			// opened during authentication stays open for the next call to reuse.
			if (authResult < 3)
			{
				//User does not have sufficient privileges. Has Demo, Basic, or Premium privilege(s).
				strResult = "UNAUTHORIZED";
			}
			else
			{
                // Thrown only for authorized users; GWHPDS catches it and moves the files to the
                // exception folder.
                if (objCtl.RecipientAddress.Count < 1)
                {
                    throw new Exception("Invalid recipient address. Must contain more that one address.");
                }
                // Normally reuses the channel that ValidateControlFileUser opened; if it cannot be
                // opened nothing is sent and the result stays empty.
                if (OpenWCFConnection())
                {                    
                    log.Debug("begin streaming attachment to server.");
                    for (int i = 0; i < _isDocMerge.Length; i++)
                    {
                        if (!_isDocMerge[i])  //MUST be set to false because consumer's not using IsDocMerge
                        {
                            // Data is sent in chunks of at most 16384 bytes after announcing the
                            // total, e.g. 40000 bytes go as 16384, 16384 and 7232.
                            byte[] byteArray = _dataBinary[i] as Byte[];
                            int offset = 0;
                            int bytesRemaining = byteArray.Length;
                            byte[] buffer = new byte[16384];
                            int bytesToCopy;
                            theClient.UploadAttBegin(bytesRemaining);
                            while (0 < (bytesToCopy = Math.Min(buffer.Length, bytesRemaining)))
                            {
                                System.Buffer.BlockCopy(byteArray, offset, buffer, 0, bytesToCopy);
                                theClient.UploadAtt(buffer, bytesToCopy);
                                offset += bytesToCopy;
                                bytesRemaining -= bytesToCopy;
                            }
                            theClient.UploadAttEnd();
                            _dataBinary[i] = new byte[1]; //to reduce transfer O/H and per request attachment too
                        }
                    }
                    log.Debug("complete streaming attachment to server. begin sending...");
                    // Called only after every upload has ended; the authentication result goes as
                    // text, and both notification switches take InclSenderNotification.
                    strResult = theClient.SendMessage(
                    authResult.ToString(),
                    objCtl.SenderName,
                    objCtl.SenderCompany,
                    objCtl.Subject,
                    objCtl.Notes,
                    objCtl.BillingCode,
                    String.Empty,
                    objCtl.Priority,
                    false,
                    _configuration.InclSenderNotification,
                    _configuration.InclSenderNotification,
                    _configuration.InclSenderCoverPage,
                    new string[] { "Tracking Key" },
                    trackValues,
                    _RecipientName,
                    _RecipientCompany,
                    _RecipientAddress,
                    _isRaw,
                    _isEmail,
                    _Notification,
                    _isMSFNotification,
                    _isMSSNotification,
                    _filename,
                    _DocPath,
                    _dataBinary,
                    _isDocMerge);
                }
                log.Debug("msg sent: " + strResult); 
                // Closing after each send makes the next file open a fresh channel.
                CloseWCFConnection();
			}
			return strResult;
		}	

        /// <summary>
        /// Returns the service's authentication level for the control file's user, falling back to
        /// DefaultUsername when anonymous use is allowed.
        /// </summary>
        private static long ValidateControlFileUser()
        {
            // Stays -1 when the channel cannot open, when authentication throws (logged only), or
            // when the username is blank and anonymous use is off.
            long authResult = -1;
            string strUser = objCtl.UserName;
            if (OpenWCFConnection())
            {
                try
                {
                    //First test if HP20 username is blank
                    if (string.IsNullOrEmpty(objCtl.UserName))
                    {
                        if (_configuration.AllowAnonymousUser)
                        {
                            strUser = _configuration.DefaultUsername;
                            authResult = theClient.AuthenticateGateway((long)FAXREST.FERPA_LOGIN_TYPE.TYPE_MSG_GATEWAY, strUser);
                        }
                    }
                    else
                    {
                        //Test user
                        if (!string.IsNullOrEmpty(_configuration.UsernamePrefix))
                        {
                            // StartsWith here is case-sensitive and the username was uppercased by
                            // ReadFile, so the prefix only matches if it is configured in
                            // uppercase, e.g. DOM\USER1 becomes USER1.
                            if (strUser.StartsWith(_configuration.UsernamePrefix))
                            {
                                strUser = strUser.Remove(0, _configuration.UsernamePrefix.Length);
                            }
                        }
                        // Either of the two guest names is replaced by the SCANNERNAME value
                        // parsed from the control file.
                        if (strUser.ToUpper().Equals("HP_SCANNER-GUEST") || strUser.ToUpper().Equals("GUEST"))
                        {
                            strUser = _ScannerName;
                        }                        
                        //try to authenticate agent
                        authResult = theClient.AuthenticateGateway((long)FAXREST.FERPA_LOGIN_TYPE.TYPE_MSG_GATEWAY, strUser);
                        // A level below 3 for the named user is retried once with DefaultUsername,
                        // and that second result is returned.
                        if (authResult < 3 && _configuration.AllowAnonymousUser)
                        {
                            strUser = _configuration.DefaultUsername;
                            authResult = theClient.AuthenticateGateway((long)FAXREST.FERPA_LOGIN_TYPE.TYPE_MSG_GATEWAY, strUser);
                            log.Info("allow anonymous authentication triggered.");
                        }
                    }
                }
                catch (Exception exc)
                {
                    log.Error("User validation error: " + exc.Message);
                }                
            }
            return authResult;
        }

        /// <summary>
        /// Writes an fException record as XML to the given path plus ".xml", e.g. ...\DOC.TIF gives
        /// ...\DOC.TIF.xml; an existing file of that name is overwritten.
        /// </summary>
        private static void HandleException(Exception ex, string path)
        {
            fException exc = new fException();         
            exc.ErrorInfo = ex.Message;
            exc.ExtendedInfo = ex.ToString();
			
			string filePath = string.Format("{0}.xml", path);
            
			XmlSerializer ser = new XmlSerializer(typeof(fException));
            StreamWriter writer = new StreamWriter(filePath);
            ser.Serialize(writer, exc);
            writer.Flush(); 
            writer.Close();			
        }

        /// <summary>
        /// Returns true only when the shared channel ends in the Opened state; an opened channel is
        /// reused, any other state is torn down and rebuilt under the lock.
        /// </summary>
        private static bool OpenWCFConnection()
        {
            bool bResult = false;
            lock (wcfObj)
            {
                if (theClient == null || theClient.State != CommunicationState.Opened)
                {
                    if (theClient != null) { log.DebugFormat("connection state: {0} - {1}", theClient.State.ToString(), System.DateTime.Now.ToString()); }
                    CloseWCFConnection();
                    try
                    {
                        // https uses a custom binding, net.tcp a NetTcpBinding, and any other
                        // scheme a WSHttpBinding; all three use reliable sessions and three-minute
                        // timeouts.
                        if (!_configuration.FXServer.StartsWith("https:", StringComparison.CurrentCultureIgnoreCase))
                        {
                            if (!_configuration.FXServer.StartsWith("net.tcp:", StringComparison.CurrentCultureIgnoreCase))
                            {
                                binding = new System.ServiceModel.WSHttpBinding(SecurityMode.None, true);
                                binding.CloseTimeout = TimeSpan.FromMinutes(3);
                                binding.OpenTimeout = TimeSpan.FromMinutes(3);
                                binding.SendTimeout = TimeSpan.FromMinutes(3);
                                binding.ReceiveTimeout = TimeSpan.FromMinutes(3);
                                binding.ReliableSession.Ordered = true;
                                binding.Security.Transport.ClientCredentialType = System.ServiceModel.HttpClientCredentialType.None;
                                theFactory = new ChannelFactory<wfDispatcherChannel>(binding, endPoint);
                            }
                            else
                            {
                                //support net.tcp protocol
                                System.ServiceModel.NetTcpBinding netTCPBinding = new System.ServiceModel.NetTcpBinding(SecurityMode.None, true);
                                netTCPBinding.SendTimeout = TimeSpan.FromMinutes(3);
                                netTCPBinding.ReceiveTimeout = TimeSpan.FromMinutes(3);
                                netTCPBinding.OpenTimeout = TimeSpan.FromMinutes(3);
                                netTCPBinding.CloseTimeout = TimeSpan.FromMinutes(3);
                                netTCPBinding.ReliableSession.Ordered = true;
                                netTCPBinding.Security.Transport.ClientCredentialType = System.ServiceModel.TcpClientCredentialType.None;
                                theFactory = new ChannelFactory<wfDispatcherChannel>(netTCPBinding, endPoint);
                            }
                        }
                        else
                        {
                            System.ServiceModel.Channels.CustomBinding httpsBinding = new System.ServiceModel.Channels.CustomBinding();
                            httpsBinding.ReceiveTimeout = TimeSpan.FromMinutes(3);
                            httpsBinding.SendTimeout = TimeSpan.FromMinutes(3);
                            httpsBinding.OpenTimeout = TimeSpan.FromMinutes(3);
                            httpsBinding.CloseTimeout = TimeSpan.FromMinutes(3);
                            httpsBinding.Elements.Add(new System.ServiceModel.Channels.TextMessageEncodingBindingElement());
                            // The transport element is added last, as a WCF custom binding needs
                            // its transport at the bottom of the stack.
                            httpsBinding.Elements.Add(new System.ServiceModel.Channels.ReliableSessionBindingElement());
                            System.ServiceModel.Channels.HttpsTransportBindingElement httpsTransport = new System.ServiceModel.Channels.HttpsTransportBindingElement();
                            httpsTransport.AuthenticationScheme = System.Net.AuthenticationSchemes.Anonymous;
                            httpsBinding.Elements.Add(httpsTransport);
                            theFactory = new ChannelFactory<wfDispatcherChannel>(httpsBinding, endPoint);
                        }
                        // Any error while creating or opening the channel is logged and reported
                        // as false.
                        theClient = theFactory.CreateChannel();
                        theClient.Open();
                        log.DebugFormat("connection is open: {0} | state: {1}", endPoint.Uri.AbsoluteUri, theClient.State.ToString());
                    }
                    catch (Exception ex)
                    {
                        log.Error("open conn error: " + ex.Message);
                        //Any other exception write to the log file;
                        bResult = false;
                        return bResult;
                    }
                }
                else { bResult = true; }
            }
            return theClient == null ? false : theClient.State == CommunicationState.Opened;
        }
        
        private static void CloseWCFConnection()
        {
            // A channel that is not in the Opened state is dropped without Close; setting both
            // fields to null makes the next open rebuild the factory.
            if (theClient != null)
            {
                try
                {
                    if (theClient.State == CommunicationState.Opened) { theClient.Close(); }
                }
                catch(Exception ex) { log.Error("closing connection error: " + ex.Message); }
                theClient = null;
            }
            if (theFactory != null)
            {
                try { theFactory.Close(); }
                catch (Exception ex) { log.Error("factory closing error: " + ex.Message); }
                theFactory = null;
            }
        }

        private static bool ValidateRemoteCertificate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors policyError)
        {
            // Accepts the certificate only when the SSL check found no policy errors at all.
            return policyError == SslPolicyErrors.None;
        }
	}
}
