/*
 * A Windows service that pulls render jobs from a remote queue, turns each job's documents into
 * TIFF files and reports the results back over WCF. OnStart starts the document server, loads
 * settings, resets the in-progress job file (JobInProc.xml) and starts qTimer. Each tick runs
 * CheckQ, which probes the server, fetches one job, copies its rendering settings into instance
 * fields, records it in the job file and calls DoRenderJob. DoRenderJob loads the job XML and
 * renders every input through GetInputStream and the private RenderDoc, which reuse an existing
 * TIFF when one is present. It optionally rewrites page-count tokens in cover pages, joins the
 * pages into one output TIFF per recipient, and reports each outcome through CallWCF, which opens
 * a new channel for every call and closes it afterwards. The public RenderDoc overloads read and
 * write the shared settings fields, so a job's settings carry into the renders that follow until
 * the next job replaces them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Data.SqlClient;
using System.Configuration;
using System.Timers;
using System.Threading;
using System.ServiceProcess;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Channels;
using RenderAgent.ASMXRendering;
using BRIRONIX.BL.UT.Parser;
using BRIRONIX.Entity.Job;
using BRIRONIX.DocumentFactory;
using BRIRONIX.Network.IO;
using BRIRONIX.Secure;
using log4net.Config;
using BRIRONIX.Img.Util;
using System.Net;
using System.Net.Security;

namespace RenderAgent
{
    /// <summary>
    /// Render Agent Service
    /// </summary>
    public partial class RenderAgent : ServiceBase
    {
        /// <summary>
        /// Chooses the remote operation in CallWCF; each value has its own fixed layout for the
        /// object[] argument array, which CallWCF casts position by position.
        /// </summary>
        private enum WCFMethod
        {
            UpdateRenderJobStatus,
            /// <summary>
            /// Expects a 12-element array; DoRenderJob builds it in two places, and both must keep
            /// the same order and types.
            /// </summary>
            UpdateWFRendering,
            GetFailedRender,
            RetrieveRenderJobQ,
        }

        /// <summary>
        /// The connection used by MonitorQueue, which opens and closes it on each call. The
        /// connection string is read while fields initialise, before the constructor's try block
        /// runs, so a missing "WelsaRixConnect" entry throws out of construction itself.
        /// </summary>
        private readonly SqlConnection thisConnection = new SqlConnection(ConfigurationManager.ConnectionStrings["WelsaRixConnect"].ToString());
        /// <summary>
        /// Polls the queue. LoadRenderConfig sets its idle interval, CheckQ shortens it to 100 ms
        /// after a job, and qTimer_Elapsed also uses it as the lock object.
        /// </summary>
        private System.Timers.Timer qTimer;
        /// <summary>
        /// One converter shared by every render. Each RenderDoc overload sets its engine, encoding,
        /// resolution, page type and timeout before converting, and any property an overload leaves
        /// unset keeps the value from an earlier call.
        /// </summary>
        private BRIRONIX.DocumentFactory.Render docServer = new BRIRONIX.DocumentFactory.Render();
        private static log4net.ILog log = log4net.LogManager.GetLogger(typeof(RenderAgent));
        /// <summary>
        /// Watches the service's own .exe.config; it is created in the constructor but only enabled
        /// in OnStart, after the first settings load.
        /// </summary>
        private System.IO.FileSystemWatcher watcher;

        private string _mode = string.Empty;
        /// <summary>
        /// True when the last queue query or change notification failed; MonitorQueue then keeps
        /// polling by timer instead of waiting for a notification.
        /// </summary>
        private bool sqlDependencyError = false;
        private string _deDitherMode = string.Empty;
        private bool _enableColorImg = false;
        /// <summary>
        /// When false, a single-input job whose input is already a .tif has its bytes copied to the
        /// output unchanged; the value is also passed to JoinTiff. The "ManipulateTif" setting
        /// overrides it.
        /// </summary>
        private bool _manipulateTiff = true;
        /// <summary>
        /// Holds the "Server" setting, used by OpenWCFConnection as the endpoint address; its
        /// scheme (https, net.tcp or other) decides which binding is built.
        /// </summary>
        private string _server = string.Empty;

        /// <summary>
        /// Engine names used when the matching *RenderingEngine setting is absent; LoadRenderConfig
        /// replaces each one that is present.
        /// </summary>
        private string _pdfRenderEngine = "Aspose";
        private string _docRenderEngine = "Aspose";
        private string _xlsRenderEngine = "Aspose";
        /// <summary>
        /// Path of the in-progress job file in the service's base directory, with a backslash added
        /// when missing, e.g. base "C:\Svc" gives "C:\Svc\JobInProc.xml".
        /// </summary>
        private static string _counterPath = string.Format("{0}JobInProc.xml", AppDomain.CurrentDomain.BaseDirectory.EndsWith("\\") ? AppDomain.CurrentDomain.BaseDirectory : AppDomain.CurrentDomain.BaseDirectory + "\\");
        private string _downloadURL = string.Empty;
        /// <summary>
        /// These three feed the string-ID RenderDoc overloads. CheckQ overwrites them from each
        /// job, and the single-input overload overwrites _pageType with the page size the converter
        /// detects.
        /// </summary>
        private PageTypes _pageType = PageTypes.Letter;
        private TIFEncodingModes _outputFileType = TIFEncodingModes.Tif_G4;
        private OutputResolutions _resolution = OutputResolutions.Fax200dpi;
   

        /// <summary>
        /// Idle poll interval in milliseconds, derived from the Timer setting in seconds, e.g.
        /// Timer=30 gives 30000.
        /// </summary>
        private int _qInterval = 0;
        private int _timer = 0;
        private int _interval = 0;
        /// <summary>
        /// Copied into docServer.JobTimeout before every conversion.
        /// </summary>
        private int _timeout = 0;

        /// <summary>
        /// The job's settings in the remote service's enum types. CheckQ sets them, and DoRenderJob
        /// hands them to TiffMgr when joining; paperSize can be changed by a single-document render
        /// in between.
        /// </summary>
        private RenderResolution faxReso = RenderResolution.Fax400dpi;
        private RenderOutputType renderOPT = RenderOutputType.G4;
        private RenderPaperSize paperSize = RenderPaperSize.PaperTypeLetter;
        /// <summary>
        /// Per-job flag from CheckQ; when true, each single-document render removes blank pages and
        /// returns the reduced page count.
        /// </summary>
        private bool skipBlank = false;

        /// <summary>
        /// Sets up logging, the config watcher, the poll timer and TLS handling. Any failure is
        /// written to the event log, so the service object is still created, possibly without a
        /// watcher or timer.
        /// </summary>
        public RenderAgent()
        {
            InitializeComponent();
            try
            {
                // Logging settings come from RenderAgentLog.config in the base directory and are
                // reloaded whenever that file changes.
                log4net.Config.XmlConfigurator.ConfigureAndWatch(new FileInfo(AppDomain.CurrentDomain.BaseDirectory + "RenderAgentLog.config"));

                this.watcher = new FileSystemWatcher();
                this.watcher.Path = AppDomain.CurrentDomain.BaseDirectory;
                // Only LastWrite changes to files matching the filter raise Changed; the watcher
                // stays off until OnStart enables it.
                this.watcher.NotifyFilter = NotifyFilters.LastWrite;
                this.watcher.Filter = "*RenderAgent.exe.config";
                this.watcher.Changed += new FileSystemEventHandler(watcher_Changed);

                this.qTimer = new System.Timers.Timer();
                this.qTimer.Elapsed += new ElapsedEventHandler(qTimer_Elapsed);

                // ServicePointManager settings are process-wide, so they also cover the HEAD
                // probe, the ASMX call and the HTTPS WCF binding.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                // Added with += to the process-wide callback; the handler accepts a server
                // certificate only when there are no SSL policy errors.
                ServicePointManager.ServerCertificateValidationCallback += ValidateRemoteCertificate;
            }
            catch(Exception ex)
            {
                EventLog.WriteEntry("RenderAgent", "Error initialize service: " + ex.Message, System.Diagnostics.EventLogEntryType.Error, 49); 
            }
        }

        /// <summary>
        /// Lets a console host start the service logic by calling the protected OnStart directly.
        /// </summary>
        public void OnStartConsole(string[] args)
        {
            this.OnStart(args);
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on thread-pool threads; the lock keeps two CheckQ
        /// runs from overlapping if ticks arrive close together.
        /// </summary>
        private void qTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            lock (this.qTimer)
            {
                this.CheckQ();
            }
        }

        /// <summary>
        /// A single save can raise Changed more than once, so settings may be reloaded several
        /// times in a row. RefreshSection must run first, or AppSettings would return the cached
        /// values.
        /// </summary>
        private void watcher_Changed(object sender, FileSystemEventArgs e)
        {
            log.Info("config file change detected");
            Console.WriteLine("config file change detected");
            ConfigurationManager.RefreshSection("appSettings");
            LoadRenderConfig();
        }

        /// <summary>
        /// Order matters: the converter process starts, settings load (setting _server and the
        /// timer interval), the watcher is enabled, the job file is reset, and only then does
        /// polling begin.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            try
            {
                docServer.StartServerProcess();

                log.Info("Render agent started");
                Console.WriteLine("Render agent started");

                // Must run before the EndpointAddress below is built from _server; enabling the
                // watcher afterwards keeps a reload from running in parallel with this first load.
                LoadRenderConfig();
                log.Info("Render configuration loaded");
                Console.WriteLine("Render configuration loaded");

                this.watcher.EnableRaisingEvents = true;

                FileInfo info = new FileInfo(_counterPath);
                endPoint = new EndpointAddress(_server);
                binding.MaxReceivedMessageSize = 25600000;
                binding.ReaderQuotas.MaxDepth = 64;
                binding.ReaderQuotas.MaxStringContentLength = 25600000;
                binding.ReaderQuotas.MaxArrayLength = 25600000;
                binding.ReaderQuotas.MaxBytesPerRead = 4096;
                binding.ReaderQuotas.MaxNameTableCharCount = 16384;

                // A job file left by an earlier run is only read so its job ID can be logged; it
                // is then overwritten with an empty CurrentJob, so that job is not resumed here.
                if (info.Exists)
                {
                    log.DebugFormat("reading current job file {0}", _counterPath.Trim());
                    Console.WriteLine("reading current job file {0}", _counterPath.Trim());

                    CurrentJob cur = this.ReadCounterFile();
                    // ReadCounterFile returns null when deserialization fails (and deletes the
                    // file), so null and a blank JobID both skip the log lines.
                    if (cur != null && !string.IsNullOrEmpty(cur.JobID.Trim()))
                    {
                        log.DebugFormat("Job found: {0}", cur.JobID.Trim());
                        Console.WriteLine("Job found: {0}", cur.JobID.Trim());
                    }

                    this.CreateCounterFile(new CurrentJob());
                } else
                {
                    log.DebugFormat("Create current job file {0}", _counterPath.Trim());
                    Console.WriteLine("Create current job file {0}", _counterPath.Trim());

                    this.CreateCounterFile(new CurrentJob());
                }

                log.Debug("queue monitor starting");
                // The first CheckQ runs one interval after this, not immediately.
                this.StartTimer();

            } catch(Exception ex) {

                // Because the exception is caught, OnStart returns normally and the service is
                // reported as running even when startup failed partway.
                EventLog.WriteEntry("RenderAgent", "Start service error. " + ex.Message, System.Diagnostics.EventLogEntryType.Error, 84);
            }
        }

        /// <summary>
        /// Stops config reloads first, then polling, then drops any WCF channel still held.
        /// </summary>
        protected override void OnStop()
        {
            this.watcher.EnableRaisingEvents = false;
            this.StopTimer();
            this.CloseWCFConnection();
        }

        /// <summary>
        /// Counts queue rows with status 5. If any are found, polling continues; if none are found
        /// and the query worked, the timer stops and a one-shot SQL change notification calls
        /// OnJobDetected; after an error, polling continues.
        /// </summary>
        private void MonitorQueue()
        {
            Console.WriteLine("Monitoring Queue...");
            log.InfoFormat("Monitoring Queue...");

            int queueLength = 0;
            SqlCommand command = thisConnection.CreateCommand();
            command.CommandText = @"
                SELECT [xRenderJobID]     
                FROM [dbo].[fxtb_WF_Render_Jobs]
                WHERE xRenderStatus = 5";
            // Clears any notification request already on the command; the SqlDependency created
            // next attaches its own, and that request is registered when the command executes.
            command.Notification = null;

            // Has to be created before ExecuteReader so that this query's results are the ones
            // subscribed for change notifications.
            SqlDependency dependency = new SqlDependency(command);

            try
            {
                thisConnection.Open();
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    // Only the row count is used; the job IDs that are read are discarded.
                    while (reader.Read())
                    {
                        queueLength++;
                    }
                }

                this.sqlDependencyError = false;
            } catch (Exception ex)
            {
                Console.WriteLine("[MonitorQueue] Error: {0}", ex.Message);
                log.ErrorFormat("[MonitorQueue] Error: {0}", ex.Message);
                // On failure: short pause, record the error so the empty-queue branch below keeps
                // the timer running, and restart polling.
                System.Threading.Thread.Sleep(100);
                this.sqlDependencyError = true;
                this.StartTimer();
            } finally
            {
                // Closed on both the success and the failure path, so each call opens a fresh
                // connection.
                thisConnection.Close();
            }

            Console.WriteLine("Current unprocessed jobs in queue [{0}]", queueLength);
            log.InfoFormat("Current unprocessed jobs in queue [{0}]", queueLength);

            Console.WriteLine("SqlDependencyError: {0}", sqlDependencyError);

            // Decision: rows found starts the timer; no rows and no error stops the timer and
            // waits for a notification; no rows after an error keeps the timer as a fallback.
            if (queueLength > 0)
            {
                Console.WriteLine("Monitor Q rowcount:{0} , proceed enable timer", queueLength);
                this.StartTimer();
            }
            else
            {
                if (!sqlDependencyError)
                {
                    Console.WriteLine("row count 0, disable timer. start dependency.");
                    this.StopTimer();
                    // The handler is attached after the query ran; a SqlDependency fires at most
                    // once, so each wait needs a new query and dependency.
                    dependency.OnChange += new OnChangeEventHandler(OnJobDetected);
                } else
                {
                    this.StartTimer();
                }
            }
        }

        /// <summary>
        /// Handles the one-shot change notification. Insert or Update runs CheckQ directly on the
        /// notification's thread; any other notification type sets the error flag and falls back to
        /// timer polling.
        /// </summary>
        private void OnJobDetected(object sender, SqlNotificationEventArgs e)
        {
            SqlDependency dependency = sender as SqlDependency;
            Console.WriteLine("SqlChangedInfo: {0}", e.Info.ToString());
            log.InfoFormat("SqlChangedInfo: {0} - Dependency id:{1}", e.Info.ToString(), dependency.Id);

            // Removing works with a new delegate instance because delegates compare equal when
            // they share target and method.
            dependency.OnChange -= new OnChangeEventHandler(OnJobDetected);

            if (e.Info == SqlNotificationInfo.Insert || e.Info == SqlNotificationInfo.Update)
            {
                sqlDependencyError = false;
                Console.WriteLine("New Job Detected!");
                log.InfoFormat("New Job Detected!");
                this.CheckQ();
            } else
            {
                this.sqlDependencyError = true;
                this.StartTimer();
            }
        }

        /// <summary>
        /// Kills every process named "printdisp" outside session 0, before each conversion;
        /// failures are only logged, so rendering goes ahead anyway.
        /// </summary>
        private void KillActmask()
        {
            try
            {
                foreach(Process p in Process.GetProcessesByName("printdisp"))
                {
                    // Session 0 is the non-interactive services session, so only instances in
                    // other sessions are killed.
                    if(p.SessionId != 0)
                    {
                        p.Kill();
                    }
                }
            } catch(Exception ex)
            {
                log.ErrorFormat("Kill Actmask exception: {0}", ex.Message);
            }
        }

        /// <summary>
        /// One poll cycle: probe the server, fetch at most one job, map its settings into fields,
        /// render it, and choose the next interval (100 ms after a job, the configured interval
        /// when idle).
        /// </summary>
        private void CheckQ()
        {
            PickAndDropJob job = null;
            string jobID = string.Empty;
            string jobPath = string.Empty;
            bool isReRender = false;
            long messageID = 0;
            bool renderDocument = false;
            // The timer stays off during the whole render so no new tick starts a second cycle;
            // the finally block restarts it on every path.
            this.StopTimer();

            try
            {
                // When the HEAD probe fails no job is fetched, and the timer restarts with
                // whatever interval it had.
                if (IsServerOnline())
                {
                    // Goes through CallWCF, which first opens the WCF channel even though
                    // retrieval uses the ASMX client; if that channel cannot open, the result is
                    // null and the cycle is treated as idle.
                    job = CallWCF(WCFMethod.RetrieveRenderJobQ, null) as PickAndDropJob;

                    StringBuilder retPageTypeString = new StringBuilder();

                    // A null job or one with IsError leaves jobID and jobPath empty, which selects
                    // the idle branch below.
                    if (job != null && !job.IsError)
                    {
                        jobID = job.RenderJobID.ToString();
                        jobPath = job.XmlJobFilePath.Trim();
                        isReRender = job.IsReRender;
                        renderDocument = job.RenderDoc;
                        messageID = job.MessageID;

                        // Stored in instance fields so the RenderDoc overloads and the later TIFF
                        // join can read them; they stay set until the next job replaces them.
                        this.faxReso = job.FaxReso;
                        this.renderOPT = job.RenderType;
                        this.paperSize = job.PageType;
                        this.skipBlank = job.SkipBlank;

                        log.DebugFormat("Job's rendering config: Resolution={0}; OutputType={1}; PageType={2}", job.FaxReso, job.RenderType, job.PageType);
                        

                        // Only the two listed resolutions are mapped; any other value leaves
                        // _resolution as it was set for an earlier job.
                        switch (faxReso)
                        {
                            case RenderResolution.Fax200dpi:
                                this._resolution = OutputResolutions.Fax200dpi;
                                break;
                            case RenderResolution.Fax400dpi:
                                this._resolution = OutputResolutions.Fax400dpi;
                                break;
                        }

                        // Letter and Legal map directly; every other paper size becomes ISO A4.
                        switch (this.paperSize)
                        {
                            case RenderPaperSize.PaperTypeLetter:
                                this._pageType = PageTypes.Letter;
                                break;
                            case RenderPaperSize.PaperTypeLegal:
                                this._pageType = PageTypes.Legal;
                                break;
                            default:
                                this._pageType = PageTypes.ISO_A4;
                                break;
                        }

                        // G4 maps to Tif_G4; every other output type becomes Tif_MR.
                        switch (this.renderOPT)
                        {
                            case RenderOutputType.G4:
                                this._outputFileType = TIFEncodingModes.Tif_G4;
                                break;
                            default:
                                this._outputFileType = TIFEncodingModes.Tif_MR;
                                break;
                        }

                        log.Debug(retPageTypeString.ToString());
                    }

                    // Idle: go back to the configured poll interval.
                    if (string.IsNullOrEmpty(jobID) || string.IsNullOrEmpty(jobPath))
                    {
                        this.qTimer.Interval = this._qInterval;
                    } else
                    {
                        log.DebugFormat("[CHECKQ]Job picked");

                        StringBuilder sb = new StringBuilder();
                        sb.AppendFormat("[CHECKQ]JobID: {0}; ", jobID);
                        sb.AppendFormat("JobPath: {0}; ", jobPath);
                        sb.AppendFormat("IsRender: {0}; ", isReRender.ToString());
                        sb.AppendFormat("RenderUploadDoc: {0}; ", renderDocument);
                        sb.AppendFormat("MessageID: {0}; ", messageID);
                        sb.AppendFormat("FaxResolution: {0}; ", faxReso.ToString());
                        sb.AppendFormat("OutputType: {0}; ", renderOPT.ToString());
                        sb.AppendFormat("PaperSize: {0}; ", paperSize.ToString());
                        sb.AppendFormat("Skipblankpage: {0};", skipBlank);

                        // The job is written to JobInProc.xml before rendering and cleared after
                        // it. If DoRenderJob throws, the clearing call is skipped and the file
                        // keeps the job until the next OnStart resets it.
                        CurrentJob cur = new CurrentJob();
                        cur.JobID = jobID;
                        cur.IsReRender = isReRender;
                        cur.Path = jobPath;
                        cur.RenderDoc = renderDocument;
                        cur.MessageID = messageID;

                        this.CreateCounterFile(cur);
                        this.DoRenderJob(isReRender, jobID, jobPath, renderDocument, messageID);
                        this.CreateCounterFile(new CurrentJob());

                        //set it to 100 to expedite
                        this.qTimer.Interval = 100;
                    }
                } else
                {
                    log.Info("Server isn't online");
                }
            }
            catch (Exception ex)
            {
                // Any error in the cycle goes to the event log; the finally block still restarts
                // the timer.
                EventLog.WriteEntry("Check Render Queue Error", ex.Message, System.Diagnostics.EventLogEntryType.Error, 262);
            }
            finally
            {
                // StartTimer does nothing if the timer is already enabled.
                this.StartTimer();
                Console.WriteLine("done check channel. begin monitor q.");
            }
        }

        /// <summary>
        /// Decides reachability with an HTTP HEAD on a page derived from the Server setting; only a
        /// 200 reply counts as online. Error replies, network failures and a missing setting all
        /// end in the catch and return false.
        /// </summary>
        private bool IsServerOnline()
        {
            bool retVal = false;

            try
            {
                Uri uri = new Uri(ConfigurationManager.AppSettings["Server"].ToString());
                string absPath = uri.AbsolutePath;
                string indexPath = "/retrievep.aspx";
                string esURL = uri.OriginalString.Replace(absPath, indexPath);
                if (uri.Scheme == "net.tcp")
                {
                    esURL = new UriBuilder() { Host = uri.Host, Port = 2372, Scheme = "http", Path = indexPath }.Uri.ToString();
                }

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(esURL);
                // HEAD asks only for status and headers, not the page body.
                request.Method = "HEAD";
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        retVal = true;
                    }
                    else
                    {
                        retVal = false;
                    }
                }
            } catch(Exception)
            {
                retVal = false;
            }

            return retVal;
        }

        /// <summary>
        /// Renders one job in one of two modes. Document mode renders the first input file to the
        /// job's output path and reports it once. Message mode renders every input for each
        /// recipient (only the first recipient when the job has no merge properties), joins the
        /// pages into that recipient's TIFF and reports each recipient. Finally the overall job
        /// status is always reported, 1 if anything failed and otherwise 0.
        /// </summary>
        private void DoRenderJob(bool isReRender, string jobID, string path, bool renderUploadDocument, long messageID)
        {
            StringBuilder overallMsg = new StringBuilder();
            bool isSuccess = true;
            int jobRenderStatus = 0;

            log.DebugFormat("[RENDERING]Rendering start @ {0}", jobID);

            string basePath = AppDomain.CurrentDomain.BaseDirectory.EndsWith("\\") ? AppDomain.CurrentDomain.BaseDirectory : AppDomain.CurrentDomain.BaseDirectory + "\\";
            // Document jobs use "<base>Temp\Documents\"; message jobs use
            // "<base>Temp\<yyyyMMdd>\<messageID>\". Each recipient gets its own subfolder under
            // it.
            string tempDir = string.Format("{0}Temp\\{1}\\", basePath, renderUploadDocument ? "Documents" : string.Format("{0}\\{1}", DateTime.Now.ToString("yyyyMMdd"), messageID.ToString()));

            log.DebugFormat("[RENDERING]Temp directory: {0}", tempDir);

            try
            {
                // GetJob throws on any failure, which ends the whole job in the outer catch with
                // status 1.
                RenderJob job = GetJob(path, messageID);
                // The output location is passed through FXCDecrypt with the message ID as key; if
                // the result has no "||" separator, the stored value is used as it is. The same
                // fallback is used for every stored path in this class.
                string jobStorage = InfoSecure.FXCDecrypt(job.OutputFile, messageID.ToString());
                if(jobStorage.Split(new string[] { "||" }, StringSplitOptions.None).Length == 1)
                {
                    jobStorage = job.OutputFile;
                }
                // The job's SID is passed through unchanged in every report for this job.
                string jobSID = job.SID;

                log.DebugFormat("[RENDERING]Type of render: {0}", renderUploadDocument ? "Document" : "Message");

                if (renderUploadDocument)
                {
                    string ErrorInfo = string.Empty;
                    int ErrorStatus = 0;
                    int pageCount = 0;
                    int fileSize = 0;

                    // Upload documents are always encoded as G4, whatever encoding the job asked
                    // for.
                    this._outputFileType = TIFEncodingModes.Tif_G4;

                    ExtPathParser jobStorageParser = new ExtPathParser(jobStorage);
                    // fileID is the output file name without its extension, and for encrypted
                    // ".enc" paths without the inner extension too, e.g. "abc.tif.enc" gives
                    // "abc".
                    string fileID = Path.GetFileNameWithoutExtension(jobStorageParser.FilePath);
                    if (jobStorageParser.IsEncrypted)//encrypted file
                    {
                        if (jobStorageParser.FilePath.ToLower().EndsWith(".enc"))
                        {
                            fileID = Path.GetFileNameWithoutExtension(fileID.Trim()).Trim();
                        }
                    }

                    log.DebugFormat("[RENDERING]Start rendering upload document @ {0}", fileID);


                    try
                    {
                        // Only the first input is rendered in document mode; an empty input list
                        // throws here and is reported as a failure.
                        RenderDoc doc = job.InputFiles[0];

                        string fileStorage = InfoSecure.FXCDecrypt(doc.Path, fileID);//this time the ID should be the channel ID
                        if (fileStorage.Split(new string[] { "||" }, StringSplitOptions.None).Length == 1)
                        {
                            fileStorage = doc.Path;
                        }

                        ExtPathParser fileStorageParser = new ExtPathParser(fileStorage);

                        string fileUNCPath = FilePath.GetUNCPath(fileStorageParser.FilePath);
                        Stream stream = null;

                        // The job's output path is the render target and the job storage supplies
                        // its credentials, so an existing TIFF there is reused instead of rendered
                        // again.
                        stream = GetInputStream(fileStorageParser, fileUNCPath, jobStorageParser.FilePath, jobStorageParser, tempDir, out pageCount);

                        if (stream != null)
                        {
                            // Both branches of GetInputStream return a MemoryStream, so its length
                            // is the rendered file's size in bytes.
                            fileSize = (stream as MemoryStream).ToArray().Length;
                            stream.Close();
                            stream.Dispose();
                            stream = null;
                        }
                    }
                    catch (Exception ex)
                    {
                        isSuccess = false;
                        ErrorStatus = 1; //by default is 1 (in case of fail)
                        ErrorInfo = ex.Message; ;

                        log.Error(string.Format("[RENDERING_ERROR|332]Error rendering page @ doc {0}", fileID), ex);
                    }

                    // Layout for UpdateWFRendering: job ID, document flag true, no document IDs,
                    // page count, byte size, output location, SID, error status, error text,
                    // fileID, empty rendering ID, re-render false.
                    object[] inputParamter = new object[] { jobID, true, null, pageCount, fileSize, jobStorage, jobSID, ErrorStatus, ErrorInfo, fileID, string.Empty, false };
                    // Sent on failure as well, carrying ErrorStatus 1 and the exception message.
                    CallWCF(WCFMethod.UpdateWFRendering, inputParamter);
                } else
                {
                    // The failed-render list is fetched for every message job, but it is only
                    // consulted when isReRender is true.
                    List<WFRender> reRenderList = GetReRenderList(jobID);
                    bool hasPageCountToken = false;
                    bool withMergeFile = false;
                    string pageCountToken = string.Empty;

                    // Job properties have the form "flag||token", e.g. "1||[PC]" gives
                    // hasPageCountToken true and token "[PC]". Any non-empty value also turns on
                    // merge mode, which processes every recipient.
                    if (!string.IsNullOrEmpty(job.Properties))
                    {
                        withMergeFile = true;

                        string[] jobProps = job.Properties.Split(new string[] { "||" }, StringSplitOptions.None);
                        hasPageCountToken = Convert.ToBoolean(Int32.Parse(jobProps[0].Trim()));
                        pageCountToken = jobProps[1].Trim();
                    }

                    log.DebugFormat("[RENDERING]Job Properties: WithMergeFile={0}; HasPageCountToken={1}; PageCountToken={2}", withMergeFile.ToString(), hasPageCountToken.ToString(), pageCountToken);

                    // Inputs are parsed once and shared by all recipients; merge inputs are
                    // redirected to each recipient's own file inside the loop.
                    List<RenderInputFile> inputFiles = GetInputList(job.InputFiles, messageID);
                    // Without merge files, the report carries every recipient ID but only the
                    // first recipient is rendered. With merge files, the single slot is
                    // overwritten with each recipient's ID in turn.
                    string[] successDocID = new string[1];
                    if (!withMergeFile)
                    {
                        successDocID = new string[job.Recipients.Count];
                        for (int z = 0; z < job.Recipients.Count; z++)//initial all docID, which serve as defualt recipient id
                        {
                            successDocID[z] = job.Recipients[z].ID.ToString();
                        }
                    }
                    // Remembered because each recipient's inputs are rendered as G4, and the job's
                    // encoding is put back just before the join.
                    TIFEncodingModes jobOutputFileType = this._outputFileType;
                    log.DebugFormat("[RENDERING]Total recipients: {0}", job.Recipients.Count.ToString());
                    for (int i = 0; i < job.Recipients.Count; i++)
                    {
                        int errCode = 0;
                        string ErrorInfo = string.Empty;
                        int fileSize = 0;
                        string outputFile = string.Empty;
                        int totalPages = 0;
                        RenderRecp recp = job.Recipients[i];

                        // Per-recipient scratch folder under tempDir, e.g. "<tempDir>R1\" for
                        // recipient "R1"; it is deleted in the finally block below.
                        string tempChannelDir = string.Format("{0}{1}\\", tempDir, recp.ID.ToString());

                        string recipientID = recp.ID;
                        string recipientOutput = recp.OutputFileName;
                        bool performRerender = false;
                        string wfRenderingID = string.Empty;

                        successDocID[0] = recipientID;
                        Stream[] inputStreams = new Stream[inputFiles.Count];
                        // Reset for every recipient, because the previous recipient's join
                        // restored the job's encoding.
                        this._outputFileType = TIFEncodingModes.Tif_G4;

                        try
                        {
                            // Re-render jobs match this recipient to the first unused
                            // failed-render entry whose SourceID equals its output file name.
                            // Marking the entry used means two recipients with the same output
                            // name get different entries.
                            if (isReRender)//only for re-render
                            {
                                foreach (WFRender render in reRenderList)
                                {
                                    if (!render.HasRender && render.SourceID.Equals(recipientOutput))
                                    {
                                        wfRenderingID = render.RenderingID;
                                        render.HasRender = true;
                                        performRerender = true;
                                        break;
                                    }
                                }

                                log.DebugFormat("[RENDERING]Rerender = {0}", performRerender);
                            }

                            log.DebugFormat("[RENDERING]Rendering xsact {0}: {1}", i, recp.ID);

                            //create input streams for super merge
                            string firstInputPath = string.Empty;
                            // Each input yields one stream of TIFF pages, and the stream's
                            // position in the array is its position in the joined output.
                            for (int fileIndex = 0; fileIndex < inputFiles.Count; fileIndex++)
                            {
                                RenderInputFile file = inputFiles[fileIndex];

                                ExtPathParser inputStorage = new ExtPathParser(file.InputPath);

                                if (inputStorage.IsValid)
                                {
                                    // Merge inputs point at a per-recipient file named from the
                                    // recipient ID and MergeFileName, e.g. "R1" and "_cover" give
                                    // "R1_cover" with MergeFileExt as the extension; encrypted
                                    // storage also gets ".enc".
                                    if (file.IsMerge)
                                    {
                                        inputStorage.SetFilePath(string.Format("{0}{1}", recp.ID, file.MergeFileName), file.MergeFileExt);
                                        if (inputStorage.IsEncrypted && !Path.GetExtension(inputStorage.FilePath).ToLower().Equals(".enc"))
                                        {
                                            inputStorage.FilePath = string.Format("{0}.enc", inputStorage.FilePath.Trim());
                                        }
                                    }

                                    string inputPath = FilePath.GetUNCPath(inputStorage.FilePath);
                                    // The first input's path is kept for the pass-through check
                                    // before the join.
                                    if (fileIndex == 0)
                                    {
                                        //gets the first file input
                                        firstInputPath = inputPath;
                                    }

                                    // The rendered TIFF sits beside its input; for encrypted input
                                    // the ".enc" is stripped and added back, e.g. "doc.pdf.enc"
                                    // becomes "doc.tif.enc".
                                    string outputPath = FilePath.GetUNCPath(Path.ChangeExtension(inputStorage.FilePath, ".tif"));
                                    if (inputStorage.IsEncrypted)
                                    {
                                        outputPath = Path.ChangeExtension(inputPath.Remove(inputPath.Length - ".enc".Length), ".tif.enc");
                                    }
                                    // Stored on the input so ParseCoverPage later renders to the
                                    // same location.
                                    file.OutputPath = outputPath;

                                    int docPageCount = 0;
                                    // An existing TIFF at outputPath is reused and not rendered
                                    // again; the page counts of all inputs add up to the
                                    // recipient's total.
                                    inputStreams[fileIndex] = GetInputStream(inputStorage, inputPath, outputPath, null, tempChannelDir, out docPageCount);
                                    totalPages = totalPages + docPageCount;

                                    log.DebugFormat("[RENDERING]Remove first page: {0}", file.Remove1stPage.ToString());
                                    // The first page is dropped only from non-merge inputs with
                                    // more than one page, and the total shrinks by one. The page
                                    // is cut from the TIFF file at outputPath, and the resulting
                                    // stream replaces this input's stream.
                                    if (file.Remove1stPage && docPageCount > 1 && !file.IsMerge)
                                    {
                                        log.Debug("[RENDERING]Removing first page");

                                        totalPages--;
                                        using (ImgSelection img = new ImgSelection(outputPath))
                                        {
                                            // Only remove the 1st page
                                            List<int> list_pages = new List<int>();
                                            list_pages.Add(0);
                                            inputStreams[fileIndex] = img.RemovePage(list_pages, EncoderValue.CompressionRle);
                                        }
                                    }

                                    StringBuilder s = new StringBuilder();
                                    s.AppendFormat("[RENDERING]Doc rendered[{0}]: ", fileIndex.ToString());
                                    s.AppendFormat("input: {0}", inputPath);
                                    s.AppendFormat("output: {0}", outputPath);
                                    s.AppendFormat("docPageCount: {0}", docPageCount.ToString());
                                    log.Debug(s.ToString());
                                } else
                                {
                                    throw new Exception(string.Format("Invalid input storage: {0}[{1}]", recp.ID.ToString(), fileIndex.ToString()));
                                }
                            }

                            log.DebugFormat("[RENDERING]Total page count: {0}", totalPages.ToString());
                            //parse document with page count tag in
                            if (hasPageCountToken)
                            {
                                for (int index = 0; index < inputFiles.Count; index++)//it might contain multiple docs
                                {
                                    RenderInputFile file = inputFiles[index];

                                    if (file.HasPCToken)//only parse the input file which contains token
                                    {
                                        log.Debug("[RENDERING]Rendering cover page with page count token");
                                        inputStreams[index] = ParseCoverPage(pageCountToken, recp.ID, file, totalPages, tempChannelDir, index);
                                    }
                                }
                            }

                            // The job's output storage is parsed again for each recipient, and an
                            // invalid storage fails only that recipient.
                            ExtPathParser outputStorage = new ExtPathParser(jobStorage);
                            if (!outputStorage.IsValid)
                            {
                                throw new Exception(outputStorage.ErrorInfo);
                            }

                            // Each recipient's final TIFF is named after its OutputFileName, with
                            // ".tif" as the extension.
                            outputStorage.SetFilePath(recp.OutputFileName, ".tif");
                            outputFile = FilePath.GetUNCPath(outputStorage.FilePath);

                            log.DebugFormat("[RENDERING]Final tif: {0}", outputFile);

                            // The final file is written with the output storage's credentials.
                            using (FileManager fmInst = new FileManager(outputStorage.LoginName, outputStorage.LoginDomain, outputStorage.LoginPwd))
                            {
                                // firstInputPath is the first input's path. The bytes go out unchanged
                                // only when TIFF manipulation is off, there is exactly one input,
                                // and that input is already a .tif.
                                if (!_manipulateTiff && inputFiles.Count == 1 && Path.GetExtension(firstInputPath).ToLower().Equals(".tif"))
                                {
                                    log.Debug("[RENDERING]Bypass tif");
                                    // Pass-through writes the first stream's bytes as they are;
                                    // fileSize is not set on this path, so it is reported as 0.
                                    if (!fmInst.DropFile(outputFile, (inputStreams[0] as MemoryStream).ToArray()))
                                    {
                                        throw new Exception(fmInst.Error);
                                    }
                                }
                                else
                                {
                                    // TiffMgr receives the job's raw settings, except that
                                    // paperSize may meanwhile hold the page size detected for the
                                    // last document rendered.
                                    TiffMgr tiff = new TiffMgr();
                                    //assigns taken values
                                    tiff.OutputType = this.renderOPT;
                                    tiff.PaperSize = this.paperSize;
                                    tiff.Resolution = this.faxReso;

                                    //reverts back
                                    this._outputFileType = jobOutputFileType;

                                    //join the files
                                    string tmpOutputFile = string.Format("{0}{1}", tempChannelDir, outputStorage.IsEncrypted ? Path.GetFileName(outputFile.Remove(outputFile.Length - ".enc".Length)) : Path.GetFileName(outputFile));

                                    // The temp folder is local, so a FileManager without
                                    // credentials creates it.
                                    using (FileManager fm = new FileManager())
                                    {
                                        CreateDirectory(tempChannelDir, fm);
                                    }

                                    // Removes a leftover file from an earlier attempt before
                                    // joining.
                                    DeleteFile(tmpOutputFile);

                                    log.DebugFormat("[RENDERING]Temp final tif: {0}", tmpOutputFile);

                                    // One Image per input stream; GDI+ needs each stream to stay
                                    // open while its Image is in use, which is why the streams are
                                    // only disposed in the finally block.
                                    Image[] layers = new Image[inputStreams.Length];

                                    for(int index = 0; index < inputStreams.Length; index++)
                                    {
                                        layers[index] = Image.FromStream(inputStreams[index]);
                                    }

                                    tiff.JoinTiff(layers, tmpOutputFile, _manipulateTiff);

                                    // Disposed right after the join, which releases their hold on
                                    // the streams.
                                    foreach (Image layer in layers)
                                    {
                                        layer.Dispose();
                                    }

                                    FileInfo tmpInfo = new FileInfo(tmpOutputFile);
                                    if (tmpInfo.Exists)
                                    {
                                        // The whole joined file is read into memory; its length
                                        // becomes the reported fileSize, and the bytes are written
                                        // to the final location.
                                        using (FileStream stream = tmpInfo.Open(System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                                        {
                                            byte[] buffer = new byte[(int)stream.Length];
                                            stream.Read(buffer, 0, buffer.Length);
                                            fileSize = buffer.Length;
                                            if (!fmInst.DropFile(outputFile, buffer))
                                            {
                                                throw new Exception(fmInst.Error);
                                            }
                                        }

                                        // The temp file is removed as soon as it has been
                                        // uploaded; the recipient's folder is also deleted in the
                                        // finally block.
                                        DeleteFile(tmpOutputFile);
                                    }
                                    else
                                    {
                                        throw new Exception("Final tif not found after join!");
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure affects only this recipient: it is reported with error
                            // code 1, added to the overall message as "index: message.", and the
                            // loop goes on to the next recipient.
                            isSuccess = false;
                            ErrorInfo = ex.Message;
                            errCode = 1;

                            overallMsg.AppendFormat("{0}: {1}.", i.ToString(), ex.Message);
                            log.Error(string.Format("[RENDERING_ERROR|522]Error render page @ recp: {0}", i.ToString()), ex);
                        }
                        finally
                        {
                            // Runs for success and failure alike: delete the recipient's scratch
                            // folder, dispose its streams, then report its result.
                            DirectoryInfo tempChannelDirInfo = new DirectoryInfo(tempChannelDir);
                            if (tempChannelDirInfo.Exists)
                            {
                                log.DebugFormat("[RENDERING]Deleting files in temp dir: {0}", tempChannelDir);
                                try
                                {
                                    tempChannelDirInfo.Delete(true);
                                    Console.WriteLine("Temp file deleted: {0}", tempChannelDirInfo.FullName);
                                }
                                catch (Exception ex)
                                {
                                    log.Warn(string.Format("[RENDERING_WARN|111]Delete temp dir: {0}", tempChannelDir), ex);
                                }
                            }

                            if (inputStreams != null)
                            {
                                if (inputStreams.Length != 0)
                                {
                                    foreach (Stream stream in inputStreams)
                                    {
                                        if (stream != null)
                                        {
                                            stream.Close();
                                            stream.Dispose();
                                        }
                                    }
                                }

                                inputStreams = null;
                                Console.WriteLine("stream flushed");
                            }

                            Console.WriteLine("prepare to update wcf");
                            //invoke the web service to report the rendering result.
                            object[] inputParamter = new object[] { jobID, false, successDocID, totalPages, fileSize, outputFile, jobSID, errCode, ErrorInfo, recipientOutput, wfRenderingID, performRerender };
                            CallWCF(WCFMethod.UpdateWFRendering, inputParamter);
                            Console.WriteLine("wcf updated");
                        }

                        // Without merge properties only the first recipient is rendered.
                        if ( !withMergeFile )
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                //Update fails status
                EventLog.WriteEntry("Rendering error", ex.Message, System.Diagnostics.EventLogEntryType.Error, 156);
                // Job-level failures (loading the job, parsing properties or inputs) land here; in
                // that case no per-recipient report is sent.
                jobRenderStatus = 1; //by default is 1 (in case of fail)
                overallMsg.AppendLine(ex.Message);
                log.Error("[RENDERING_ERROR|571]", ex);
            }
            finally
            {
                // Removes the whole temp tree for this job; in document mode this is the shared
                // "Temp\Documents\" folder.
                DirectoryInfo info = new DirectoryInfo(tempDir);
                if (info.Exists)
                {
                    try
                    {
                        log.DebugFormat("[RENDERING]Delete temp dir at the end of render job: {0}", tempDir);
                        info.Delete(true);
                    }
                    catch (Exception ex)
                    {
                        log.Warn(string.Format("[RENDERING_WARN|589]Delete temp dir: {0}", tempDir), ex);
                    }
                }
            }

            //After all, update the document send status
            try
            {
                // Any per-recipient or per-document failure marks the whole job as failed, even
                // without a job-level exception.
                if (isSuccess == false)
                {
                    jobRenderStatus = 1;
                }

                log.DebugFormat("[RENDERING]Call ws to update render job status. Overall status: {0}", jobRenderStatus.ToString());
                object[] inputParamter = new object[] { jobID, overallMsg.ToString(), jobRenderStatus };
                // Layout for UpdateRenderJobStatus: job ID, collected messages, status (0 or 1).
                CallWCF(WCFMethod.UpdateRenderJobStatus, inputParamter);
            }
            catch (Exception ex)
            {
                log.Error("[RENDERING_ERROR|604]Update final status", ex);
            }

            log.DebugFormat("[RENDERING]Rendering ends @ {0}", jobID);
        }

        /// <summary>
        /// Opens a channel, runs one operation and always closes the channel. Returns null for
        /// operations without a result or when the channel could not open, and does nothing else in
        /// that case. A wrong argument layout makes a cast throw to the caller.
        /// </summary>
        private object CallWCF(WCFMethod wm, object[] inputList)
        {
            object ret = null;

            if (this.OpenWCFConnection())
            {
                switch (wm)
                {
                    // Returns the failed-render list as one delimited string, which
                    // GetReRenderList parses.
                    case WCFMethod.GetFailedRender: //specifically made for re-render                        
                        ret = theClient.GetFailedRender((string)inputList[0]);
                        break;
                    case WCFMethod.RetrieveRenderJobQ:
                        // Handled by the ASMX client, but only reached when the WCF channel
                        // opened.
                        ret = this.CallRetrieveRenderJobASMX();
                        break;
                    case WCFMethod.UpdateRenderJobStatus:
                        theClient.UpdateRenderJobStatus(
                            (string)inputList[0],
                            (string)inputList[1],
                            (int)inputList[2]);
                        break;
                    case WCFMethod.UpdateWFRendering:
                        // Each argument is logged with its index, which makes the positional
                        // layout visible in debug logs.
                        int logCount = 0;
                        foreach (object obj in inputList)
                        {
                            log.DebugFormat("{0}: {1}", logCount, obj);
                            ++logCount;
                        }
                        theClient.UpdateWFRendering(
                            (string)inputList[0],
                            (bool)inputList[1],
                            (string[])inputList[2],
                            (int)inputList[3],
                            (int)inputList[4],
                            (string)inputList[5],
                            (string)inputList[6],
                            (int)inputList[7],
                            (string)inputList[8],
                            (string)inputList[9],
                            (string)inputList[10],
                            (bool)inputList[11]);
                        break;
                }
            }

            // Also runs when opening failed, clearing any partly built channel or factory.
            this.CloseWCFConnection();

            return ret;
        }

        /// <summary>
        /// A new ASMX proxy is created for each call; its address comes from the proxy's own
        /// settings.
        /// </summary>
        private PickAndDropJob CallRetrieveRenderJobASMX()
        {
            return new wfRenderingASMX().RetrieveRenderJobQ();
        }

        /// <summary>
        /// Fills a page count into a recipient's cover page and renders it again. The token in the
        /// stored merge file is replaced in place, e.g. "Pages: [PC]" with token "[PC]" and 5 pages
        /// becomes "Pages: 5". The file is then converted to file.OutputPath and the new TIFF
        /// stream is returned.
        /// </summary>
        private Stream ParseCoverPage(string pageCountToken, string recpID, RenderInputFile file, int pageCount, string tempDir, int index)
        {
            Stream fileStream = null;
            try
            {
                log.DebugFormat("[PARSE_CP]Parsing cover page:{0}", recpID);

                ExtPathParser mergeStorage = new ExtPathParser(file.InputPath);
                if (mergeStorage.IsValid)
                {
                    mergeStorage.SetFilePath(string.Format("{0}{1}", recpID, file.MergeFileName), file.MergeFileExt);
                    // Encrypted storage gets ".enc" added, matching the path DoRenderJob built for
                    // the same merge file.
                    if (mergeStorage.IsEncrypted && !Path.GetExtension(mergeStorage.FilePath).ToLower().Equals(".enc"))
                    {
                        mergeStorage.FilePath = string.Format("{0}.enc", mergeStorage.FilePath.Trim());//add .enc to all
                    }

                    string content = string.Empty;
                    string coverpageUNCPath = FilePath.GetUNCPath(mergeStorage.FilePath);

                    using (FileManager fm = new FileManager(mergeStorage.LoginName, mergeStorage.LoginDomain, mergeStorage.LoginPwd))
                    {
                        //here is assuming cover page should come in as HTML/TXT
                        string ext = Path.GetExtension(coverpageUNCPath).ToUpperInvariant().Trim();
                        // For encrypted files the inner extension decides the type, e.g.
                        // "R1_cover.html.enc" is treated as ".HTML".
                        if (ext.Equals(".ENC"))
                        {
                            ext = Path.GetExtension(coverpageUNCPath.Substring(0, coverpageUNCPath.Length - ext.Length)).ToUpperInvariant().Trim();
                        }

                        log.DebugFormat("[PARSE_CP]CP Path: {0}", coverpageUNCPath);
                        // HTML and text cover pages are edited as plain strings.
                        if (ext.Equals(".HTML") || ext.Equals(".TXT"))
                        {
                            if (!fm.ReadToEnd(coverpageUNCPath, ref content))
                            {
                                throw new Exception(fm.Error);
                            }

                            if (!string.IsNullOrEmpty(content))
                            {
                                content = content.Replace(pageCountToken, pageCount.ToString());
                                int writtenBytes = 0;
                                // The edited text overwrites the stored file, so the token is gone
                                // from it after the first run.
                                fm.WriteFile(coverpageUNCPath, content, ref writtenBytes);
                            }
                            else
                            {
                                throw new Exception("Cover page's content is empty");
                            }
                        } else
                        {
                            //if not html/txt, perform extract from other file type
                            Helper helper = new Helper();

                            FileMetaInfo coverPageInfo = new FileMetaInfo();
                            List<KeyValuePair<string, string>> replaceToken = new List<KeyValuePair<string, string>>();
                            replaceToken.Add(new KeyValuePair<string, string>(pageCountToken, pageCount.ToString()));

                            bool success = false;
                            byte[] bytesToWrite = null;
                            if (fm.GetFileInfo(coverpageUNCPath, ref coverPageInfo))
                            {
                                if (ext.Equals(".PDF"))
                                {
                                    bytesToWrite = helper.PDFCoverPage(coverPageInfo.FileBytes, replaceToken, ref success);
                                } else if (ext.Equals(".DOCX"))
                                {
                                    bytesToWrite = helper.DOCXCoverPage(coverPageInfo.FileBytes, replaceToken, ref success);
                                } else
                                {
                                    bytesToWrite = coverPageInfo.FileBytes;
                                    log.Debug("[PARSE_CP]Extension not supported for parsing!");
                                }

                                // A null result from the PDF or DOCX helper fails the recipient.
                                if (bytesToWrite != null)
                                {
                                    fm.DropFile(coverpageUNCPath, bytesToWrite);
                                } else
                                {
                                    throw new Exception("PDF/DOCX rendered failed!");
                                }
                            } else
                            {
                                throw new Exception(fm.Error);
                            }
                        }

                        int coverPageCount = 0;
                        // The private RenderDoc always converts and never reuses an existing TIFF,
                        // so the first-pass output at file.OutputPath is replaced; a null output
                        // storage means the merge storage's credentials are used to write it.
                        fileStream = this.RenderDoc(tempDir, mergeStorage, coverpageUNCPath, file.OutputPath, null, out coverPageCount);
                    }
                }
                else
                {
                    throw new Exception(string.Format("Invalid Storage to parse page count token: {0}[{1}]", recpID, index.ToString()));
                }
            }
            catch (Exception ex)
            {
                log.Error("[PARSE_CP]Exception thrown", ex);
                throw ex;
            }

            return fileStream;
        }

        /// <summary>
        /// Returns the pages of an input as a MemoryStream, together with its page count. If the
        /// target TIFF already exists it is read and its frames counted; otherwise the input is
        /// rendered. Existence is checked and an existing TIFF is read with the input storage's
        /// credentials.
        /// </summary>
        private Stream GetInputStream(ExtPathParser inputStorage, string inputPath, string output, ExtPathParser outputStorage, string tempDir, out int pageCount)
        {
            Stream inputStream = null;

            try
            {
                using (FileManager fm = new FileManager(inputStorage.LoginName, inputStorage.LoginDomain, inputStorage.LoginPwd))
                {
                    bool outputExist = false;
                    FileMetaInfo info = new FileMetaInfo();
                    if (fm.CheckPathExist(output, ref outputExist))
                    {
                        if (outputExist)
                        {
                            if (!fm.GetFileInfo(output, ref info))
                            {
                                throw new Exception(fm.Error);
                            }

                            // For a multi-page TIFF, frame count equals page count.
                            pageCount = ImgConvert.GetFrameCount(info.FileBytes);
                            inputStream = new MemoryStream(info.FileBytes);
                        }
                        else
                        {
                            inputStream = this.RenderDoc(tempDir, inputStorage, inputPath, output, outputStorage, out pageCount);
                        }
                    }
                    else
                    {
                        throw new Exception(fm.Error);
                    }
                }
            } catch (Exception ex)
            {
                throw ex;
            }

            return inputStream;
        }

        /// <summary>
        /// Converts one stored document to TIFF through a local copy. It downloads the input into
        /// tempDir, converts it with the single-input overload using the current settings, writes
        /// the TIFF to output, and returns the same bytes as a MemoryStream. Both temp files are
        /// deleted on success; on failure the exception is logged and rethrown.
        /// </summary>
        private Stream RenderDoc(string tempDir, ExtPathParser inputStorage, string inputPath, string output, ExtPathParser outputStorage, out int pageCount)
        {
            Stream fileStream = null;
            FileMetaInfo fileInfo = new FileMetaInfo();
            FileManager fmInst = null;

            try
            {
                log.DebugFormat("[RENDER_DOC]Rendering document: i={0}; o={1}", inputPath, output);
                Console.WriteLine("[RENDER_DOC]Rendering document: i={0}; o={1}", inputPath, output);
                // Local copy named after the input, without ".enc" when encrypted, e.g.
                // "doc.pdf.enc" becomes "<tempDir>doc.pdf".
                string tempInputPath = string.Format("{0}{1}", tempDir, Path.GetFileName(inputStorage.IsEncrypted ? Path.GetFileName(inputPath.Remove(inputPath.Length - ".enc".Length).Trim()) : Path.GetFileName(inputPath.Trim())));
                log.DebugFormat("[RENDER_DOC]Temp doc: {0}", tempInputPath);

                using (FileManager fm = new FileManager())
                {
                    CreateDirectory(Path.GetDirectoryName(tempInputPath), fm);
                }

                log.DebugFormat("[RENDER_DOC]Dir Temp doc created: {0}", tempInputPath);

                // Clears a leftover copy so the write below starts from an empty file.
                DeleteFile(tempInputPath);

                log.DebugFormat("[RENDER_DOC]Temp doc deleted: {0}", tempInputPath);
                Console.WriteLine("[RENDER_DOC]Temp doc deleted: {0}", tempInputPath);

                //gets the input document and save it to temp
                fmInst = new FileManager(inputStorage.LoginName, inputStorage.LoginDomain, inputStorage.LoginPwd);//to download file
                if (!fmInst.GetFileInfo(inputPath, ref fileInfo))
                {
                    log.ErrorFormat("[RENDER_DOC]Error in getfileinfo: {0}", fmInst.Error);
                    Console.WriteLine("[RENDER_DOC]Error in getfileinfo: {0}", fmInst.Error);
                    throw new Exception(fmInst.Error);
                }
                
                using (FileStream tempWriter = new FileStream(tempInputPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
                {
                    log.DebugFormat("[[RENDER_DOC]Jump in create file: " + tempInputPath);
                    Console.WriteLine("[[RENDER_DOC]Jump in create file: " + tempInputPath);
                    tempWriter.Write(fileInfo.FileBytes, 0, fileInfo.FileBytes.Length);
                    tempWriter.Close();
                    tempWriter.Dispose();
                }
                

                // The converter writes next to the local copy, e.g. "<tempDir>doc.pdf" gives
                // "<tempDir>doc.tif".
                string tempOutput = Path.ChangeExtension(tempInputPath, ".tif");
                // Uses the shared settings fields (encoding, resolution, page type, skipBlank);
                // this call can also change _pageType and paperSize.
                pageCount = this.RenderDoc(string.Empty, tempInputPath, tempOutput);

                log.DebugFormat("[[RENDER_DOC]Pass page count: " + pageCount);
                Console.WriteLine("[[RENDER_DOC]Pass page count: " + pageCount);

                FileInfo tOut = new FileInfo(tempOutput);
                if (tOut.Exists)
                {
                    // With an output storage, the download credentials are swapped for the output
                    // storage's; without one, the input storage's credentials are used to write
                    // the result too.
                    if (outputStorage != null)
                    {
                        fmInst.Dispose();
                        fmInst = new FileManager(outputStorage.LoginName, outputStorage.LoginDomain, outputStorage.LoginPwd);//to drop file
                    }

                    CreateDirectory(Path.GetDirectoryName(output), fmInst);

                    // Checks whether the converter still holds the file; if opening fails, it
                    // waits 500 ms once and then goes on.
                    try
                    {
                        using (FileStream stream = tOut.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {

                        }
                    }
                    catch (Exception)
                    {
                        log.DebugFormat("[RENDER_DOC]File is being accessed : {0}", tempOutput);
                        System.Threading.Thread.Sleep(500);
                    }

                    // If the file is still locked, this open throws and the whole render fails.
                    using (FileStream checker = tOut.Open(FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        byte[] bytes = new byte[(int)checker.Length];
                        checker.Read(bytes, 0, bytes.Length);
                        fmInst.DropFile(output, bytes);
                        fileStream = new MemoryStream(bytes);

                        checker.Close();
                        checker.Dispose();
                    }

                    // Releases the storage session and deletes both local files; DeleteFile only
                    // logs failures.
                    fmInst.Dispose();
                    DeleteFile(tempOutput);
                    DeleteFile(tempInputPath);

                }
                else
                {
                    // The converter returned without producing a TIFF, which is treated as a
                    // render failure.
                    throw new Exception("Tif file not exist after file rendered success.");
                }
            }
            catch (Exception ex)
            {
                // Disposes the FileManager only if it was created before the failure.
                if (fmInst != null)
                {
                    fmInst.Dispose();
                }
                log.Error("[RENDER_DOC|ERROR]", ex);
                throw ex;
            }

            return fileStream;
        }

        /// <summary>
        /// Deletes a file if it exists; failures, including invalid paths, are logged as warnings
        /// and never thrown.
        /// </summary>
        private void DeleteFile(string path)
        {
            try
            {
                FileInfo fi = new FileInfo(path);
                if (fi.Exists)
                {
                    fi.Delete();
                }
            }
            catch (Exception ex)
            {
                log.Warn(string.Format("[DeleteFile_Warn]Error during delete file: {0}", path), ex);
            }
        }

        /// <summary>
        /// The FileManager passed in decides which credentials create the folder.
        /// </summary>
        private void CreateDirectory(string dir, FileManager fm)
        {
            fm.CreateDirectory(dir);
        }

        /// <summary>
        /// Turns the job's document entries into RenderInputFile objects, in order. Paths use the
        /// same decrypt-or-raw fallback with the message ID. Properties "postfix||ext||flag", e.g.
        /// "cover||.html||1", give a merge input named "_cover" with ext ".html" and a page-count
        /// token. An AdditionalProperties first field of "1" sets Remove1stPage.
        /// </summary>
        private List<RenderInputFile> GetInputList(List<RenderDoc> inputFiles, long messageID)
        {
            List<RenderInputFile> files = new List<RenderInputFile>();

            try
            {
                StringBuilder sb = new StringBuilder();

                log.DebugFormat("[GETINPUTLIST]Total Input: {0}", inputFiles.Count.ToString());
                sb.Append("[GETINPUTLIST]");
                for (int i = 0; i < inputFiles.Count; i++)
                {
                    RenderDoc doc = inputFiles[i];
                    bool hasPageCountToken = false;
                    string docExt = string.Empty;
                    RenderInputFile file = new RenderInputFile();

                    log.Debug("[GETINPUTLIST]Additional properties: " + doc.AdditionalProperties);
                    log.Debug("[GETINPUTLIST]Path: " + doc.Path);
                    log.Debug("[GETINPUTLIST]Properties: " + doc.Properties);
                    log.Debug("[GETINPUTLIST]Seq: " + doc.Seq);

                    // An empty path leaves InputPath unset, so this input fails later when its
                    // storage is parsed.
                    if (!string.IsNullOrEmpty(doc.Path.Trim()))
                    {
                        string path = InfoSecure.FXCDecrypt(doc.Path.Trim(), messageID.ToString());
                        if(path.Split(new[] { "||" }, StringSplitOptions.None).Length == 1)
                        {
                            path = doc.Path.Trim();
                        }
                        file.InputPath = path;
                    }

                    if (!string.IsNullOrEmpty(doc.Properties))
                    {
                        string[] docProps = doc.Properties.Split(new string[] { "||" }, StringSplitOptions.None);
                        string postfix = docProps[0].Trim();
                        docExt = docProps[1].Trim();
                        // The token flag is read only from Properties, so inputs without
                        // Properties never have their page count filled in.
                        hasPageCountToken = Convert.ToBoolean(Int32.Parse(docProps[2].Trim()));

                        file.MergeFileName = string.Format("_{0}", postfix);
                        file.IsMerge = true;
                        file.MergeFileExt = docExt;
                    }

                    if (!string.IsNullOrEmpty(doc.AdditionalProperties))
                    {
                        string[] ps = doc.AdditionalProperties.Split(new string[] { "||" }, StringSplitOptions.None);
                        // Any non-zero integer counts as true, e.g. "2" also removes the first
                        // page.
                        file.Remove1stPage = Convert.ToBoolean(Convert.ToInt32(ps[0].Trim()));
                    }

                    file.HasPCToken = hasPageCountToken;

                    files.Add(file);

                    sb.AppendFormat("Doc {0}: {1}", i.ToString(), file.InputPath);
                    sb.AppendLine();
                }

                log.Debug(sb.ToString());
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return files;
        }

        /// <summary>
        /// Parses the failed-render list, e.g. "r1&amp;&amp;out1||r2&amp;&amp;out2" gives two
        /// entries (rendering ID, source ID). Entries without exactly two "&amp;&amp;" parts are
        /// skipped, and an empty or null reply gives an empty list.
        /// </summary>
        private List<WFRender> GetReRenderList(string jobID)
        {
            List<WFRender> retVal = new List<WFRender>();
            try
            {
                object[] param = new object[] { jobID };
                string reRenderList = CallWCF(WCFMethod.GetFailedRender, param) as string;

                StringBuilder sb = new StringBuilder();
                sb.Append("[GETRERENDERLIST]");

                if (!string.IsNullOrEmpty(reRenderList))
                {
                    string[] renders = reRenderList.Split(new string[] { "||" }, StringSplitOptions.None);
                    sb.Append("Rerender list:");
                    for (int i = 0; i < renders.Length; i++)
                    {
                        string render = renders[i].Trim();
                        sb.AppendFormat("xsact {0}[{1}];", i.ToString(), render.Trim());
                        string[] renderProp = render.Trim().Split(new string[] { "&&" }, StringSplitOptions.None);
                        if (renderProp.Length == 2)
                        {
                            WFRender element = new WFRender();
                            element.RenderingID = renderProp[0].Trim();
                            element.SourceID = renderProp[1].Trim();

                            retVal.Add(element);
                        }
                    }

                    log.Debug(sb.ToString());
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return retVal;
        }

        /// <summary>
        /// Loads the job XML: the path uses the decrypt-or-raw fallback, encrypted storage gets
        /// ".enc", and the file is deserialized with the storage's credentials. An empty path,
        /// invalid storage or failed read throws. A read that succeeds but yields null returns an
        /// empty RenderJob.
        /// </summary>
        private RenderJob GetJob(string path, long messageID)
        {
            RenderJob job = new RenderJob();
            try
            {
                log.DebugFormat("[GETJOB]Path={0}", path);
                if (string.IsNullOrEmpty(path))
                {
                    throw new Exception("Xml path is empty!");
                }

                string jobPath = InfoSecure.FXCDecrypt(path, messageID.ToString());
                if(jobPath.Split(new[] { "||" }, StringSplitOptions.None).Length == 1)
                {
                    jobPath = path;
                }

                ExtPathParser jobStorage = new ExtPathParser(jobPath);
                if (jobStorage.IsValid)
                {
                    jobPath = jobStorage.FilePath;
                    log.DebugFormat("[GETJOB]JobPath={0}", jobPath);
                    if (jobStorage.IsEncrypted && !Path.GetExtension(jobStorage.FilePath).ToLower().Equals(".enc"))
                    {
                        jobPath = string.Format("{0}.enc", jobStorage.FilePath.Trim());
                    }

                    using (FileManager fm = new FileManager(jobStorage.LoginName, jobStorage.LoginDomain, jobStorage.LoginPwd))
                    {
                        object jobObject = null;
                        if (fm.DeserializeXml(jobPath, typeof(RenderJob), ref jobObject))
                        {
                            if (jobObject != null)
                            {
                                job = jobObject as RenderJob;
                            }
                        } else
                        {
                            throw new Exception(fm.Error);
                        }
                    }
                } else
                {
                    throw new Exception("Invalid job storage!");
                }
            } catch (Exception ex)
            {
                throw ex;
            }

            return job;
        }

        /// <summary>
        /// Merges TIFF files with the converter; failures are only logged, so callers get no error
        /// signal.
        /// </summary>
        public void JoinTif(string ID, string[] inputFiles, string output, EncoderValue encodeVal)
        {
            log.Info("start join multiple tif");
            try
            {
                docServer.MergeTiff(inputFiles, output);
            }
            catch (Exception ex) { log.Error(ex.Message); }
            log.Info("complete join tif");
        }

        /// <summary>
        /// Takes its settings as arguments and casts them to the converter's enum types, which
        /// relies on the two enum sets sharing numeric values. Failures are logged and give a page
        /// count of 0.
        /// </summary>
        public int RenderDoc(int ID, string input, string output, RenderDitherMode ditherMode, RenderOutputType outputFileType, RenderResolution outputResolution, RenderPaperSize pageType)
        {
            int pageCount = 0;
            log.Info("start render single docs");
            try
            {
                docServer.PDFRenderEngine = this._pdfRenderEngine;
                docServer.DOCRenderEngine = this._docRenderEngine;
                docServer.XLSRenderEngine = this._xlsRenderEngine;
                docServer.TIFEncodingMode = (TIFEncodingModes)outputFileType;
                docServer.OutputResolution = (OutputResolutions)outputResolution;
                docServer.PageType = (PageTypes)pageType;
                docServer.JobTimeout = this._timeout;

                //for safety purpose, kill previous actmask, that might cause rendering error...
                KillActmask();

                pageCount = docServer.ConvertDoc(input, output);
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
            }
            log.Info("complete rendered " + pageCount + " pages");
            return pageCount;
        }

        /// <summary>
        /// Only the PDF engine is set here; the DOC and XLS engines keep whatever an earlier call
        /// set. Failures give 0.
        /// </summary>
        public int RenderDoc(int ID, string[] inputs, string output, RenderDitherMode ditherMode, RenderOutputType outputFileType, RenderResolution outputResolution, RenderOutputType pageType)
        {
            int pageCount = 0;
            log.Info("start render multiple docs");
            try
            {
                docServer.PDFRenderEngine = this._pdfRenderEngine;
                docServer.TIFEncodingMode = (TIFEncodingModes)outputFileType;
                docServer.OutputResolution = (OutputResolutions)outputResolution;
                docServer.PageType = (PageTypes)pageType;
                docServer.JobTimeout = this._timeout;

                //for safety purpose, kill previous actmask, that might cause rendering error...
                KillActmask();

                pageCount = docServer.ConvertDocs(inputs, output);
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
            }
            log.Info("complete rendered " + pageCount + " pages");
            return pageCount;
        }

        /// <summary>
        /// Uses the settings fields as they stand; exceptions go to the caller.
        /// </summary>
        public int RenderDoc(string ID, string[] inputs, string output)
        {
            docServer.PDFRenderEngine = this._pdfRenderEngine;
            docServer.JobTimeout = this._timeout;
            docServer.TIFEncodingMode = _outputFileType;
            docServer.OutputResolution = _resolution;
            docServer.PageType = _pageType;

            //for safety purpose, kill previous actmask, that might cause rendering error...
            KillActmask();

            return docServer.ConvertDocs(inputs, output);
        }

        /// <summary>
        /// The main single-document conversion used by the private RenderDoc. If a PDF yields 0
        /// pages it tries once more with the other engine, optionally removes blank pages, then
        /// stores the detected page size in _pageType and paperSize. Those fields then apply to
        /// later renders and to the paper size used in the join.
        /// </summary>
        public int RenderDoc(string ID, string input, string output)
        {
            log.DebugFormat("Outputfiletype: {0}; Resolution: {1}; PageType: {2}", this._outputFileType.ToString(), this._resolution.ToString(), this._pageType.ToString());

            int returnPagecount = 0;
            docServer.JobTimeout = this._timeout;
            string[] inputs = new string[] { input };

            docServer.PDFRenderEngine = this._pdfRenderEngine;
            docServer.DOCRenderEngine = this._docRenderEngine;
            docServer.XLSRenderEngine = this._xlsRenderEngine;
            docServer.TIFEncodingMode = this._outputFileType;
            docServer.OutputResolution = this._resolution;
            docServer.PageType = this._pageType;

            //for safety purpose, kill previous actmask, that might cause rendering error...
            KillActmask();

            returnPagecount = docServer.ConvertDoc(input, output);

            // The extension check ignores case, so "a.pdf" qualifies.
            if(returnPagecount == 0 && Path.GetExtension(input).Equals(".PDF", StringComparison.InvariantCultureIgnoreCase))
            {
                // The fallback engine stays set on docServer; the next call puts the configured
                // engine back.
                if (docServer.PDFRenderEngine.ToUpper() == "GHOSTSCRIPT")
                {
                    this.docServer.PDFRenderEngine = "Aspose";
                    returnPagecount = this.docServer.ConvertDoc(input, output);
                } else
                {
                    this.docServer.PDFRenderEngine = "Ghostscript";
                    returnPagecount = this.docServer.ConvertDoc(input, output);
                }
            }

            //remove blank pages
            if (skipBlank)
            {
                // Blank pages are removed in place (same input and output path), and the count is
                // replaced with what remains.
                returnPagecount = TiffSkip.RemoveBlankPages(output, output);
            }

            //sets the original paper size
            this._pageType = docServer.DetectPageSize;

            // Page types other than the three listed leave paperSize unchanged.
            switch(docServer.DetectPageSize)
            {
                case PageTypes.ISO_A4:
                    this.paperSize = RenderPaperSize.PaperTypeA4;
                    break;
                case PageTypes.Legal:
                    this.paperSize = RenderPaperSize.PaperTypeLegal;
                    break;
                case PageTypes.Letter:
                    this.paperSize = RenderPaperSize.PaperTypeLetter;
                    break;
            }

            return returnPagecount;
        }

        /// <summary>
        /// Reads settings from appSettings. Mode, Timer, Timeout, DitherMode and Server must be
        /// present, and Timer and Timeout must be integers, or this throws. In OnStart that error
        /// is caught and logged. The optional 0/1 flags keep their previous value when missing or
        /// not numeric.
        /// </summary>
        private void LoadRenderConfig()
        {
            this._mode = ConfigurationManager.AppSettings["Mode"].ToString();

            log.InfoFormat("mode: {0}", this._mode);

            this._timer = Convert.ToInt32(ConfigurationManager.AppSettings["Timer"].ToString());

            log.InfoFormat("timer: {0}", this._timer.ToString());

            this._timeout = Convert.ToInt32(ConfigurationManager.AppSettings["Timeout"].ToString());

            log.InfoFormat("timeout: {0}", this._timeout.ToString());

            this._deDitherMode = ConfigurationManager.AppSettings["DitherMode"].ToString();

            log.InfoFormat("DitherMode: {0}", this._deDitherMode);

            if (ConfigurationManager.AppSettings["ManipulateTif"] != null)
            {
                int boolFlag = 0;
                if (int.TryParse(ConfigurationManager.AppSettings["ManipulateTif"].Trim(), out boolFlag))
                {
                    // Any non-zero integer means true, e.g. "0" gives false and "2" gives true.
                    this._manipulateTiff = Convert.ToBoolean(boolFlag);
                }
            }

            log.InfoFormat("ManipulateTif: {0}", this._manipulateTiff.ToString());

            if (ConfigurationManager.AppSettings["EnableColorImg"] != null)
            {
                int boolFlag = 0;
                if(int.TryParse(ConfigurationManager.AppSettings["EnableColorImg"].Trim(), out boolFlag))
                {
                    this._enableColorImg = Convert.ToBoolean(boolFlag);
                }
            }

            this._server = ConfigurationManager.AppSettings["Server"].ToString();

            // Seconds to milliseconds, e.g. Timer=15 gives 15000; a Timer of 0 or less makes the
            // Interval assignment below throw.
            TimeSpan qSpan = TimeSpan.FromSeconds(this._timer);
            this._qInterval = Convert.ToInt32(qSpan.TotalMilliseconds);

            // Setting Interval on a running System.Timers.Timer restarts its countdown.
            this.qTimer.Interval = this._qInterval;

            // Records which engine setting is being read so the error message can name it.
            string engine = string.Empty;
            try
            {
                engine = "PDF";
                if (ConfigurationManager.AppSettings["PDFRenderingEngine"] != null)
                {
                    this._pdfRenderEngine = ConfigurationManager.AppSettings["PDFRenderingEngine"].ToString();
                }
                engine = "XLS";
                if (ConfigurationManager.AppSettings["XLSRenderingEngine"] != null)
                {
                    this._xlsRenderEngine = ConfigurationManager.AppSettings["XLSRenderingEngine"].ToString();
                }
                engine = "DOC";
                if (ConfigurationManager.AppSettings["DOCRenderingEngine"] != null)
                {
                    this._docRenderEngine = ConfigurationManager.AppSettings["DOCRenderingEngine"].ToString();
                }
            } catch (Exception ex)
            {
                log.ErrorFormat("Missing {0} render engine config: {1}", engine, ex.Message);
            }
        }

        /// <summary>
        /// Overwrites JobInProc.xml with the given job; a failed write throws, which CheckQ and
        /// OnStart catch and log.
        /// </summary>
        private void CreateCounterFile(CurrentJob jobInProc)
        {
            using (FileManager fm = new FileManager())
            {
                if (!fm.SerializeXml(_counterPath, typeof(CurrentJob), jobInProc))
                {
                    throw new Exception(fm.Error);
                }
            }
        }

        /// <summary>
        /// Returns null when the file cannot be deserialized, and deletes the unreadable file so
        /// the next write starts clean.
        /// </summary>
        private CurrentJob ReadCounterFile()
        {
            object jobObject = null;
            using (FileManager fm = new FileManager())
            {
                if (!fm.DeserializeXml(_counterPath, typeof(CurrentJob), ref jobObject))
                {
                    fm.DeleteFile(_counterPath);
                }
            }

            return jobObject as CurrentJob;
        }

        #region "Service function calls

        /// <summary>
        /// Does nothing if the timer is already running, so callers may call it more than once.
        /// </summary>
        private void StartTimer()
        {
            if (!this.qTimer.Enabled)
            {
                Console.WriteLine("Starting timer...");
                this.qTimer.Start();
                this.qTimer.Enabled = true;
            }
        }

        /// <summary>
        /// Safe to call when already stopped; only the console message is repeated.
        /// </summary>
        private void StopTimer()
        {
            Console.WriteLine("Stopping timer...");
            if (this.qTimer.Enabled)
            {
                this.qTimer.Enabled = false;
                this.qTimer.Stop();
            }
        }
        #endregion

        #region "Wcf calls"

        /// <summary>
        /// Initial binding; OpenWCFConnection builds a new one on each plain-HTTP open, and the
        /// second argument turns on reliable sessions.
        /// </summary>
        private System.ServiceModel.WSHttpBinding binding = new System.ServiceModel.WSHttpBinding(System.ServiceModel.SecurityMode.None, true); //enable reliable session flag to make sure it supports duplex
        /// <summary>
        /// Replaced in OnStart and again on every open, both from _server.
        /// </summary>
        private System.ServiceModel.EndpointAddress endPoint = new System.ServiceModel.EndpointAddress("http://localhost:2374/webservices/wfrendering.svc");
        private System.ServiceModel.ChannelFactory<wfRenderingChannel> theFactory;
        private wfRenderingChannel theClient;
        /// <summary>
        /// Lock object that keeps two opens from building channels at the same time.
        /// </summary>
        private object wcfObj = new object();

        /// <summary>
        /// Returns an open channel, building a new one when none is open. The scheme of _server
        /// picks the binding: https gets a custom binding (text encoding, reliable session,
        /// anonymous HTTPS), net.tcp gets NetTcpBinding, and anything else gets WSHttpBinding. All
        /// use 3-minute timeouts, and only an Opened channel returns true.
        /// </summary>
        private bool OpenWCFConnection()
        {
            bool bRet = false;

            lock (wcfObj)
            {
                if ((theClient == null) || (theClient.State != CommunicationState.Opened))
                {
                    this.CloseWCFConnection();

                    try
                    {
                        endPoint = new EndpointAddress(_server);
                        if (!_server.StartsWith("https:", StringComparison.CurrentCultureIgnoreCase))
                        {
                            if (!_server.StartsWith("net.tcp:", StringComparison.CurrentCultureIgnoreCase))
                            {
                                binding = new WSHttpBinding(SecurityMode.None, true);
                                binding.AllowCookies = false;
                                binding.ReliableSession.Ordered = true;
                                binding.CloseTimeout = new TimeSpan(0, 3, 0);
                                binding.SendTimeout = new TimeSpan(0, 3, 0);
                                binding.OpenTimeout = new TimeSpan(0, 3, 0);
                                binding.ReceiveTimeout = new TimeSpan(0, 3, 0);
                                binding.Security.Transport.ClientCredentialType = System.ServiceModel.HttpClientCredentialType.None;
                                theFactory = new System.ServiceModel.ChannelFactory<wfRenderingChannel>(binding, endPoint);
                            } else
                            {
                                NetTcpBinding tcpBinding = new NetTcpBinding(SecurityMode.None, true);
                                tcpBinding.CloseTimeout = new TimeSpan(0, 3, 0);
                                tcpBinding.SendTimeout = new TimeSpan(0, 3, 0);
                                tcpBinding.OpenTimeout = new TimeSpan(0, 3, 0);
                                tcpBinding.ReceiveTimeout = new TimeSpan(0, 3, 0);
                                tcpBinding.ReliableSession.Ordered = true;                               
                                tcpBinding.Security.Transport.ClientCredentialType = TcpClientCredentialType.None;
                                theFactory = new System.ServiceModel.ChannelFactory<wfRenderingChannel>(tcpBinding, endPoint);
                            }
                        }
                        else
                        {
                            System.ServiceModel.Channels.CustomBinding httpsBinding = new System.ServiceModel.Channels.CustomBinding();
                            httpsBinding.Elements.Add(new TextMessageEncodingBindingElement());
                            httpsBinding.Elements.Add(new ReliableSessionBindingElement());
                            httpsBinding.SendTimeout = TimeSpan.FromMinutes(3);
                            httpsBinding.ReceiveTimeout = TimeSpan.FromMinutes(3);
                            httpsBinding.OpenTimeout = TimeSpan.FromMinutes(3);
                            httpsBinding.CloseTimeout = TimeSpan.FromMinutes(3);
                            HttpsTransportBindingElement httpsTransport = new HttpsTransportBindingElement();
                            httpsTransport.AuthenticationScheme = AuthenticationSchemes.Anonymous;
                            httpsBinding.Elements.Add(httpsTransport);
                            theFactory = new System.ServiceModel.ChannelFactory<wfRenderingChannel>(httpsBinding, endPoint);
                        }

                        // The channel is opened explicitly so connection errors surface here,
                        // where they are logged and turned into false.
                        theClient = theFactory.CreateChannel();
                        theClient.Open();
                    }
                    catch (Exception ex)
                    {
                        log.Error("open conn error: " + ex.Message);
                        bRet = false;
                        return bRet;
                    }
                } 
                else
                {
                    bRet = true;
                }
            }

            // Success is judged by the channel's state, not by bRet.
            if (theClient == null) return false;
            return (theClient.State == CommunicationState.Opened);
        }

        /// <summary>
        /// Closes the channel only when it is Opened; a faulted or unopened channel is simply
        /// dropped. Both references are cleared, so the next open builds a new channel and factory.
        /// Errors are logged and never thrown.
        /// </summary>
        private void CloseWCFConnection()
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

                theClient = null;
            }

            if (theFactory != null)
            {
                try { theFactory.Close(); }
                catch (Exception e)
                {
                    log.Error("factory closing error: " + e.Message);
                }
                theFactory = null;
            }
        }
        #endregion

        /// <summary>
        /// Accepts a server certificate only when chain, name and availability checks all passed.
        /// </summary>
        private static bool ValidateRemoteCertificate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors policyError)
        {
            return policyError == SslPolicyErrors.None;
        }

        /// <summary>
        /// Asks the web server whether a message belongs to a special upload configuration. It
        /// sends an empty POST and reads two response headers: the result is true when
        /// "fax87-config" is "1" or "true". userID always gets the "fax87-config-id" header,
        /// whatever the result. Request errors go to the caller.
        /// </summary>
        private bool AnnotateDownloadLink(string msgID, out string userID)
        {
            bool isFax87UploadJob = false;
            userID = string.Empty;

            Uri URL = new Uri(new wfRenderingASMX().Url);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(URL.AbsoluteUri.Replace(URL.AbsolutePath, "") + "/_debug/fax87DownloadLink.aspx?id=" + msgID);
            request.Method = "POST";
            request.ContentLength = 0;
            request.ContentType = "application/x-www-form-urlencoded";
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();

            string configHeader = response.GetResponseHeader("fax87-config");
            string configIdHeader = response.GetResponseHeader("fax87-config-id");

            if (configHeader == "1" || configHeader == "true")
            {
                isFax87UploadJob = true;
                userID = configIdHeader;
            }

            response.Dispose();

            userID = configIdHeader;
            return isFax87UploadJob;
        }
    }
}
