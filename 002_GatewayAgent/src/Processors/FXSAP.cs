/*
 * Processes one SAP control file made of key:value lines. ReadFile parses it into a fresh
 * GatewayObject through AssignSAPObject, which records the tracking key, user, subject and
 * addresses; for each file entry it renames the file into the image directory and loads its bytes.
 * SendFax authenticates through ValidateControlFileUser and, when authorised, passes the parallel
 * lists to SendMessage. ReadFile then files the control file and attachments into a dated complete
 * or unauthorised folder and writes an XML record, while GWSAP's catch moves everything to the
 * exception directory on failure. configuration and objCtl are static state shared by these steps,
 * and the WCF helpers keep a factory and channel in static fields guarded by a lock.
 */
using System;
using System.IO;
using log4net;
using System.Threading;
using System.Xml.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;

using GatewayAgent.Gateways;
using System.Text.RegularExpressions;
using System.Net.Security;
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace GatewayAgent.Processors
{
    public static class FXSAP
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(FXSAP));
        /// <summary>
        /// Replaced by the config passed to each GWSAP call; every helper below reads it.
        /// </summary>
        private static fConfig configuration = new fConfig();

        /// <summary>
        /// Set first in GWSAP so the catch block can derive the companion file's name from the
        /// control file's name.
        /// </summary>
        private static FileInfo sapFileInfo;
        /// <summary>
        /// Per-message state: ReadFile replaces it with a new object, AssignSAPObject fills its
        /// lists, and SendFax and the move loops read them.
        /// </summary>
        private static GatewayObject objCtl = new GatewayObject();
        
        private static string[] _Attachments = new string[] { };

        /// <summary>
        /// Built from FXServer in GWSAP; OpenWCFConnection passes it to the channel factory, so
        /// GWSAP must have set it first.
        /// </summary>
        private static EndpointAddress endPoint;
        /// <summary>
        /// Starts as an HTTP binding with no security and with reliable sessions; OpenWCFConnection
        /// replaces it with a configured one for plain HTTP servers.
        /// </summary>
        private static WSHttpBinding binding = new WSHttpBinding(SecurityMode.None, true);
        
        /// <summary>
        /// Lock object that serialises OpenWCFConnection's check-and-reconnect on the shared
        /// channel.
        /// </summary>
        private static object wcfObj = new object();
        /// <summary>
        /// Kept between calls and rebuilt only when the channel is missing or not in the Opened
        /// state.
        /// </summary>
        private static wfDispatcherChannel theClient;
        private static ChannelFactory<wfDispatcherChannel> theFactory;

        /// <summary>
        /// Any exception from parsing, sending or moving lands in the catch block. The catch puts
        /// the control file, its companion file and every attachment recorded so far into the
        /// exception directory, then writes the XML error record next to the moved control file.
        /// </summary>
        public static void GWSAP(string sapFilePath, fConfig config)
        {

            sapFileInfo = new System.IO.FileInfo(sapFilePath);
            // Registers ValidateRemoteCertificate on the process-wide ServicePointManager, so
            // HTTPS calls made through it accept a server certificate only when there are no SSL
            // policy errors.
            ServicePointManager.ServerCertificateValidationCallback += new RemoteCertificateValidationCallback(ValidateRemoteCertificate);

            try
            {
                configuration = config;
                endPoint = new EndpointAddress(configuration.FXServer);
                ReadFile(sapFilePath);
            }
            catch (System.Exception exc)
            {
                log.Error("GWSAPFile Error: " + exc);
                // The target is ExceptionDirectory joined directly to the file name, with no
                // separator inserted here. The path that SAP.MoveFile returns becomes the base
                // name of the error XML.
                string errFilepath = GatewayAgent.Gateways.SAP.MoveFile(sapFilePath, configuration.ExceptionDirectory + System.IO.Path.GetFileName(sapFilePath));

                //move out the init file as well
                string sapIniPath = configuration.InboxDirectory + "\\" + sapFileInfo.Name.Split(new char[] { '.' })[0] + "." + configuration.InputFileType;
                GatewayAgent.Gateways.SAP.MoveFile(sapIniPath, configuration.ExceptionDirectory + sapFileInfo.Name.Split(new char[] { '.' })[0] + "." + configuration.InputFileType);

                // Moves whichever attachments AssignSAPObject had recorded before the failure.
                for (int i = 0; i < objCtl.FileName.Count; i++)
                {

                    string fileName = string.Empty;
                    string file = objCtl.FileName[i].ToString();

                    // A name counts as relative when it has no :\ after its first character and no
                    // \\ anywhere; it is then resolved against ImageDirectory. scan.pdf.PDF
                    // becomes <image dir>\scan.pdf.PDF, while C:\img\a.PDF (:\ at index 1) is used
                    // as is.
                    if (file.IndexOf(":\\") < 1 && file.IndexOf(@"\\") < 0)
                    {
                        fileName = configuration.ImageDirectory + "\\" + file;
                    }
                    else
                    {
                        fileName = file;
                    }

                    FileGateway.MoveFile(fileName, configuration.ExceptionDirectory + "\\" + System.IO.Path.GetFileName(fileName));
                }
                HandleException(exc, errFilepath);
            }
        }
                      
        /// <summary>
        /// Parses the whole file, sends only after the reader is closed, and moves files last, so a
        /// parsing or sending error reaches GWSAP before any move here.
        /// </summary>
        private static void ReadFile(string path)
        {
            // A new object for each file, so lists from the previous control file do not carry
            // over into this message.
            objCtl = new GatewayObject();

            string messageSendStatus = string.Empty;

            //read the file
            using (StreamReader sr = new StreamReader(path))
            {
                string line = string.Empty;
                while ((line = sr.ReadLine()) != null)
                {
                    log.Debug(line);

                    if (!string.IsNullOrEmpty(line))
                    {
                        // Splits on every colon and drops empty parts.
                        // FILELIST:C:\temp\a.dat,PDF,0 gives FILELIST, C and \temp\a.dat,PDF,0,
                        // which AssignSAPObject rejoins; values with more colons are split
                        // further.
                        AssignSAPObject(line.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries));

                    }
                } //while
            }

            messageSendStatus = SendFax();

            // SendFax returns this exact text when the user id is below 3; any other returned
            // status takes the completion branch.
            if (messageSendStatus.Equals("UNAUTHORIZED"))
            {
                string moveFile = string.Empty;
                // Unauthorised files go into a subfolder named by the current date in yyyyMMdd
                // form, which is created before the moves.
                string unauthDir = configuration.UnauthorisedDirectory + @"\" + DateTime.Now.ToString("yyyyMMdd");

                GatewayAgent.Gateways.SAP.CreateWorkDirectory(unauthDir);

                GatewayAgent.Gateways.SAP.MoveFile(path, (unauthDir + "\\" + System.IO.Path.GetFileName(path)));

                for (int i = 0; i < objCtl.FileName.Count; i++)
                {

                    string fileName = objCtl.FileName[i].ToString();
                    string fileMovePath = string.Empty;

                    if (fileName.IndexOf(":\\") < 1 && fileName.IndexOf(@"\\") < 0)
                    {
                        fileMovePath = configuration.ImageDirectory + "\\" + fileName;
                    }
                    else
                    {
                        fileMovePath = fileName;
                    }

                    moveFile = GatewayAgent.Gateways.SAP.MoveFile(fileMovePath, unauthDir + "\\" + System.IO.Path.GetFileName(fileMovePath));
                }

                // The record is written as <path returned by the last attachment move>.xml.
                HandleException(new Exception("Authentication Error: Invalid user or password"), moveFile);
            }
            else
            {

                string moveFile = string.Empty;

                // Files the message the same way as the unauthorised branch, but under
                // CompleteDirectory.
                string workDir = configuration.CompleteDirectory + @"\" + DateTime.Now.ToString("yyyyMMdd");

                GatewayAgent.Gateways.SAP.CreateWorkDirectory(workDir);

                GatewayAgent.Gateways.SAP.MoveFile(path, (workDir + "\\" + System.IO.Path.GetFileName(path)));

                for (int i = 0; i < objCtl.FileName.Count; i++)
                {

                    string fileMovePath = string.Empty;

                    string fileName = objCtl.FileName[i].ToString();

                    if (fileName.IndexOf(":\\") < 1 && fileName.IndexOf(@"\\") < 0) //if on C: or network, check single slash "\"
                    {
                        fileMovePath = configuration.ImageDirectory + "\\" + fileName;
                    }
                    else
                    {
                        fileMovePath = fileName;
                    }

                    moveFile = GatewayAgent.Gateways.SAP.MoveFile(fileMovePath, workDir + "\\" + System.IO.Path.GetFileName(fileMovePath));
                }

                // Success is recorded in the same XML format, with the returned status in the
                // message.
                HandleException(new Exception("Message create success: " + messageSendStatus), moveFile);
            }
        }

        /// <summary>
        /// sapVal is one line split on colons, and its first part, trimmed and upper-cased, selects
        /// the field. For REQ-ID, USERINFO and USERKEY a missing value (REQ-ID: alone splits into
        /// one part) raises IndexOutOfRangeException, which is caught and leaves the field empty.
        /// LA-ID, FUNCTION, SERVICE, SENDTIME and unknown keys are ignored.
        /// </summary>
        private static void AssignSAPObject(string[] sapVal)
        {
            string key = sapVal[0].ToUpper().Trim();

            switch (key)
            {
                case "REQ-ID":
                    try
                    {
                        objCtl.TrackingKey = sapVal[1].Trim();
                    }
                    catch (Exception exc)
                    {   
                        log.ErrorFormat("Tracking not found or empty. {0}", exc.Message);
                        objCtl.TrackingKey = string.Empty;
                    }
                    break;
                case "LA-ID":
                    break;
                case "FUNCTION":
                    break;
                case "USERINFO":

                    try
                    {
                        objCtl.UserName = sapVal[1].Trim();
                    }
                    catch(Exception exc)
                    {
                        log.ErrorFormat("Username not found or empty. {0}", exc.Message);
                        objCtl.UserName = string.Empty;
                    }
                    break;
                case "USERKEY":
                    try
                    { 
                        objCtl.Subject = sapVal[1].Trim(); 
                    }
                    catch (Exception exc)
                    {  
                        log.ErrorFormat("USERKEY not found or empty. {0}", exc.Message);
                        objCtl.Subject = string.Empty; 
                    }

                    break;
                case "SERVICE":
                    break;
                case "SENDTIME":
                    break;
                case "ADDRESS":
                    // ADDRESS has no such guard: a line with no value throws out of ReadFile.
                    AssignAddress(sapVal[1].Trim());
                    break;
                // A FILELIST value has the form path,print mode,zone, as described in the comment
                // above StripFileMask.
                case "FILELIST":

                    string file = string.Empty;

                    // More than two parts means the value itself contained a colon, such as a
                    // drive letter, so the first two value parts are rejoined and anything after a
                    // second colon is dropped. This branch keeps the full path that StripFileMask
                    // returns, while the other branch keeps only the file name.
                    if(sapVal.Length>2)
                    {
                        file = sapVal[1] + ":" + sapVal[2];//to capture the file mask
                        // StripFileMask renames the file on disk before the extension filters run,
                        // so a file the filters reject stays renamed in ImageDirectory but is not
                        // attached.
                        file = StripFileMask(file);

                        // The extension tested is the print-mode suffix that StripFileMask
                        // appended, such as .TXT for ASCII, not the file's original extension.
                        if (!IsFileAllowed(System.IO.Path.GetExtension(file)))
                            break;

                        if (IgnoreFile(System.IO.Path.GetExtension(file)))
                            break;

                        objCtl.FileName.Add(file);
                    }
                    else{
                        // Only the name is kept here; ConvertFileToByte and the move loops resolve
                        // it against ImageDirectory again.
                        file = System.IO.Path.GetFileName(StripFileMask(sapVal[1].Trim()));
                        if (!IsFileAllowed(System.IO.Path.GetExtension(file)))
                            break;

                        if (IgnoreFile(System.IO.Path.GetExtension(file)))
                            break;
                        
                        objCtl.FileName.Add(file);
                    }
                    
                    // IsDocMerge, DocPath and DataBinary each gain one entry per accepted file, so
                    // index i in each list matches FileName[i]. If ConvertFileToByte throws
                    // because the file is missing, parsing stops.
                    objCtl.IsDocMerge.Add(false);
                    objCtl.DocPath.Add(string.Empty);
                    objCtl.DataBinary.Add(ConvertFileToByte(file));
                    Console.WriteLine("add file: {0}",file);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Adds one entry each to RecipientAddress, IsRaw and IsEmail, keeping the three lists the
        /// same length for SendFax.
        /// </summary>
        private static void AssignAddress(string addr)
        {
            objCtl.RecipientAddress.Add(addr);
            objCtl.IsRaw.Add(configuration.IsRaw);

            if (IsEmail(addr))
                objCtl.IsEmail.Add(true);
            else
                objCtl.IsEmail.Add(false);
        }

        private static bool IsEmail(string addr)
        {
            Regex rgxEmail = new Regex("^([\\w-\\.]+)@((\\[[0-9]{1,3}\\.[0-9]{1,3}\\.[0-9]{1,3}\\.)|(([\\w-]+\\.)+))([a-zA-Z]{2,4}|[0-9]{1,3})(\\]?)$");
            return rgxEmail.IsMatch(addr);
        }
        /*
        Value: FileName+’,’+Print Mode + ‘,’+Zone
        For example: C:\Temp\Sample.xls,MSXL2FWwinPrinter,0
        e.g.: c:\temp\001_000_1255.dat,ASCII,0
              c:\temp\001_000_1255.dat,VOID,0
              c:\temp\001_000_1255.dat,PDF,0
         */

        private static string StripFileMask(string filepath)
        {
            // fileParts[1] is the print mode; a value with no second comma-separated part throws
            // IndexOutOfRangeException.
            string[] fileParts = filepath.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            string printMode = string.Empty;



            // VOID maps to PCL and ASCII to TXT; any other mode, such as PDF, is used unchanged as
            // the new suffix.
            if (fileParts[1].ToUpper().Equals("VOID"))
                printMode = "PCL";
            else if (fileParts[1].ToUpper().Equals("ASCII"))
                printMode = "TXT";
            else
                printMode = fileParts[1];

            string fileLocation = string.Empty;
            // The file location is everything before the first comma of the untrimmed input.
            fileLocation = Regex.Match(filepath, @"^(?<file>[^,]+)").Value;
            // Moves the file into ImageDirectory with the print mode appended, so
            // c:\temp\001_000_1255.dat,ASCII,0 becomes <image dir>\001_000_1255.dat.TXT. File.Move
            // throws if the source is missing or the target already exists.
            System.IO.File.Move(fileLocation, System.IO.Path.Combine(configuration.ImageDirectory, System.IO.Path.GetFileName(fileLocation)) + "." + printMode);

            // Returns the same path the file was just moved to.
            return System.IO.Path.Combine(configuration.ImageDirectory, System.IO.Path.GetFileName(fileLocation) + "." + printMode);
        }

        /// <summary>
        /// Resolves a relative name against ImageDirectory using the same test as the move loops,
        /// waits for the file to appear, then reads it whole into memory.
        /// </summary>
        private static byte[] ConvertFileToByte(string filename)
        {
            byte[] data = null;

            if (filename.IndexOf(":\\") < 1 && filename.IndexOf(@"\\") < 0)
            {
                filename = configuration.ImageDirectory + "\\" + filename;
            }

            try
            {


                // Checks up to RetryAttempt times and sleeps 500 ms after each miss; setting i
                // past the limit ends the loop once the file exists. With RetryAttempt 4 and a
                // file that never appears this waits about 2 seconds, and with 0 or less it does
                // not wait at all.
                for (int i = 0; i < configuration.RetryAttempt; i++)
                {
                    if (IsFileReady(filename))
                        i = configuration.RetryAttempt + 1;
                    else
                        Thread.Sleep(500);
                }


                if (System.IO.File.Exists(filename))
                {
                    using (FileStream fs = new System.IO.FileStream(filename, FileMode.Open, FileAccess.Read))
                    {
                        BinaryReader br = new BinaryReader(fs);
                        // Convert.ToInt32 throws OverflowException for files longer than
                        // Int32.MaxValue bytes.
                        Int32 count = Convert.ToInt32(fs.Length);
                        data = br.ReadBytes(count);
                        br.Close();
                    }
                }
                else
                {
                    // The file is still missing after the retries; this exception ends parsing of
                    // the control file.
                    throw new Exception("Invalid file. Does not exist: " + filename);
                }

                return data;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Returns true when InputFileType is empty, or when any |-separated entry contains the
        /// dot-less extension, ignoring case. With pdf|tif, .PDF and .TIF pass, .IF passes as a
        /// substring of tif, and an empty extension passes because IndexOf of an empty string is 0.
        /// </summary>
        private static bool IsFileAllowed(string ext)
        {
            bool exist = false;
            string extn = ext.Replace(".", "");

            string[] exts = configuration.InputFileType.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);

            if (string.IsNullOrEmpty(configuration.InputFileType))
            {
                exist = true;
            }
            else if (Array.FindIndex(exts, t => t.IndexOf(extn, StringComparison.InvariantCultureIgnoreCase) >= 0) >= 0)
            {
                exist = true;
            }

            return exist;
        }

        /// <summary>
        /// Compares one IgnoreFileType value, as a whole and ignoring case, with the trimmed
        /// dot-less extension; an empty setting ignores nothing.
        /// </summary>
        private static bool IgnoreFile(string ext)
        {
            bool ignored = false;
            string extn = ext.Replace(".", "");

            if (string.IsNullOrEmpty(configuration.IgnoreFileType))
            {
                ignored = false;
            }
            else if (extn.Trim().Equals(configuration.IgnoreFileType, StringComparison.InvariantCultureIgnoreCase))
            {
                ignored = true;
            }

            return ignored;
        }

        /// <summary>
        /// A file counts as ready as soon as File.Exists returns true.
        /// </summary>
        private static bool IsFileReady(string file)
        {
            bool status = false;

            if (System.IO.File.Exists(file))
                status = true;
            else
                status = false;

            return status;
        }

        /// <summary>
        /// Authenticates first, then copies objCtl's lists into arrays for SendMessage. The
        /// per-recipient lists for company, name, notification, MSF and MSS are padded inside
        /// objCtl itself with empty strings or false up to the number of addresses. For example,
        /// two addresses and no names give two empty names, and a list that is already longer is
        /// copied as is.
        /// </summary>
        private static string SendFax()
        {
            string status = string.Empty;

            FXDIS.wfDispatcherASMX disp = new FXDIS.wfDispatcherASMX();
            // Runs before the address check below, so authentication happens even for a message
            // that later fails that check.
            long userId = ValidateControlFileUser();

            string[] recipAddr = new string[] { };
            string[] recipCompany = new string[] { };
            string[] recipName = new string[] { };
            string[] attachmentNames = new string[] { };
            object[] attachments = new object[] { };
            bool[] isRaw = new bool[] { };
            string[] trackingKeys = new string[] { objCtl.TrackingKey };
            bool[] isEmail = new bool[] { };
            string[] notification= new string[] { };
            bool[] msfNotifs = new bool[] { };
            bool[] mssNotifs = new bool[] { };

            //quick validation to make sure the information is correct
            if (objCtl.RecipientAddress.Count > 0)
            {
                recipAddr = new string[objCtl.RecipientAddress.Count];
                objCtl.RecipientAddress.CopyTo(recipAddr);
            }

            if (objCtl.RecipientCompany.Count != objCtl.RecipientAddress.Count)
            {
                int diff = objCtl.RecipientAddress.Count - objCtl.RecipientCompany.Count;
                for (int i = 0; i < diff; i++)
                    objCtl.RecipientCompany.Add("");

                recipCompany = new string[objCtl.RecipientCompany.Count];
                objCtl.RecipientCompany.CopyTo(recipCompany);
            }
            else
            {
                recipCompany = new string[objCtl.RecipientCompany.Count];
                objCtl.RecipientCompany.CopyTo(recipCompany);
            }

            if (objCtl.RecipientName.Count != objCtl.RecipientAddress.Count)
            {
                int diff = objCtl.RecipientAddress.Count - objCtl.RecipientName.Count;
                for (int i = 0; i < diff; i++)
                    objCtl.RecipientName.Add("");

                recipName = new string[objCtl.RecipientName.Count];
                objCtl.RecipientName.CopyTo(recipName);
            }
            else
            {
                recipName = new string[objCtl.RecipientName.Count];
                objCtl.RecipientName.CopyTo(recipName);
            }

            if (objCtl.MSFNotification.Count != objCtl.RecipientAddress.Count)
            {
                int diff = objCtl.RecipientAddress.Count - objCtl.MSFNotification.Count;
                for (int i = 0; i < diff; i++)
                    objCtl.MSFNotification.Add(false);

                msfNotifs = new bool[objCtl.MSFNotification.Count];
                objCtl.MSFNotification.CopyTo(msfNotifs);
            }
            else
            {
                msfNotifs = new bool[objCtl.MSFNotification.Count];
                objCtl.MSFNotification.CopyTo(msfNotifs);
            }

            if (objCtl.MSSNotification.Count != objCtl.RecipientAddress.Count)
            {
                int diff = objCtl.RecipientAddress.Count - objCtl.MSSNotification.Count;
                for (int i = 0; i < diff; i++)
                    objCtl.MSSNotification.Add(false);

                mssNotifs = new bool[objCtl.MSSNotification.Count];
                objCtl.MSSNotification.CopyTo(mssNotifs);
            }
            else
            {
                mssNotifs = new bool[objCtl.MSSNotification.Count];
                objCtl.MSSNotification.CopyTo(mssNotifs);
            }

            if (objCtl.Notification.Count != objCtl.RecipientAddress.Count)
            {
                int diff = objCtl.RecipientAddress.Count - objCtl.Notification.Count;
                for (int i = 0; i < diff; i++)
                    objCtl.Notification.Add("");

                notification = new string[objCtl.Notification.Count];
                objCtl.Notification.CopyTo(notification);
            }
            else
            {
                notification = new string[objCtl.Notification.Count];
                objCtl.Notification.CopyTo(notification);
            }


            if (objCtl.FileName.Count > 0)
            {
                attachmentNames = new string[objCtl.FileName.Count];
                objCtl.FileName.CopyTo(attachmentNames);
            }

            if (objCtl.DataBinary.Count > 0)
            {
                attachments = new object[objCtl.DataBinary.Count];
                objCtl.DataBinary.CopyTo(attachments);
            }

            bool[] _isDocMerges = new bool[] { };
            string[] _docPaths = new string[] { };

            if (objCtl.IsDocMerge.Count > 0)
            {
                _isDocMerges = new bool[objCtl.IsDocMerge.Count];
                objCtl.IsDocMerge.CopyTo(_isDocMerges);
            }

            if (objCtl.DocPath.Count > 0)
            {
                _docPaths = new string[objCtl.DocPath.Count];
                objCtl.DocPath.CopyTo(_docPaths);
            }

            if (objCtl.IsEmail.Count > 0)
            {
                isEmail = new bool[objCtl.IsEmail.Count];
                objCtl.IsEmail.CopyTo(isEmail);
            }

            if (objCtl.IsRaw.Count > 0)
            {
                isRaw = new bool[objCtl.IsRaw.Count];
                objCtl.IsRaw.CopyTo(isRaw);
            }


            // User ids below 3, including the -1 that ValidateControlFileUser returns when it gets
            // no id, are reported as UNAUTHORIZED and nothing is sent.
            if (userId < 3)
            {
                status = "UNAUTHORIZED";
            }
            else
            {
                // Throws when there is no recipient address at all; GWSAP catches it and files
                // everything under the exception directory.
                if (objCtl.RecipientAddress.Count < 1)
                    throw new Exception("Invalid recipient address. Must contain more that one address.");

                // The status is returned unchanged; the only header key sent is Tracking Key,
                // paired with the REQ-ID value.
                status = disp.SendMessage(userId.ToString(), objCtl.SenderName, objCtl.SenderCompany, objCtl.Subject,
                    objCtl.Notes, objCtl.BillingCode, objCtl.ScheduleDate, objCtl.Priority, false, configuration.InclSenderNotification,
                    configuration.InclSenderNotification, configuration.InclSenderCoverPage, new string[] { "Tracking Key" }, trackingKeys,
                    recipName, recipCompany, recipAddr, isRaw, isEmail, notification, msfNotifs, mssNotifs, attachmentNames, _docPaths, attachments, _isDocMerges);

            }

            Console.WriteLine("Send status: {0}", status);

            return status;
        }

        /// <summary>
        /// Starts from -1, which is returned unless an AuthenticateGateway call supplies a value.
        /// An empty user name is authenticated as DefaultUsername only when AllowAnonymousUser is
        /// set. Otherwise UsernamePrefix is removed from the start of the name (prefix SAP_ turns
        /// SAP_user1 into user1), and an id below 3 falls back to DefaultUsername when anonymous
        /// use is allowed. Exceptions are logged, not rethrown, so the last assigned id is
        /// returned.
        /// </summary>
        private static long ValidateControlFileUser()
        {
            FXDIS.wfDispatcherASMX disp = new FXDIS.wfDispatcherASMX();
            long userId = -1;

            string uname = objCtl.UserName;

            try
            {
                if (string.IsNullOrEmpty(objCtl.UserName))
                {
                    if (configuration.AllowAnonymousUser)
                    {
                        uname = configuration.DefaultUsername;

                        userId = disp.AuthenticateGateway((long)FAXREST.FERPA_LOGIN_TYPE.TYPE_MSG_GATEWAY, uname);
                    }
                }
                else
                {
                    //Need to check if there is a prefix is in the control file that should be ignored
                    if (!string.IsNullOrEmpty(configuration.UsernamePrefix))
                    {
                        if (uname.StartsWith(configuration.UsernamePrefix))
                            uname = uname.Remove(0, configuration.UsernamePrefix.Length);
                    }

                    userId = disp.AuthenticateGateway((long)FAXREST.FERPA_LOGIN_TYPE.TYPE_MSG_GATEWAY, uname);

                    if (userId < 3 && configuration.AllowAnonymousUser)
                    {
                        uname = configuration.DefaultUsername;

                        userId = disp.AuthenticateGateway((long)FAXREST.FERPA_LOGIN_TYPE.TYPE_MSG_GATEWAY, uname);

                        log.Info("allow anonymous authentication triggered.");
                    }
                }
            }
            catch (Exception exc)
            {
                log.Error("User validation error: " + exc.Message);
            }

            return userId;
        }

        /// <summary>
        /// Writes the exception message and the full ToString text as an XML-serialised fException
        /// to &lt;path&gt;.xml, overwriting any file of that name.
        /// </summary>
        private static void HandleException(Exception ex, string path)
        {
            fException exception = new fException();
            exception.ErrorInfo = ex.Message;
            exception.ExtendedInfo = ex.ToString();

            string errorfile = string.Format("{0}.xml", path);
            XmlSerializer xs = new XmlSerializer(typeof(fException));
            StreamWriter sw = new StreamWriter(errorfile);
            xs.Serialize(sw, exception);
            sw.Flush();
            sw.Close();

        }

        /// <summary>
        /// Reuses the stored channel while it is Opened. Otherwise it tears down the old channel
        /// and factory, builds a binding that matches the FXServer scheme with all four timeouts at
        /// three minutes, and opens a new channel on endPoint. It returns true only when the
        /// channel ends up Opened, and a failure while building or opening is logged and returns
        /// false.
        /// </summary>
        private static bool OpenWCFConnection()
        {
            bool bOpenConn = false;

            lock (wcfObj)
            {
                if (theClient == null || theClient.State != CommunicationState.Opened)
                {
                    if (theClient != null)
                        log.DebugFormat("connection state: {0} - {1}",theClient.State.ToString(), DateTime.Now.ToString());
                    
                        // Runs on every reconnect, not only when theClient is non-null; the if
                        // above covers only the log call.
                        CloseWCFConnection();

                    try
                    {
                        // A server address that starts with neither https: nor net.tcp: (ignoring
                        // case) gets a WSHttpBinding with no security and ordered reliable
                        // sessions.
                        if (!configuration.FXServer.StartsWith("https:", StringComparison.CurrentCultureIgnoreCase))
                        {
                            if (!configuration.FXServer.StartsWith("net.tcp:", StringComparison.CurrentCultureIgnoreCase))
                            {
                                binding = new WSHttpBinding(SecurityMode.None, true);

                                binding.CloseTimeout = TimeSpan.FromMinutes(3);
                                binding.OpenTimeout = TimeSpan.FromMinutes(3);
                                binding.SendTimeout = TimeSpan.FromMinutes(3);
                                binding.ReceiveTimeout = TimeSpan.FromMinutes(3);

                                // WSHttpBinding specific
                                binding.ReliableSession.Ordered = true;
                                binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.None;

                                // Create a channel factory, then use it to create a channel proxy
                                theFactory =
                                    new ChannelFactory<wfDispatcherChannel>(binding, endPoint);
                            }
                            else
                            {
                                // Create a TCP binding and endpoint, then create a channel proxy
                                theFactory =
                                    new ChannelFactory<wfDispatcherChannel>(
                                        new NetTcpBinding(SecurityMode.None, true)
                                        {
                                            SendTimeout = TimeSpan.FromMinutes(3),    // override the default timeout of 1 minute
                                            ReceiveTimeout = TimeSpan.FromMinutes(3), // override the default timeout of 10 minutes
                                            OpenTimeout = TimeSpan.FromMinutes(3),    // override the default timeout of 1 minute
                                            CloseTimeout = TimeSpan.FromMinutes(3),   // override the default timeout of 1 minute
                                                                                      //NetTcpBinding specific
                                            ReliableSession = { Ordered = true },
                                            Security = { Transport = { ClientCredentialType = TcpClientCredentialType.None } }
                                        },
                                        endPoint);
                            }
                        }
                        else
                        {
                            // For https: the custom binding stacks text encoding and a reliable
                            // session, and the HTTPS transport with anonymous authentication is
                            // added after them because WCF requires the transport element to be
                            // last.
                            CustomBinding cb = new CustomBinding()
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

                            HttpsTransportBindingElement httpsTransport = new HttpsTransportBindingElement()
                            {
                                AuthenticationScheme = System.Net.AuthenticationSchemes.Anonymous
                            };

                            cb.Elements.Add(httpsTransport);

                            // Create a channel factory, then use it to create a channel proxy
                            theFactory =
                                new ChannelFactory<wfDispatcherChannel>(cb, endPoint);
                        }

                        // CreateChannel only builds the proxy; Open makes the connection and can
                        // throw, which the catch turns into a false result.
                        theClient = theFactory.CreateChannel();
                        theClient.Open();

                        log.DebugFormat("connection is open: {0} | state: {1}", endPoint.Uri.AbsoluteUri, theClient.State.ToString());
                    }
                    catch (Exception ex)
                    {
                        log.Error("open conn error: " + ex.Message);
                        bOpenConn = false;
                        return bOpenConn;
                    }
                }
                else
                {
                    bOpenConn = true;
                }
            }

            // Checked outside the lock: a reused or newly opened channel gives true only while its
            // state is Opened.
            if (theClient == null)
                return false;
            else
                return (theClient.State == CommunicationState.Opened) ? true : false;
        }

        /// <summary>
        /// Closes the channel only when it is Opened, then closes the factory. Errors from either
        /// are logged, and both fields are cleared anyway so the next open starts fresh.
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
                try { theFactory.Close(); }
                catch (Exception ex) { log.Error("factory closing error: " + ex.Message); }
                theFactory = null;
            }
        }

        /// <summary>
        /// SslPolicyErrors is a flags value, so None means no name mismatch, no chain error and no
        /// missing certificate.
        /// </summary>
        private static bool ValidateRemoteCertificate(Object sender, X509Certificate cert,
                X509Chain chain, SslPolicyErrors policyError)
        {
            //If the certificate is a valid, signed certificate, return true.
            return policyError == SslPolicyErrors.None;
        }

    }
}
