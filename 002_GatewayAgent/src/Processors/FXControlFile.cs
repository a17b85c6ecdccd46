/*
 * Processes one gateway control file: its colon-separated key and value lines are read into a
 * shared GatewayObject, the named user is authenticated, and the message and its attachment bytes
 * are submitted through the disp SOAP proxy. The control file and its attachments are then moved
 * into a dated complete or unauthorised folder. GWControlFile is the entry point and holds
 * thisLock for the whole run, so only one call at a time rebuilds and reads the static fields
 * objCtl, cpSet, configuration and endPoint. ParseCtlFile runs AssignCtlObject for each line and
 * then calls SendFax, which calls ValidateControlFileUser before it builds the parallel arrays. On
 * success, on an unauthorised user and on any exception, HandleException writes an XML record
 * beside a moved file; an exception also sends the control file and its attachments to the
 * exception folder.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Security.Cryptography.X509Certificates;

using log4net;

namespace GatewayAgent.Processors {
    public static class FXControlFile {

        private static ILog log = LogManager.GetLogger(typeof(FXControlFile));
        /// <summary>
        /// Overwritten with the caller's config at the start of each GWControlFile call, so
        /// settings are read fresh for each control file.
        /// </summary>
        private static fConfig configuration = new fConfig();
        /// <summary>
        /// Holds the parsed control file. ParseCtlFile swaps in a new instance before reading, and
        /// SendFax pads its recipient-side lists in place, so its contents are only meaningful for
        /// the file being processed.
        /// </summary>
        private static GatewayObject objCtl = new GatewayObject();
        /// <summary>
        /// Starting values only: OpenWCFConnection replaces the binding according to the scheme,
        /// and GWControlFile replaces the address from FXServer.
        /// </summary>
        private static WSHttpBinding binding = new WSHttpBinding(SecurityMode.None, true);
        private static EndpointAddress endPoint = new EndpointAddress("http://localhost:2374/webservices/wfdispatcher.svc");

        /// <summary>
        /// Cached factory and channel shared across calls. wcfObj guards their creation and
        /// teardown in OpenWCFConnection, and CloseWCFConnection nulls both so that the next open
        /// rebuilds them.
        /// </summary>
        private static ChannelFactory<wfDispatcherChannel> theFactory = null;
        private static wfDispatcherChannel theClient = null;
        private static object wcfObj = new object();

        private static object thisLock = new object();
        /// <summary>
        /// Set only when the control file contains a nocover line. SendFax uses it to tell an
        /// explicit NoCover from the configured cover-page default; ParseCtlFile clears it for each
        /// file.
        /// </summary>
        private static bool cpSet = false;
        /// <summary>
        /// SOAP proxy used for both authentication and sending; it is created once and shared by
        /// every call.
        /// </summary>
        private static GatewayAgent.FXDIS.wfDispatcherASMX disp = new GatewayAgent.FXDIS.wfDispatcherASMX();

        /// <summary>
        /// Holding thisLock for the whole body stops a second caller from replacing objCtl, cpSet
        /// or configuration while a file is parsed, sent or moved. Concurrent callers wait their
        /// turn.
        /// </summary>
        public static void GWControlFile(string controlFilePath, fConfig config) {
            lock (thisLock) {
                try {
                    // Removing before adding keeps a single copy of the handler on the
                    // process-wide ServicePointManager callback, however many files are processed.
                    // Adding alone would stack one more delegate on each call.
                    ServicePointManager.ServerCertificateValidationCallback -= ValidateRemoteCertificate;
                    ServicePointManager.ServerCertificateValidationCallback += ValidateRemoteCertificate;

                    configuration = config;

                    // A malformed FXServer makes the EndpointAddress constructor throw, and that
                    // lands in the catch below before any parsing.
                    endPoint = new EndpointAddress(configuration.FXServer);

                    // Parsing, sending and the success or unauthorised moves all happen inside
                    // this call, so an exception from any of them reaches the catch.
                    ParseCtlFile(controlFilePath);

                } catch (Exception ex) {

                    log.Error(ex);

                    // The control file goes to the exception folder. The returned path is its new
                    // location and serves below as the base name for the XML error record.
                    var newCtlFile = Gateways.FileGateway.MoveFile(controlFilePath, configuration.ExceptionDirectory + Path.GetFileName(controlFilePath));

                    // ParseCtlFile replaces objCtl first, so objCtl holds only the lines parsed
                    // before the failure. Only attachments listed up to that point are moved.
                    for (int i = 0; i < objCtl.FileName.Count; i++) {
                        string attachPath = string.Empty;
                        string srcAttachPath = objCtl.FileName[i].ToString();

                        // A name counts as relative to the inbox when it has no drive
                        // colon-backslash from position 1 on and does not start with a double
                        // backslash. For example, 'a.pdf' gives IndexOf -1 and becomes
                        // InboxDirectory\a.pdf, while 'C:\in\a.pdf' gives 1 and is used as it
                        // stands.
                        if ((srcAttachPath.IndexOf(":\\") < 1) && !srcAttachPath.StartsWith(@"\\")) {
                            attachPath = configuration.InboxDirectory + "\\" + srcAttachPath;
                        }
                        else {
                            attachPath = srcAttachPath;
                        }

                        // move attachment to exception folder. 
                        Gateways.FileGateway.MoveFile(attachPath, configuration.ExceptionDirectory + "\\" + Path.GetFileName(attachPath));
                    }

                    // Writes the error record as newCtlFile plus '.xml', beside the moved control
                    // file.
                    HandleException(ex, newCtlFile);
                }
            }
        }

        /// <summary>
        /// Reads the control file, sends the message, and files the control file and its
        /// attachments by result. Anything thrown here propagates to GWControlFile, which moves the
        /// files to the exception folder.
        /// </summary>
        private static void ParseCtlFile(string path) {
            // Both fields are static, so a fresh object and a cleared cpSet stop values from the
            // previous control file carrying over into this one.
            objCtl = new GatewayObject();
            cpSet = false;

            lock (objCtl) {
                using (StreamReader sr = new StreamReader(path)) {
                    string line = string.Empty;

                    while ((line = sr.ReadLine()) != null) {
                        log.Debug(line);

                        if (!string.IsNullOrEmpty(line)) {
                            // Every colon splits the line and empty pieces are removed, so a value
                            // that contains colons arrives in several pieces for AssignCtlObject
                            // to rejoin. For example, 'subject:Re: Order 5' gives 'subject', 'Re'
                            // and ' Order 5'. Adjacent colons collapse, so 'a::b' is rejoined as
                            // 'a:b'.
                            string[] ctl = line.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                            AssignCtlObject(ctl);
                        }
                    }

                    sr.Close();
                }
            }

            // Holds either the message id from the dispatcher or the literal UNAUTHORIZED marker,
            // which SendFax sets when authentication yields an id below 3.
            var result = SendFax();

            if (result.Equals("UNAUTHORIZED")) {
                string workfile = string.Empty;

                // Unauthorised files go into a subfolder of UnauthorisedDirectory named by today's
                // date as eight digits: year, then month, then day.
                var workdir = $@"{configuration.UnauthorisedDirectory}\{DateTime.Now.ToString("yyyyMMdd")}";
                Gateways.FileGateway.CreateWorkDirectory(workdir);

                Gateways.FileGateway.MoveFile(path, workdir + "\\" + Path.GetFileName(path));

                // move attachments
                for (int i = 0; i < objCtl.FileName.Count; i++) {
                    string attachPath = string.Empty;
                    string srcAttachPath = objCtl.FileName[i].ToString();

                    // Unlike the exception path, any name that contains a backslash is taken as a
                    // full path here. 'sub\a.pdf' is used as given, and only a bare name such as
                    // 'a.pdf' gets the InboxDirectory prefix.
                    if ((srcAttachPath.IndexOf(":\\") < 1) && (srcAttachPath.IndexOf("\\") < 0)) {
                        attachPath = configuration.InboxDirectory + "\\" + srcAttachPath;
                    }
                    else {
                        attachPath = srcAttachPath;
                    }

                    // workfile ends up as the destination of the last attachment moved, and that
                    // path names the XML record written below.
                    workfile = Gateways.FileGateway.MoveFile(attachPath, workdir + "\\" + Path.GetFileName(attachPath));
                }

                // The record is written even though nothing was sent, so the unauthorised folder
                // holds a reason next to the moved files.
                HandleException(new Exception("Unauthorized: Invalid user or password"), workfile);
            }
            else {
                string workfile = string.Empty;

                // Successful sends are filed under CompleteDirectory, using the same
                // dated-subfolder scheme.
                string strMoveDir = configuration.CompleteDirectory + "\\" + DateTime.Now.ToString("yyyyMMdd");
                Gateways.FileGateway.CreateWorkDirectory(strMoveDir);

                Gateways.FileGateway.MoveFile(path, strMoveDir + "\\" + Path.GetFileName(path));

                // move attachments
                for (int i = 0; i < objCtl.FileName.Count; i++) {
                    string attachPath = string.Empty;
                    string srcAttachPath = objCtl.FileName[i].ToString();

                    if ((srcAttachPath.IndexOf(":\\") < 1) && (srcAttachPath.IndexOf("\\") < 0)) {
                        attachPath = configuration.InboxDirectory + "\\" + srcAttachPath;
                    }
                    else {
                        attachPath = srcAttachPath;
                    }

                    // A failed move is retried once after 350 ms. A second failure is not caught
                    // here and propagates to GWControlFile's handler.
                    try {
                        workfile = Gateways.FileGateway.MoveFile(attachPath, strMoveDir + "\\" + Path.GetFileName(attachPath));
                    }
                    catch (Exception ex) {
                        log.Error($@"Move attachment error[126]: {attachPath} {ex.Message}");
                        Thread.Sleep(350);
                        workfile = Gateways.FileGateway.MoveFile(attachPath, strMoveDir + "\\" + Path.GetFileName(attachPath));
                    }
                }

                // Success is also recorded through HandleException, so the XML beside the last
                // moved attachment carries the returned message id in its ErrorInfo text.
                HandleException(new Exception("Message create success: " + result), workfile);
            }
        }

        /// <summary>
        /// Authenticates first, then turns the parsed lists into the arrays the dispatcher expects
        /// and sends them. Recipient-side lists are padded to the address count so that the service
        /// gets arrays of matching length.
        /// </summary>
        private static string SendFax() {
            string msgId = string.Empty;

            // Validateion of user
            long userID = ValidateControlFileUser();

            // Each array starts empty rather than null, so a list with no entries is passed as a
            // zero-length array.
            string[] recName = new string[0];
            string[] recCompany = new string[0];
            string[] recAddress = new string[0];
            string[] filename = new string[0];
            object[] filebinary = new object[0];
            bool[] isMerge = new bool[0];
            string[] docPaths = new string[0];
            string[] trkKeys = new string[0];
            string[] trkKeyNames = new string[0];
            bool[] isRaw = new bool[0];
            bool[] isEmail = new bool[0];
            string[] notification = new string[0];
            bool[] msf = new bool[0];
            bool[] mss = new bool[0];

            if (objCtl.RecipientAddress.Count > 0) {
                recAddress = new string[objCtl.RecipientAddress.Count];
                objCtl.RecipientAddress.CopyTo(recAddress);
            }

            // Missing companies are padded with empty strings. For example, three addresses and
            // one company give diffCount 2 and a list of three. With more companies than
            // addresses, diffCount is negative, the loop does nothing, and the longer list is sent
            // unchanged.
            if (objCtl.RecipientCompany.Count != objCtl.RecipientAddress.Count) {
                int diffCount = objCtl.RecipientAddress.Count - objCtl.RecipientCompany.Count;
                for (int i = 0; i < diffCount; i++) {
                    objCtl.RecipientCompany.Add("");
                }

                recCompany = new string[objCtl.RecipientCompany.Count];
                objCtl.RecipientCompany.CopyTo(recCompany);
            }
            else {
                recCompany = new string[objCtl.RecipientCompany.Count];
                objCtl.RecipientCompany.CopyTo(recCompany);
            }

            // Names get the same padding as companies, and a surplus of names is likewise sent as
            // it is.
            if (objCtl.RecipientName.Count != objCtl.RecipientAddress.Count) {
                int diffCount = objCtl.RecipientAddress.Count - objCtl.RecipientName.Count;
                for (int i = 0; i < diffCount; i++) {
                    objCtl.RecipientName.Add("");
                }

                recName = new string[objCtl.RecipientName.Count];
                objCtl.RecipientName.CopyTo(recName);
            }
            else {
                recName = new string[objCtl.RecipientName.Count];
                objCtl.RecipientName.CopyTo(recName);
            }

            // Each notification line adds one entry to each of MSFNotification, MSSNotification
            // and Notification, so these three stay in step with one another. The padding here
            // adds false for recipients beyond the last notification line.
            if (objCtl.MSFNotification.Count != objCtl.RecipientAddress.Count) {
                int diffCount = objCtl.RecipientAddress.Count - objCtl.MSFNotification.Count;
                for (int i = 0; i < diffCount; i++) {
                    objCtl.MSFNotification.Add(false);
                }

                msf = new bool[objCtl.MSFNotification.Count];
                objCtl.MSFNotification.CopyTo(msf);
            }
            else {
                msf = new bool[objCtl.MSFNotification.Count];
                objCtl.MSFNotification.CopyTo(msf);
            }

            if (objCtl.MSSNotification.Count != objCtl.RecipientAddress.Count) {
                int diffCount = objCtl.RecipientAddress.Count - objCtl.MSSNotification.Count;
                for (int i = 0; i < diffCount; i++) {
                    objCtl.MSSNotification.Add(false);
                }

                mss = new bool[objCtl.MSSNotification.Count];
                objCtl.MSSNotification.CopyTo(mss);
            }
            else {
                mss = new bool[objCtl.MSSNotification.Count];
                objCtl.MSSNotification.CopyTo(mss);
            }

            if (objCtl.Notification.Count != objCtl.RecipientAddress.Count) {
                int diffCount = objCtl.RecipientAddress.Count - objCtl.Notification.Count;
                for (int i = 0; i < diffCount; i++) {
                    objCtl.Notification.Add("");
                }

                notification = new string[objCtl.Notification.Count];
                objCtl.Notification.CopyTo(notification);
            }
            else {
                notification = new string[objCtl.Notification.Count];
                objCtl.Notification.CopyTo(notification);
            }

            // The filename and coverPageName cases append to FileName, DataBinary, IsDocMerge and
            // DocPath together. These four arrays therefore share one index per attachment and
            // need no padding.
            if (objCtl.FileName.Count > 0) {
                filename = new string[objCtl.FileName.Count];
                objCtl.FileName.CopyTo(filename);
            }

            if (objCtl.DataBinary.Count > 0) {
                filebinary = new object[objCtl.DataBinary.Count];
                objCtl.DataBinary.CopyTo(filebinary);
            }

            if (objCtl.IsDocMerge.Count > 0) {
                isMerge = new bool[objCtl.IsDocMerge.Count];
                objCtl.IsDocMerge.CopyTo(isMerge);
            }

            if (objCtl.DocPath.Count > 0) {
                docPaths = new string[objCtl.DocPath.Count];
                objCtl.DocPath.CopyTo(docPaths);
            }

            // AssignAddresses appends to IsEmail and IsRaw once per address, so they already match
            // RecipientAddress in length.
            if (objCtl.IsEmail.Count > 0) {
                isEmail = new bool[objCtl.IsEmail.Count];
                objCtl.IsEmail.CopyTo(isEmail);
            }

            if (objCtl.IsRaw.Count > 0) {
                isRaw = new bool[objCtl.IsRaw.Count];
                objCtl.IsRaw.CopyTo(isRaw);
            }

            if (objCtl.TrackingKeys.Count > 0) {
                trkKeys = new string[objCtl.TrackingKeys.Count];
                objCtl.TrackingKeys.CopyTo(trkKeys);

                // Each key gets a label generated from its position: two keys yield 'Tracking Key
                // 0' and 'Tracking Key 1'.
                trkKeyNames = new string[objCtl.TrackingKeys.Count];

                for (int i = 0; i < objCtl.TrackingKeys.Count; i++) {
                    trkKeyNames[i] = string.Format("Tracking Key {0}", i);
                }
            }

            // Ids below 3, including the -1 that ValidateControlFileUser returns when no user is
            // accepted, skip sending and produce the UNAUTHORIZED marker.
            if (userID >= 3) {
                if (objCtl.RecipientAddress.Count < 1) {
                    // This check runs only for an authenticated user, so an unauthorised file with
                    // no recipients is filed as unauthorised rather than thrown.
                    throw new Exception("Invalid recipient address. Must contain more that one address.");
                }

                // The configured default decides the cover page unless a nocover line appeared. In
                // that case, nocover 1 suppresses the cover page and nocover 0 forces it on.
                bool sendCover = configuration.InclSenderCoverPage;
                if (cpSet) {
                    if (!objCtl.NoCover) {
                        sendCover = true;
                    }
                    else if (objCtl.NoCover) {
                        sendCover = false;
                    }
                }

                // The message id returned here becomes the result that ParseCtlFile tests against
                // UNAUTHORIZED.
                msgId = disp.SendMessage(userID.ToString(), objCtl.SenderName, objCtl.SenderCompany, objCtl.Subject, objCtl.Notes,
                        objCtl.BillingCode, objCtl.ScheduleDate, objCtl.Priority, false,
                        configuration.InclSenderNotification, configuration.InclSenderNotification, sendCover, trkKeyNames, trkKeys,
                        recName, recCompany, recAddress, isRaw, isEmail, notification, msf, mss,
                        filename, docPaths, filebinary, isMerge);

                log.Debug("msg sent: " + msgId);
            }
            else {
                msgId = "UNAUTHORIZED";
            }

            return msgId;
        }

        /// <summary>
        /// Resolves the control file's user to a dispatcher id, falling back to DefaultUsername
        /// when anonymous use is allowed. Returns -1 when there is no user name and no anonymous
        /// fallback; dispatcher exceptions are logged and rethrown.
        /// </summary>
        private static long ValidateControlFileUser() {
            long fxUserID = -1;
            string userName = objCtl.UserName;
            try {
                // Check username of the control file.
                if (string.IsNullOrEmpty(objCtl.UserName)) {
                    // With no name and anonymous use disabled, fxUserID stays -1 and the file ends
                    // up as unauthorised.
                    if (configuration.AllowAnonymousUser) {
                        userName = configuration.DefaultUsername;
                        fxUserID = disp.AuthenticateGateway((long)FAXREST.FERPA_LOGIN_TYPE.TYPE_MSG_GATEWAY, userName);
                    }

                    return fxUserID;
                }

                // Remove prefix before Authentication
                if (!string.IsNullOrEmpty(configuration.UsernamePrefix)) {
                    if (userName.StartsWith(configuration.UsernamePrefix)) {
                        userName = userName.Remove(0, (configuration.UsernamePrefix).Length);
                    }
                }

                fxUserID = disp.AuthenticateGateway((long)FAXREST.FERPA_LOGIN_TYPE.TYPE_MSG_GATEWAY, userName);

                // A rejected named user is retried once as DefaultUsername when anonymous use is
                // allowed, and the second result is returned whatever it is.
                if (fxUserID < 3) {
                    if (configuration.AllowAnonymousUser) {
                        userName = configuration.DefaultUsername;
                        fxUserID = disp.AuthenticateGateway((long)FAXREST.FERPA_LOGIN_TYPE.TYPE_MSG_GATEWAY, userName);
                        log.Info("allow anonymous authentication triggered.");
                    }
                }
            }
            catch (Exception ex) {
                log.Error("User validation error: " + ex.Message);
                throw;
            }

            return fxUserID;
        }

        /// <summary>
        /// Applies one split control-file line to objCtl, chosen by its first piece; unknown keys
        /// are ignored. A key with no value leaves ctlVal with one element, so ctlVal[1] throws
        /// IndexOutOfRangeException in every named case except subject, which catches it and uses
        /// an empty subject.
        /// </summary>
        private static void AssignCtlObject(string[] ctlVal) {
            string fldName = ctlVal[0];

            switch (fldName) {
                case "userName":
                    objCtl.UserName = ctlVal[1].Trim();
                    break;
                case "priority":
                    // Convert.ToInt32 throws FormatException for a non-numeric priority, and that
                    // aborts the whole file.
                    objCtl.Priority = Convert.ToInt32(ctlVal[1]);
                    break;
                case "schedule":
                    // Multi-piece values are rejoined with colons, so 'schedule:10:30' splits into
                    // three pieces and is rebuilt as '10:30'. Unlike the single-piece form, the
                    // rejoined form is not trimmed, so leading spaces after the first colon
                    // survive.
                    if (ctlVal.Length > 2) {
                        string scheddt = string.Empty;
                        for (int i = 1; i < ctlVal.Length; i++) {
                            scheddt += ctlVal[i] + ":";
                        }
                        objCtl.ScheduleDate = scheddt.TrimEnd(':');

                        log.Debug("Schedule date value: " + objCtl.ScheduleDate);
                    }
                    else {
                        objCtl.ScheduleDate = ctlVal[1].Trim();
                    }
                    break;
                case "subject":
                    if (ctlVal.Length > 2) {
                        string subj = string.Empty;
                        for (int i = 1; i < ctlVal.Length; i++) {
                            subj += ctlVal[i] + ":";
                        }
                        objCtl.Subject = subj.TrimEnd(':');
                    }
                    else {

                        try {
                            objCtl.Subject = ctlVal[1].Trim();
                        }
                        catch (Exception ex) {
                            log.ErrorFormat("Subject not found. Set to empty value. Err:{0}", ex.Message);
                        
                            objCtl.Subject = string.Empty;
                        }

                    }
                    break;
                case "notes":
                    if (ctlVal.Length > 2) {
                        string notes = string.Empty;
                        for (int i = 1; i < ctlVal.Length; i++) {
                            notes += ctlVal[i] + ":";
                        }
                        objCtl.Notes = notes.TrimEnd(':');
                    }
                    else {
                        objCtl.Notes = ctlVal[1].Trim();
                    }
                    break;
                case "trackingKey":
                    if (ctlVal.Length > 2) {
                        string trkkey = string.Empty;
                        for (int i = 1; i < ctlVal.Length; i++) {
                            trkkey += ctlVal[i] + ":";
                        }
                        objCtl.TrackingKeys.Add(trkkey.TrimEnd(':'));
                    }
                    else {
                        objCtl.TrackingKeys.Add(ctlVal[1].Trim());
                    }
                    break;
                case "senderName":
                    if (ctlVal.Length > 2) {
                        string sendername = string.Empty;
                        for (int i = 1; i < ctlVal.Length; i++) {
                            sendername += ctlVal[i] + ":";
                        }
                        objCtl.SenderName = sendername.TrimEnd(':');
                    }
                    else {
                        objCtl.SenderName = ctlVal[1].Trim();
                    }
                    break;
                case "senderCompany":
                    if (ctlVal.Length > 2) {
                        string sendercomp = string.Empty;
                        for (int i = 1; i < ctlVal.Length; i++) {
                            sendercomp += ctlVal[i] + ":";
                        }
                        objCtl.SenderCompany = sendercomp.TrimEnd(':');
                    }
                    else {
                        objCtl.SenderCompany = ctlVal[1].Trim();
                    }
                    break;
                case "senderAddress":
                    objCtl.SenderAddress = ctlVal[1].Trim();
                    break;
                case "billingCode":
                    if (ctlVal.Length > 2) {
                        string billCode = string.Empty;
                        for (int i = 1; i < ctlVal.Length; i++) {
                            billCode += ctlVal[i] + ":";
                        }
                        // Trim(':') strips colons from both ends, where the other keys strip only
                        // the trailing one. No piece can contain a colon, so the joined text never
                        // starts with one and the result is the same as TrimEnd.
                        objCtl.BillingCode = billCode.Trim(':');
                    }
                    else {
                        objCtl.BillingCode = ctlVal[1].Trim();
                    }
                    break;
                case "coverPageName":
                    // A cover page goes into the attachment lists as a merge document with no
                    // binary. This keeps FileName, IsDocMerge, DocPath and DataBinary at equal
                    // lengths.
                    objCtl.CoverPageName = ctlVal[1].Trim();

                    objCtl.FileName.Add(objCtl.CoverPageName);
                    objCtl.IsDocMerge.Add(true);
                    objCtl.DocPath.Add(string.Empty);
                    objCtl.DataBinary.Add(null);
                    break;
                case "nocover":
                    cpSet = true;
                    // The value must be an integer: 0 maps to false and any other integer to true.
                    // Text such as 'true' makes int.Parse throw FormatException.
                    objCtl.NoCover = Convert.ToBoolean(int.Parse(ctlVal[1]));
                    break;
                case "recipientName":
                    if (ctlVal.Length > 2) {
                        string name = string.Empty;
                        for (int i = 1; i < ctlVal.Length; i++) {
                            name += ctlVal[i] + ":";
                        }
                        objCtl.RecipientName.Add(name.TrimEnd(':'));
                    }
                    else {
                        objCtl.RecipientName.Add(ctlVal[1].Trim());
                    }
                    break;
                case "recipientCompany":
                    if (ctlVal.Length > 2) {
                        string comp = string.Empty;
                        for (int i = 1; i < ctlVal.Length; i++) {
                            comp += ctlVal[i] + ":";
                        }
                        objCtl.RecipientCompany.Add(comp.TrimEnd(':'));
                    }
                    else {
                        objCtl.RecipientCompany.Add(ctlVal[1].Trim());
                    }
                    break;
                case "recipientAddress":
                    // Only the second piece is used, so anything after a further colon in an
                    // address line is dropped.
                    AssignAddresses(ctlVal[1].Trim());
                    break;
                case "filename":
                    string fullpath = string.Empty;
                    if (ctlVal.Length > 2) {
                        // A drive path such as 'C:\in\a.pdf' splits at its colon into 'C' and
                        // '\in\a.pdf', which are rejoined here. Only the first two pieces are
                        // used, so any later colon-separated text is dropped.
                        fullpath = ctlVal[1] + ":" + ctlVal[2];
                        objCtl.FileName.Add(fullpath.Trim());
                    }
                    else {
                        objCtl.FileName.Add(ctlVal[1].Trim());
                        fullpath = ctlVal[1].Trim();
                    }


                    objCtl.IsDocMerge.Add(false);
                    objCtl.DocPath.Add(string.Empty);
                    // The file is read into memory during parsing. A missing or disallowed
                    // attachment therefore throws here, and the whole control file goes to the
                    // exception folder.
                    byte[] fileBin = ConvertFileToByte(fullpath);
                    objCtl.DataBinary.Add(fileBin);

                    break;
                case "notification":
                    // Each notification line also adds fixed flags: false to MSFNotification and
                    // true to MSSNotification.
                    objCtl.Notification.Add(ctlVal[1].Trim());
                    objCtl.MSFNotification.Add(false);
                    objCtl.MSSNotification.Add(true);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Adds one entry to each of RecipientAddress, IsRaw and IsEmail, so the three lists keep
        /// the same length.
        /// </summary>
        private static void AssignAddresses(string addr) {
            objCtl.RecipientAddress.Add(addr);
            objCtl.IsRaw.Add(configuration.IsRaw);

            if (IsEmail(addr)) {
                objCtl.IsEmail.Add(true);
            }
            else {
                objCtl.IsEmail.Add(false);
            }
        }

        /// <summary>
        /// Reports whether an address looks like an email, ignoring a trailing FMT=PDF or FMT=TIF
        /// suffix matched without regard to case. An address ending in ' fmt=pdf' loses those seven
        /// characters and is upper-cased, and the remaining text is trimmed and tested against the
        /// pattern.
        /// </summary>
        private static bool IsEmail(string addr) {
            string pdfSuffix = "FMT=PDF";
            string tifSuffix = "FMT=TIF";

            if (addr.ToUpper().EndsWith("FMT=PDF")) {
                addr = addr.ToUpper().Substring(0, addr.Length - pdfSuffix.Length);
            }
            else if (addr.ToUpper().EndsWith("FMT=TIF")) {
                addr = addr.ToUpper().Substring(0, addr.Length - tifSuffix.Length);
            }

            // The pattern accepts a local part of word characters, hyphens and dots, then an @,
            // then either dotted name labels or a bracketed three-part numeric prefix. It ends in
            // a final part of 2 to 4 letters or 1 to 3 digits. Upper-casing does not affect the
            // result, because the character classes cover both cases.
            string strRegex = @"^([\w-\.]+)@((\[[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([\w-]+\.)+))([a-zA-Z]{2,4}|[0-9]{1,3})(\]?)$";
            return System.Text.RegularExpressions.Regex.IsMatch(addr.Trim(), strRegex);
        }

        /// <summary>
        /// Returns the whole content of an allowed attachment, resolving bare names against
        /// InboxDirectory and waiting for the file to appear. Throws for a disallowed extension, or
        /// for a file that still does not exist after the wait.
        /// </summary>
        private static byte[] ConvertFileToByte(string filename) {
            byte[] data = null;

            if (IsFileAllowed(Path.GetExtension(filename))) {
                // Uses the same relative-path rule as the exception path in GWControlFile: with no
                // drive colon-backslash and no leading double backslash, the name is taken to be
                // under the inbox.
                if (filename.IndexOf(":\\") < 1) {
                    if (!filename.StartsWith(@"\\")) {
                        filename = configuration.InboxDirectory + "\\" + filename;
                    }
                }

                try {
                    // Polls for the file up to RetryAttempt times, 500 ms apart, and setting ctr
                    // past the limit ends the loop once the file exists. With RetryAttempt 4 and
                    // no file the wait is 2 seconds; with 0 or less there is no wait.
                    for (int ctr = 0; ctr < configuration.RetryAttempt; ctr++) {
                        if (IsFileReady(filename)) {
                            ctr = (configuration.RetryAttempt) + 1;
                        }
                        else {
                            Thread.Sleep(500);
                        }
                    }

                    if (File.Exists(filename)) {
                        using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read)) {
                            BinaryReader br = new BinaryReader(fs);
                            // Convert.ToInt32 throws OverflowException for files larger than
                            // int.MaxValue bytes, so larger attachments fail here.
                            int len = Convert.ToInt32(fs.Length);
                            data = br.ReadBytes(len);
                            br.Close();
                        }
                    }
                    else {
                        throw new Exception("Invalid file. Does not exist: " + filename);
                    }
                }
                catch (Exception ex) {
                    throw ex;
                }
            }
            else {
                throw new Exception("File attachment not permitted.");
            }

            return data;
        }

        /// <summary>
        /// With InputFileType empty, every extension is allowed. Otherwise only that single
        /// extension is, compared without dots and ignoring case, so '.Pdf' matches a setting of
        /// 'pdf'.
        /// </summary>
        private static bool IsFileAllowed(string ext) {
            bool safe = false;
            string allowedExt = ext.Replace(".", "");

            if (string.IsNullOrEmpty(configuration.InputFileType)) {
                safe = true;
            }
            else {
                if (allowedExt.Trim().ToUpper().Equals(configuration.InputFileType.ToUpper())) {
                    safe = true;
                }
            }

            return safe;
        }

        /// <summary>
        /// Readiness is judged by existence alone, so a file that exists but is still being written
        /// counts as ready.
        /// </summary>
        private static bool IsFileReady(string file) {
            bool ready = false;

            if (File.Exists(file)) {
                ready = true;
            }
            else {
                ready = false;
            }

            return ready;
        }

        /// <summary>
        /// Checks that a parsed object has a recipient and an attachment, throwing if not, and
        /// fills a missing user name from DefaultUsername. Returns true only when the object
        /// carried its own user name; a substituted default returns false even though nothing is
        /// thrown.
        /// </summary>
        private static bool ValidateControlFileObject(GatewayObject obj) {
            bool res = false;

            if (obj.RecipientAddress.Count < 1) {
                throw new Exception("Missing recipient address. At least one recipient address is required.");
            }

            if (obj.FileName.Count < 1) {
                throw new Exception("Missing file. At least one file attachment is required.");
            }

            if (string.IsNullOrEmpty(obj.UserName)) {
                if (string.IsNullOrEmpty(configuration.DefaultUsername)) {
                    throw new Exception("Missing username in control file and no default username specified.");
                }
                else {
                    obj.UserName = configuration.DefaultUsername;
                }
            }
            else {
                res = true;
            }

            return res;
        }

        /// <summary>
        /// Serialises the message and the full exception text into an fException XML file named
        /// path plus '.xml', overwriting any file already at that name.
        /// </summary>
        private static void HandleException(Exception ex, string path) {
            fException ferr = new fException();
            ferr.ErrorInfo = ex.Message;
            ferr.ExtendedInfo = ex.ToString();

            string errFilePath = string.Format("{0}.xml", path);

            System.Xml.Serialization.XmlSerializer xs = new System.Xml.Serialization.XmlSerializer(typeof(fException));
            System.IO.StreamWriter writer = new System.IO.StreamWriter(errFilePath);
            xs.Serialize(writer, ferr);
            writer.Flush();
            writer.Close();
        }

        /// <summary>
        /// Returns true when the cached channel is open; otherwise tears down and rebuilds the
        /// factory and channel for the scheme of FXServer. Failures to open are logged and reported
        /// as false rather than thrown.
        /// </summary>
        private static bool OpenWCFConnection() {

            bool ret = false;
            lock (wcfObj) {
                if (theClient == null || theClient.State != CommunicationState.Opened) {

                    if (theClient != null) {
                        log.DebugFormat("connection state: {0} - {1}", theClient.State.ToString(), DateTime.Now.ToString());
                    }

                    CloseWCFConnection();

                    try {
                        // set appropriate binding depending on https or net.tcp 
                        if (!configuration.FXServer.StartsWith("https:", StringComparison.CurrentCultureIgnoreCase)) {
                            if (!configuration.FXServer.StartsWith("net.tcp:", StringComparison.CurrentCultureIgnoreCase)) {
                                binding = new WSHttpBinding(SecurityMode.None, true);
                                binding.CloseTimeout = TimeSpan.FromMinutes(3);
                                binding.OpenTimeout = TimeSpan.FromMinutes(3);
                                binding.SendTimeout = TimeSpan.FromMinutes(3);
                                binding.ReceiveTimeout = TimeSpan.FromMinutes(3);
                                binding.ReliableSession.Ordered = true;
                                binding.MaxReceivedMessageSize = 51200000;
                                binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.None;

                                theFactory = new ChannelFactory<wfDispatcherChannel>(binding, endPoint);
                            }
                            else {
                                var nettcp = new NetTcpBinding(SecurityMode.None, true);

                                nettcp.SendTimeout = TimeSpan.FromMinutes(3);
                                nettcp.ReceiveTimeout = TimeSpan.FromMinutes(3);
                                nettcp.OpenTimeout = TimeSpan.FromMinutes(3);
                                nettcp.CloseTimeout = TimeSpan.FromMinutes(3);
                                nettcp.ReliableSession.Ordered = true;
                                nettcp.MaxReceivedMessageSize = 51200000;
                                nettcp.Security.Transport.ClientCredentialType = TcpClientCredentialType.None;

                                theFactory = new ChannelFactory<wfDispatcherChannel>(nettcp, endPoint);
                            }
                        }
                        else {
                            var httpscust = new CustomBinding();
                            httpscust.ReceiveTimeout = TimeSpan.FromMinutes(3);
                            httpscust.SendTimeout = TimeSpan.FromMinutes(3);
                            httpscust.OpenTimeout = TimeSpan.FromMinutes(3);
                            httpscust.CloseTimeout = TimeSpan.FromMinutes(3);

                            httpscust.Elements.Add(new TextMessageEncodingBindingElement());
                            httpscust.Elements.Add(new ReliableSessionBindingElement());

                            // The transport element is added last, because a CustomBinding needs
                            // its transport at the bottom of the element stack.
                            var httpsTransport = new HttpsTransportBindingElement();
                            httpsTransport.AuthenticationScheme = System.Net.AuthenticationSchemes.Anonymous;
                            httpsTransport.MaxReceivedMessageSize = 51200000;

                            httpscust.Elements.Add(httpsTransport);

                            theFactory = new ChannelFactory<wfDispatcherChannel>(httpscust, endPoint);
                        }

                        // Open is called explicitly so that a connection failure surfaces here,
                        // inside the try, rather than on the first service call.
                        theClient = theFactory.CreateChannel();
                        theClient.Open();

                        log.DebugFormat("connection is open: {0} | state: {1}", endPoint.Uri.AbsoluteUri, theClient.State.ToString());
                    }
                    catch (Exception ex) {
                        log.Error("open conn error: " + ex.Message);
                        ret = false;
                        return ret;
                    }
                }
                else {
                    ret = true;
                    return ret;
                }
            }

            // Reached only after a rebuild, so the result reflects the state of the new channel.
            if (theClient != null) {
                if (theClient.State == CommunicationState.Opened) {
                    return true;
                }
                else {
                    return false;
                }
            }
            else {
                return false;
            }
        }

        /// <summary>
        /// Closes the channel only if it is open, then the factory, logging failures rather than
        /// throwing them. Both fields are nulled either way, so the next open starts from nothing.
        /// It takes no lock itself; OpenWCFConnection calls it while holding wcfObj.
        /// </summary>
        private static void CloseWCFConnection() {

            if (theClient != null) {
                try {
                    if (theClient.State == CommunicationState.Opened) {
                        theClient.Close();
                    }
                }
                catch (Exception ex) {
                    log.Error("closing connection error: " + ex.Message);
                }

                theClient = null;
            }

            if (theFactory != null) {
                try {
                    theFactory.Close();
                }
                catch (Exception ex) {
                    log.Error("factory closing error: " + ex.Message);
                }

                theFactory = null;
            }
        }

        /// <summary>
        /// Accepts a server certificate only when there are no SSL policy errors. It is registered
        /// on ServicePointManager, so it applies to every HTTPS request made through that manager
        /// in the process, not just to this class.
        /// </summary>
        static private bool ValidateRemoteCertificate(Object sender, X509Certificate cert, X509Chain chain, System.Net.Security.SslPolicyErrors policyError) {
            return policyError == System.Net.Security.SslPolicyErrors.None;
        }

    }
}
