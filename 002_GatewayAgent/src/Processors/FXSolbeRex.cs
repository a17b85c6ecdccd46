/*
 * Takes one gateway input file that carries embedded control codes, pulls the codes out, and
 * submits the remaining content as a fax or email job through the WelsaRix SDK. GWSolbeRex stores
 * the configuration and endpoint in static fields. ParseEmCodes then detects the codes, writes a
 * stripped copy beside the input, and hands the code text to ProcessEmCodes, which splits it into
 * a list. StripCodes turns that list into SDK recipients and properties, authenticating the user
 * through a WCF channel that OpenWCFConnection builds from the server URL scheme. At the end the
 * input and its copy are moved to a dated complete folder, an unauthorised folder or an exception
 * folder, and HandleException writes an XML report next to the moved input.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Net;
using System.Threading;
using System.Xml.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Net.Security;
using log4net;
using GatewayAgent.Gateways;
using GatewayAgent.FXDIS;
using WelsaRix.SDK;

namespace GatewayAgent.Processors
{
	public static class FXSolbeRex
	{
		private static ILog log = LogManager.GetLogger(typeof(FXSolbeRex));
		/// <summary>
		/// All state here is static and shared, and each call to GWSolbeRex replaces
		/// configuration and endPoint for every user of this class.
		/// </summary>
		private static fConfig configuration = new fConfig();
		/// <summary>
		/// Default binding. OpenWCFConnection replaces it with a freshly configured instance for
		/// plain HTTP URLs, while the HTTPS and net.tcp paths build their own bindings and do not
		/// use it.
		/// </summary>
		private static WSHttpBinding binding = new WSHttpBinding(SecurityMode.None, true);
        /// <summary>
        /// Lock object that serialises checking and rebuilding theClient and theFactory in
        /// OpenWCFConnection.
        /// </summary>
        private static object wcfObj = new object();

		/// <summary>
		/// Set from config.FXServer on every GWSolbeRex call, before any channel is built, and read
		/// by OpenWCFConnection when it creates a factory.
		/// </summary>
		private static EndpointAddress endPoint;
		/// <summary>
		/// Cached WCF channel, reused for as long as its state is Opened. CloseWCFConnection sets
		/// it to null.
		/// </summary>
		private static wfDispatcherChannel theClient;
		private static ChannelFactory<wfDispatcherChannel> theFactory;
        /// <summary>
        /// Replaced with a new SDK sender at the start of every StripCodes call, so tracking
        /// properties, recipients and documents from an earlier file do not carry over.
        /// </summary>
        private static WelsaRix.SDK.SendFax fax;

		/// <summary>
		/// Entry point for one file. An exception escaping ParseEmCodes moves the input into
		/// ExceptionDirectory and writes an XML report there. The path is joined by plain
		/// concatenation, so ExceptionDirectory must end with a path separator.
		/// </summary>
		public static void GWSolbeRex(string emFilePath, fConfig config)
		{
            // Registers the certificate check on the process-wide ServicePointManager, so it
            // applies to HTTPS calls made through that stack from then on, not only to this file.
            ServicePointManager.ServerCertificateValidationCallback +=
                new RemoteCertificateValidationCallback(ValidateRemoteCertificate);

            try
            {
                configuration = config;
                endPoint = new EndpointAddress(config.FXServer);

                ParseEmCodes(emFilePath);
            }
            catch (Exception ex)
            {
                log.Error(ex);
                string newFileName = SolbeRex.MoveFile(emFilePath, configuration.ExceptionDirectory + Path.GetFileName(emFilePath));

                HandleException(ex, newFileName);
            }
		}

		/// <summary>
		/// Reads the whole file as text in the system default encoding, finds the control codes,
		/// writes a copy with the codes removed (or reuses the file), and sends it. The sending
		/// stage moves the files and writes a report for each outcome itself. Only failures in
		/// reading, stripping or code splitting reach the caller, rethrown with the original
		/// exception's inner exception.
		/// </summary>
		private static void ParseEmCodes(string path)
		{
            // Character index of the configured binary marker in the text. It stays 0 when no
            // marker is configured and becomes -1 when the marker is not found; the binary branch
            // treats both as no marker.
            int binaryStartIdx = 0;
            bool containSolbeRex = false;

			string codes = string.Empty;

            string strFile = string.Empty;

            FileInfo fi = new FileInfo(path);
            
            Encoding enc;

            // Matches from the first ^[ to the last ^] within one line. Because '.' does not cross
            // line breaks, codes spread over several lines are found only by the retry with line
            // breaks removed.
            string embeddedCodePattern = @"\^\[.*\^]";
            string comEscapeCodePattern = @"\x1B\[.+\x1B\]";

            log.Info("Start parsing em files. " + path);

            Regex rx;

			try
			{
                using (StreamReader streamReader = new StreamReader(path, System.Text.Encoding.Default))
                {
                    strFile = streamReader.ReadToEnd();
                    // The reader detects byte order marks, so the encoding it ends with can differ
                    // from Encoding.Default. It is used later to measure the byte length of the
                    // codes.
                    enc = streamReader.CurrentEncoding;

                    log.Debug("Current file encoding: " + enc.ToString());

                    rx = new Regex(embeddedCodePattern, RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant);

                    // First attempt takes only the first ^[...^] match. Otherwise every ESC[ ...
                    // ESC] block is concatenated in order of appearance into one codes string.
                    if (rx.IsMatch(strFile))
                    {
                        codes = rx.Match(strFile).Value;
                    }
                    else
                    {
                        rx = new Regex(comEscapeCodePattern, RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant);

                        foreach (Match m in rx.Matches(strFile))
                        {
                            codes += m.Value;
                        }
                    }

                    // Last attempt, for caret codes that wrap across lines: match on a copy with
                    // Environment.NewLine removed. The matched text may then not occur in strFile
                    // as it stands, which is why the stripping step falls back to index searches.
                    if(string.IsNullOrEmpty(codes))
                    {
                        rx = new Regex(embeddedCodePattern, RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant);
                        string tmpStr = strFile.Replace(Environment.NewLine, string.Empty);

                        if (rx.IsMatch(tmpStr))
                        {
                            codes = rx.Match(tmpStr).Value;
                        }
                    }

                    if (!string.IsNullOrEmpty(codes))
                    {
                        log.Debug("Contain embedded codes");
                        containSolbeRex = true;

                        // The marker is looked up only when codes were found.
                        if(!string.IsNullOrEmpty(configuration.BinaryDataStartIndex))
                        {
                            binaryStartIdx = strFile.IndexOf(configuration.BinaryDataStartIndex);
                        }
                    }
                    else
                    {
                        log.Debug("No embedded codes found.");
                        containSolbeRex = false;
                    }
                }
			}
			catch (Exception ex)
			{
				log.Error("ParseEmcodesErr 45: " + ex.Message);
				throw new Exception("ParseEmcodesErr 45: " + ex.Message, ex.InnerException);
			}

            if (containSolbeRex)
            {
                string ext = fi.Extension;

                if(!string.IsNullOrEmpty(configuration.InputFileType))
                {
                    ext = string.Format(".{0}", configuration.InputFileType);

                    log.Debug("Swap file extension with input file type: " + ext);
                }

                // The temp copy name is the full original name plus '...xxx' and the extension.
                // For example, C:\in\a.txt with InputFileType pdf gives C:\in\a.txt...xxx.pdf. The
                // backslash separator is hard-coded.
                string tmpFile = string.Format(@"{0}\{1}{2}{3}", fi.DirectoryName, fi.Name, "...xxx", ext);
                log.Info("New file name: " + tmpFile);

                ArrayList emCodes;

                try
                {
                    // A stripped copy is written unless codes are kept in the output and the
                    // marker is at most one character long. In that case the original file is sent
                    // unchanged.
                    if(!configuration.IsPreserveCodesInOutput || configuration.BinaryDataStartIndex.Length > 1)
                    {
                        if (!configuration.IsInputFileBinary)
                        {
                            log.Debug("Start stripping non binary content...");

                            using (StreamWriter strW = new StreamWriter(tmpFile, false, System.Text.Encoding.Default))
                            {
                                string tmpStr = string.Empty;

                                // Case-insensitive search for the exact detected text. It returns
                                // -1 when the codes came from the newline-free copy or were
                                // concatenated from separate escape blocks.
                                int startIdx = strFile.IndexOf(codes, StringComparison.InvariantCultureIgnoreCase);

                                if (startIdx != -1)
                                {
                                    tmpStr = strFile.Remove(startIdx, codes.Length); //Not always begin
                                    // Turns each lone LF into CRLF. The lookbehind leaves existing
                                    // CRLF pairs alone.
                                    tmpStr = Regex.Replace(tmpStr, @"(?<!\r)\n", "\r\n");
                                }
                                else
                                {
                                    int openCodeIdx = strFile.IndexOf("^[", StringComparison.InvariantCultureIgnoreCase);
                                    int closeCodeIdx = strFile.LastIndexOf("^]", StringComparison.InvariantCultureIgnoreCase);

                                    if (openCodeIdx != -1 && closeCodeIdx != -1)
                                    {
                                        // Cuts from the first ^[ through the last ^]; the +2
                                        // covers the two closing characters. For example, open at
                                        // 5 and close at 30 removes 27 characters, positions 5 to
                                        // 31, including any text between separate code blocks.
                                        strFile = strFile.Remove(openCodeIdx, closeCodeIdx - openCodeIdx + 2);
                                    }
                                    else
                                    {
                                        // Runs once per match of rx in the text as it was before
                                        // any removal, and each pass cuts the first remaining ESC[
                                        // ... ESC] span. rx holds whichever pattern detection last
                                        // assigned.
                                        foreach (Match m in rx.Matches(strFile))
                                        {
                                            int openEscape = strFile.IndexOf("\x1B[");
                                            int closeEscape = strFile.IndexOf("\x1B]");

                                            strFile = strFile.Remove(openEscape, closeEscape - openEscape + 2);
                                        }
                                    }

                                    tmpStr = Regex.Replace(strFile, @"(?<!\r)\n", "\r\n");
                                }

                                // TrimStart(null) removes leading whitespace, such as blank lines
                                // left where the codes were.
                                strW.Write(tmpStr.TrimStart(null));
                            }
                        }
                        else
                        {
                            int charLen = 0;

                            log.Debug("Start stripping binary content...");

                            using (BinaryReader binReader = new BinaryReader(fi.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                            {
                                // Reads the whole file in one call. Convert.ToInt32 throws
                                // OverflowException for a length above int.MaxValue.
                                byte[] buffer = binReader.ReadBytes(Convert.ToInt32(fi.Length));

                                // With no marker configured (index 0) or found (-1), the cut
                                // point is the byte length of the codes in the file's encoding.
                                // This assumes the codes sit at the very start of the file.
                                if (binaryStartIdx <= 0)
                                {
                                    charLen = enc.GetBytes(codes).Length;
                                }
                                else
                                {
                                    // The marker's position is a character index from the decoded
                                    // text, used here as a byte offset.
                                    charLen = binaryStartIdx;
                                }

                                FileStream fileStream = new FileStream(tmpFile, FileMode.Create, FileAccess.Write);
                                using (BinaryWriter tmpBinWriter = new BinaryWriter(fileStream))
                                {
                                    for (int i = charLen; i < buffer.Length; i++)
                                    {
                                        // Drops a CR or LF byte (13 or 10) only in the first two
                                        // positions after the cut, so a line break right after the
                                        // codes disappears. For example, charLen 20 with bytes 20
                                        // and 21 being CR and LF starts the output at byte 22;
                                        // later CR/LF bytes are copied.
                                        if (i == charLen || i == (charLen + 1))
                                        {
                                            if (!buffer[i].ToString().Equals("13") && !buffer[i].ToString().Equals("10"))
                                            {
                                                tmpBinWriter.Write(buffer[i]);
                                            }
                                        }
                                        else
                                        {
                                            tmpBinWriter.Write(buffer[i]);
                                        }
                                    }
                                }

                                fileStream.Close();
                                fileStream.Dispose();
                            }
                        }
                    }
                    else
                    {
                        // No copy is made; the original file itself becomes the attachment.
                        tmpFile = fi.FullName;
                    }
                }
                catch (Exception ex)
                {
                    log.Error("ProcessEmcodesErr 98: " + ex.Message);
                    throw new Exception("ProcessEmcodesErr 98: " + ex.Message, ex.InnerException);
                }

                // Runs outside the surrounding try blocks, so a failure here reaches the handler
                // in GWSolbeRex, which moves only the input file.
                emCodes = ProcessEmCodes(codes, tmpFile);

                try
                {
                    string strMsgId = StripCodes(emCodes, tmpFile, Path.GetFileName(tmpFile));

                    // Completed files go into a subfolder of CompleteDirectory named by the
                    // current date in yyyyMMdd form, created before the moves.
                    string newDir = configuration.CompleteDirectory + "\\" + DateTime.Now.ToString("yyyyMMdd");
                    SolbeRex.CreateWorkDirectory(newDir);

                    SolbeRex.MoveFile(tmpFile, newDir + "\\" + Path.GetFileName(tmpFile));
                    string newPath = SolbeRex.MoveFile(path, newDir + "\\" + Path.GetFileName(path));

                    // Success is reported through the same XML writer as errors, with the message
                    // id in the message text, next to the moved input.
                    HandleException(new Exception("Message create success: " + strMsgId), newPath);
                }
                catch (InvalidCredentialException ex)
                {
                    log.Error("Invalid credential: " + ex.Message);

                    string newFileName = SolbeRex.MoveFile(path, configuration.UnauthorisedDirectory + Path.GetFileName(path));
                    SolbeRex.MoveFile(tmpFile, configuration.UnauthorisedDirectory + Path.GetFileName(tmpFile));

                    HandleException(ex, newFileName);
                }
                catch (Exception ex)
                {
                    log.Error("ProcessEmcodesErr 174: " + ex.Message);

                    string newFileName = SolbeRex.MoveFile(path, configuration.ExceptionDirectory + Path.GetFileName(path));
                    SolbeRex.MoveFile(tmpFile, configuration.ExceptionDirectory + Path.GetFileName(tmpFile));

                    HandleException(ex, newFileName);
                }
            }
			else
            {
                log.Warn("Unable to detect embedded codes.");

                string newFileName = SolbeRex.MoveFile(path, configuration.ExceptionDirectory + Path.GetFileName(path));

                HandleException(new Exception("No embedded codes found."), newFileName);
			}
		}

        /// <summary>
        /// Extension on character sequences built on Enumerable.Except, which is a set difference.
        /// It drops the given characters and also any repeat of a kept character. For example,
        /// "hello".RemoveChars('l') yields h, e, o, and "aab".RemoveChars() yields a, b.
        /// </summary>
        public static IEnumerable<char> RemoveChars(this IEnumerable<char> originalString, params char[] removingChars)
        {
            return originalString.Except(removingChars);
        }

		/// <summary>
		/// Builds and sends one SDK job from the code list. Each code's first letter selects a
		/// setting and the rest, mostly trimmed, is its value. The user is authenticated,
		/// recipients are paired with names and references by position, and the file at
		/// attachmentPath is added as the document. Returns the Send result as a string; any
		/// failure is rethrown to ParseEmCodes.
		/// </summary>
		private static string StripCodes(ArrayList emCodes, string attachmentPath, string attachmentName)
		{
            fax = new WelsaRix.SDK.SendFax();
            fax.ServiceURL = configuration.FXServer;

			log.Debug("Start stripping codes...");

			string output = string.Empty;		//msgID
			string billingCode = string.Empty;			//billing giro, client code
			string user = string.Empty;			//user name for identification
			string sender = string.Empty;		//sender name
			string companyName = string.Empty;	//company name
			string address = string.Empty;		//addresses
			string att = string.Empty;			//cover page comment
			string sendDatetime = DateTime.Now.ToString();
			// Page count used when no P code is given. A P value that is not an integer throws
			// FormatException.
			int pages = 60;
			// Both flags start from InclSenderCoverPage. A Y code changes only embeddedCoverPage,
			// which is applied after authentication.
			bool inclCoverPage = configuration.InclSenderCoverPage;
			bool embeddedCoverPage = configuration.InclSenderCoverPage;
			bool isAttachment = false;
			// Counter shared by K codes and unrecognised codes, numbering their tracking keys
			// together. For example, codes K1, W2, K3 give Track Key 1, Track Custom 2, Track Key
			// 3.
			int xtrakey = 1;

            ArrayList recipients = new ArrayList();
            ArrayList recipientsName = new ArrayList();
            ArrayList recipientsReference = new ArrayList();

            string coverPage = string.Empty;

			try
			{
				foreach (string code in emCodes)
				{
					// ProcessEmCodes drops empty codes, so the first character always exists here.
					// The letter match is case-insensitive.
					switch (code.Substring(0, 1).ToUpper())
					{
						case "B":
							billingCode = code.Remove(0, 1).Trim();
							break;
						case "C":
							att = code.Remove(0, 1).Trim();
							break;
                        // Several D, G and N codes may appear. They are collected in order and
                        // paired by index later.
                        case "D":
                            recipients.Add(code.Remove(0, 1).Trim());
                            break;
						case "M": 
							companyName = code.Remove(0, 1).Trim();
							break;
						case "N":
                            recipientsReference.Add(code.Remove(0, 1).Trim());
							break;
						case "G":
                            recipientsName.Add(code.Remove(0, 1).Trim());
							break;
						case "O":
							user = code.Remove(0, 1).Trim();
							break;
						case "P": //page num
							pages = Convert.ToInt32(code.Remove(0, 1).Trim());
							break;
						case "S":
							sender = code.Remove(0, 1).Trim();
							break;
						case "T":
							// The T value is parsed later with Convert.ToDateTime under the
							// current culture. The default is the current time formatted the same
							// way, so it parses back.
							sendDatetime = code.Remove(0, 1).Trim();
							break;
						case "Y":
							embeddedCoverPage = Convert.ToBoolean(code.Remove(0, 1).Trim());
							break;
						case "Z":
                            coverPage = code.Remove(0, 1).Trim();
							break;
                        case "K":
                            // The K value keeps its original spacing, unlike the trimmed settings.
                            fax.SetTrackingProperty("Track Key " + xtrakey.ToString(), code.Remove(0, 1));
                            xtrakey++;
                            break;
						case "E":
                            // The E value is only converted, and a non-boolean value throws and
                            // fails the file.
                            Convert.ToBoolean(code.Remove(0, 1).Trim());
							break;
						case "R":
                            // Sets the attachment flag passed to AddDocuments for the main file.
                            isAttachment = true;
							break;
						case "X":
							break;
						case "Q":
							break;
						default:
                            fax.SetTrackingProperty("Track Custom " + xtrakey.ToString(), code.Remove(0, 1));
                            xtrakey++;
							break;
					}
				}

                // Returns -1 when authentication is not possible. An id below 200 gets one retry
                // after 500 ms, and the second result is final.
                long userId = ValidateControlFileUser(user);

                if (userId < 200)
				{
                    Thread.Sleep(500);

                    userId = ValidateControlFileUser(user);
				}

                long sdkRet = 0;

				// Only ids above 2 are accepted. Anything else raises InvalidCredentialException,
				// which ParseEmCodes routes to UnauthorisedDirectory.
				if (userId > 2)
				{
                    // A Y code can turn the cover page off, and without one it stays on. If
                    // InclSenderCoverPage is false in the configuration, no code turns it on.
                    if (configuration.InclSenderCoverPage)
                    {
                        inclCoverPage = embeddedCoverPage;
                    }

                    if (!string.IsNullOrEmpty(coverPage))
                    {
                        // A Z code's document is added before the main file.
                        fax.AddDocuments(coverPage);
                    }
                    
                    if (recipients.Count > 0)
					{
                        for (int i = 0; i < recipients.Count; i++)
                        {
                            string toFax = string.Empty;
                            string toName = string.Empty;
                            string toRef = string.Empty;

                            toFax = recipients[i].ToString();

                            // A missing name or reference leaves the empty string. For example,
                            // two D codes and one G code give the second recipient no name.
                            if (recipientsName.Count > i)
                            {
                                toName = recipientsName[i].ToString();
                            }

                            if (recipientsReference.Count > i)
                            {
                                toRef = recipientsReference[i].ToString();
                            }

                            // Addresses that look like email are added with the email flag and
                            // without the raw setting; others use configuration.IsRaw. toFax is
                            // passed with any FMT suffix intact, because IsEmail trims only its
                            // own copy.
                            if (IsEmail(toFax))
                            {
                                fax.AddRecipients(toRef, toName, toFax, false, true, string.Empty);
                            }
                            else
                            {
                                fax.AddRecipients(toRef, toName, toFax, configuration.IsRaw, false, string.Empty);
                            }
                        }
                    }
                    else
                    {
                        log.Debug("No fax address found.");
                        throw new Exception("No fax address found.");
                    }

                    fax.UserID = userId;
                    // Convert.ToDateTime throws on a T value it cannot parse, which fails the
                    // send.
                    fax.SetFaxProperty(false, billingCode, Convert.ToDateTime(sendDatetime), pages, inclCoverPage);
                    fax.SetSenderInfo(sender, address, companyName, att, configuration.InclSenderNotification, configuration.InclSenderNotification);
                    fax.AddDocuments(isAttachment, attachmentPath, attachmentName);

                    // Uses the second backslash-separated segment of BaseDirectory. For example,
                    // C:\Gateway\In gives "SolbeRex Gateway"; a BaseDirectory without a backslash
                    // throws IndexOutOfRangeException.
                    fax.ServiceName = "SolbeRex " + configuration.BaseDirectory.Split(new string[] { @"\" }, StringSplitOptions.None)[1];

                    output = fax.Send().ToString();

					log.Info("Fax Send result: " + fax.SDKResult);
				}
				else
				{
					throw new InvalidCredentialException("Invalid user name. User authorization failed.");
				}

                // Success is judged by SDKResult parsing as a long, not by the Send return value.
                // Any other text becomes the error message.
                if (long.TryParse(fax.SDKResult, out sdkRet))
				{
					log.Info("Send Complete: " + output);
				}
				else
				{
                    log.Error("Send error: " + fax.SDKResult);
					throw new Exception("Send error. " + fax.SDKResult);
				}
			}
			catch (Exception ex)
			{
                throw ex;
			}

			return output;
		}

        /// <summary>
        /// Returns an id from gateway authentication, or -1 for an empty user when anonymous use is
        /// off. Exceptions are logged and swallowed, so a failed call returns -1 unless an earlier
        /// call in the same run already set result.
        /// </summary>
        private static long ValidateControlFileUser(string user)
		{
            long result = -1;
            string loginUser = user;

			try
			{
                // The open result is ignored. theClient serves only the default-user paths, while
                // a named user is checked through a new wfDispatcherASMX.
                OpenWCFConnection();
                if (string.IsNullOrEmpty(user))
				{
                    if (configuration.AllowAnonymousUser)
                    {
                        loginUser = configuration.DefaultUsername;

                        result = theClient.AuthenticateGateway((long)FAXREST.FERPA_LOGIN_TYPE.TYPE_MSG_GATEWAY, loginUser);
                    }
				}
				else
				{
                    if (!string.IsNullOrEmpty(configuration.UsernamePrefix))
                    {
                        // The prefix is removed only when present, with a culture-sensitive
                        // comparison. For example, prefix GW_ turns GW_user1 into user1.
                        if (loginUser.StartsWith(configuration.UsernamePrefix))
                        {
                            loginUser = loginUser.Remove(0, configuration.UsernamePrefix.Length);
                        }
                    }

                    wfDispatcherASMX _wfDs = new wfDispatcherASMX();
                    result = _wfDs.AuthenticateGateway((long)FAXREST.FERPA_LOGIN_TYPE.TYPE_MSG_GATEWAY, loginUser);

                    // A named user scoring below 3 falls back to the default user over the WCF
                    // channel when anonymous use is allowed, and that result replaces the first.
                    if (result < 3 && configuration.AllowAnonymousUser)
                    {
                        loginUser = configuration.DefaultUsername;
                        result = theClient.AuthenticateGateway((long)FAXREST.FERPA_LOGIN_TYPE.TYPE_MSG_GATEWAY, loginUser);
                        log.Info("allow anonymous authentication triggered.");
                    }
				}
			}
			catch (Exception ex)
			{
                log.Error("User validation error: " + ex.Message);
			}

            return result;
		}

        /// <summary>
        /// Splits the detected code text into single codes. It removes ESC*p&lt;digits&gt;x
        /// sequences, then turns ESC into '^' and ']' into '[', so both ^[..^] and ESC[..ESC]
        /// blocks end up delimited by "^[" before splitting. For example, "^[DHello^]^[Sbob^]"
        /// becomes "^[DHello^[^[Sbob^[" and yields DHello and Sbob. Any ']' inside a value also
        /// becomes '['.
        /// </summary>
        private static ArrayList ProcessEmCodes(string codes, string processFilePath)
        {
            log.Info("Start rx codes...");

            ArrayList codeList = new ArrayList();

            char escapeChar = Convert.ToChar(27);
            char charClose = Convert.ToChar(93);
            char charOpen = Convert.ToChar(91);
            char charTrans = Convert.ToChar(94);

            string paraChar = @"\r\n";
            string paraCode = @"\x1B\x2Ap\d+x";

            string processStr = Regex.Replace(codes, paraCode, string.Empty, RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant);
            processStr = processStr.Replace(escapeChar, charTrans).Replace(charClose, charOpen).Trim(paraChar.ToCharArray());

            // RemoveEmptyEntries drops the empty pieces between adjacent delimiters.
            string[] tmpCodes = processStr.Split(new string[] { "^[" }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string strTmp in tmpCodes)
            {
                // Removes any leftover '^' or ']' from the end, then surrounding whitespace;
                // pieces that become empty are skipped.
                string tmpString = strTmp.TrimEnd('^', ']').Trim();

                if (!string.IsNullOrEmpty(tmpString))
                {
                    codeList.Add(tmpString);
                }
            }

            return codeList;
        }

		private static bool IsEmail(string addr)
		{
            if(addr.EndsWith("FMT=PDF", StringComparison.InvariantCultureIgnoreCase)
                || addr.EndsWith("FMT=TIF", StringComparison.InvariantCultureIgnoreCase))
			{
				addr = addr.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[0];
			}

            string strRegex = @"^([\w-\.]+)@((\[[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([\w-]+\.)+))([a-zA-Z]{2,4}|[0-9]{1,3})(\]?)$";

			return Regex.IsMatch(addr, strRegex);
		}

        /// <summary>
        /// Serialises an fException holding the message and the full ToString text (with stack
        /// trace) to path plus ".xml". It is used for both success and failure reports, and an
        /// existing file of that name is overwritten.
        /// </summary>
        private static void HandleException(Exception ex, string path)
		{
			fException fx = new fException();

			fx.ErrorInfo = ex.Message;
			fx.ExtendedInfo = ex.ToString();

            string errorLogFile = string.Format("{0}.xml", path);

            XmlSerializer ser = new XmlSerializer(typeof(fException));
            StreamWriter f = new StreamWriter(errorLogFile);

			ser.Serialize(f, fx);
            f.Flush();
			f.Close();
		}

		#region open WCF connection
        /// <summary>
        /// Returns true only when theClient ends in the Opened state. Under wcfObj it reuses an
        /// opened channel, or closes the old channel and factory and builds new ones chosen by the
        /// FXServer scheme. https gets a custom binding of text encoding, reliable session and
        /// anonymous HTTPS transport. net.tcp gets an unsecured NetTcpBinding, and anything else an
        /// unsecured WSHttpBinding, both with ordered reliable sessions. All bindings use
        /// three-minute timeouts, and failures are logged and return false.
        /// </summary>
        private static bool OpenWCFConnection()
        {
            bool isOpen = false;

            lock (wcfObj)
            {
                if (theClient == null || theClient.State != CommunicationState.Opened)
                {
                    if (theClient != null)
                    {
                        log.DebugFormat("connection state: {0} - {1}", theClient.State.ToString(), DateTime.Now.ToString());
                    }

                    // Discards a faulted or closed channel and its factory before building new
                    // ones, so only one factory is kept at a time.
                    CloseWCFConnection();

                    try
                    {
                        if (!configuration.FXServer.StartsWith("https:", StringComparison.CurrentCultureIgnoreCase))
                        {
                            if (!configuration.FXServer.StartsWith("net.tcp:", StringComparison.CurrentCultureIgnoreCase))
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
                                NetTcpBinding theBinding = new NetTcpBinding(SecurityMode.None, true);
                                theBinding.SendTimeout = TimeSpan.FromMinutes(3);
                                theBinding.ReceiveTimeout = TimeSpan.FromMinutes(3);
                                theBinding.OpenTimeout = TimeSpan.FromMinutes(3);
                                theBinding.CloseTimeout = TimeSpan.FromMinutes(3);
                                theBinding.ReliableSession.Ordered = true;
                                theBinding.Security.Transport.ClientCredentialType = TcpClientCredentialType.None;

                                theFactory = new ChannelFactory<wfDispatcherChannel>(theBinding, endPoint);
                            }
                        }
                        else
                        {
                            CustomBinding httpsBinding = new CustomBinding();
                            httpsBinding.ReceiveTimeout = TimeSpan.FromMinutes(3);
                            httpsBinding.SendTimeout = TimeSpan.FromMinutes(3);
                            httpsBinding.OpenTimeout = TimeSpan.FromMinutes(3);
                            httpsBinding.CloseTimeout = TimeSpan.FromMinutes(3);
                            // WCF requires the transport element to be the last element of a
                            // CustomBinding, so httpsTransport is added after the reliable session
                            // element.
                            httpsBinding.Elements.Add(new TextMessageEncodingBindingElement());
                            HttpsTransportBindingElement httpsTransport = new HttpsTransportBindingElement();
                            httpsTransport.AuthenticationScheme = System.Net.AuthenticationSchemes.Anonymous;
                            httpsBinding.Elements.Add(new ReliableSessionBindingElement());
                            httpsBinding.Elements.Add(httpsTransport);

                            theFactory = new ChannelFactory<wfDispatcherChannel>(httpsBinding, endPoint);
                        }

                        theClient = theFactory.CreateChannel();
                        theClient.Open();
                        log.DebugFormat("connection is open: {0} | state: {1}", endPoint.Uri.AbsoluteUri, theClient.State.ToString());
                    }
                    catch (Exception e)
                    {
                        log.Error("open conn error: " + e.Message);

                        isOpen = false;
                        return isOpen;
                    }
                }
                else
                {
                    isOpen = true;
                }
            }

            // Re-reads the state after leaving the lock, so a channel that faulted in between
            // reports false.
            if (theClient != null && theClient.State == CommunicationState.Opened)
            {
                return true;
            }
            else
            {
                return false;
            }            
        }

        /// <summary>
        /// Closes theClient only if it is Opened, and always sets theClient and theFactory to null.
        /// Close errors are logged, not thrown. It is called from inside the wcfObj lock.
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
        /// Certificate callback for ServicePointManager; it accepts a server certificate only when
        /// SslPolicyErrors is None.
        /// </summary>
        private static bool ValidateRemoteCertificate(Object sender, System.Security.Cryptography.X509Certificates.X509Certificate cert, X509Chain chain, System.Net.Security.SslPolicyErrors policyError)
        {
            return policyError == SslPolicyErrors.None;
        }
		#endregion
	}
}
