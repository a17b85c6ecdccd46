/*
 * Runs two intake paths. Files matching the mask in the inbox are moved to the temp folder and
 * handed to FXControlFile.GWControlFile, while subfolders of the relay folder that hold a .xst
 * file are moved to the processing folder under a stamped name and handed to
 * FXXeroxFile.GWXeroxFile. StartWatcher loads GatewayConfigs into the shared fConfig through
 * AssignConfiguration and, on success, sets up a 5-second inbox timer and, when relay settings are
 * present, a 5-second relay timer. Each timer pass holds a lock on its own timer and restarts that
 * timer when it is done. Both watchers are left with raising off, so the timers drive intake.
 */
using System;
using System.IO;
using System.Collections.Specialized;
using System.ComponentModel;
using GatewayAgent.Processors;
using log4net;
using System.Timers;
using System.Threading.Tasks;

namespace GatewayAgent.Gateways
{
    public partial class XeroxFile : Component
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(XeroxFile));

        /// <summary>
        /// Raw settings read by StartWatcher, so set this first; a null or empty collection makes
        /// AssignConfiguration return false and nothing starts.
        /// </summary>
        NameValueCollection _config;
        public NameValueCollection GatewayConfigs
        {
            get
            {
                return _config;
            }
            set
            {
                _config = value;
            }
        }
        /// <summary>
        /// watcher watches the inbox for file changes; relayWatcher watches RelayDirectory for new
        /// folders.
        /// </summary>
        private FileSystemWatcher watcher = new FileSystemWatcher();
        private FileSystemWatcher relayWatcher = new FileSystemWatcher();
        /// <summary>
        /// Shared settings: filled once by AssignConfiguration, read by both polls and both
        /// handlers, and passed to both processors.
        /// </summary>
        private fConfig _configs = new fConfig();
        private Timer timer = new Timer();
        private Timer relayTimer = new Timer();

        string _inboxDir = string.Empty, _exeBase = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// thisLock serializes relayWatcher_Created calls and watchLock serializes watcher_Changed
        /// calls; the polls lock on their timer objects instead, so these locks do not keep a
        /// handler and a poll apart.
        /// </summary>
        private object thisLock = new object();
        private object watchLock = new object();

        public XeroxFile()
        { InitializeComponent(); }

        public XeroxFile(System.ComponentModel.IContainer container)
        {
            container.Add(this);

            InitializeComponent();
        }

        public void StartWatcher()
        {
            try
            {
                if (AssignConfiguration(_config))
                {
                    watcher.Path = _inboxDir;
                    watcher.IncludeSubdirectories = false;
                    watcher.Filter = _configs.ProcessFileMask;
                    // UNC (\\) and local inbox paths get the same notify filter: attribute and
                    // last-write changes.
                    if (_inboxDir.IndexOf(@"\\") >= 0)
                    {
                        watcher.NotifyFilter = NotifyFilters.Attributes
                                    | NotifyFilters.LastWrite;
                    }
                    else
                    {
                        watcher.NotifyFilter = NotifyFilters.Attributes
                                    | NotifyFilters.LastWrite;


                    }
                    watcher.Changed += new FileSystemEventHandler(watcher_Changed);
                    // With raising off the inbox watcher sends no Changed events, and the inbox is
                    // drained by the timer poll.
                    watcher.EnableRaisingEvents = false;

                    // 5000 ms: a pass starts 5 seconds after the timer is enabled, or after
                    // PollProcessor restarts it.
                    timer.Interval = 5000;
                    timer.Elapsed += new ElapsedEventHandler(timer_Elapsed);
                    timer.Enabled = true;

                    // A successful load always fills RelayDirectory (a relative value gets
                    // _exeBase in front), so in practice relay intake is set up only when
                    // "replacements" is non-blank after trimming.
                    if (!string.IsNullOrEmpty(_configs.RelayDirectory) && !string.IsNullOrEmpty(_configs.Replacements))
                    {
                        log.Info("Relay watcher and timer initialised.");

                        relayWatcher.Path = _configs.RelayDirectory;
                        relayWatcher.IncludeSubdirectories = false;
                        // An empty Filter matches every name; the handler itself skips names
                        // containing "LCK".
                        relayWatcher.Filter = "";
                        // DirectoryName lets the watcher report folders created in the relay
                        // folder, which are what the Created handler acts on.
                        relayWatcher.NotifyFilter = NotifyFilters.DirectoryName
                                | NotifyFilters.Attributes | NotifyFilters.LastWrite;

                        relayWatcher.Created += new System.IO.FileSystemEventHandler(relayWatcher_Created);
                        // Left off like the inbox watcher, so relay folders are picked up by
                        // relayTimer.
                        relayWatcher.EnableRaisingEvents = false;

                        relayTimer.Interval = 5000;
                        relayTimer.Elapsed += new ElapsedEventHandler(relayTimer_Elapsed);
                        relayTimer.Enabled = true;
                    }
                }
                log.Info("Monitor Xerox started.");
                log.Info("Buffer: " + watcher.InternalBufferSize);
            }
            catch (Exception ex)
            {
                log.Error("Xerox Gateway Error[Start]: " + ex.Message);
                // Start errors are logged and written to the event log, and the component then
                // stays idle.
                System.Diagnostics.EventLog.WriteEntry("Xerox Gatway Start", ex.Message, System.Diagnostics.EventLogEntryType.Error, 72);
            }
        }
        public void StopWatcher()
        {
            watcher.EnableRaisingEvents = false;
            // The locks wait for a pass in progress, which restarts its timer at its end.
            lock (timer)
            {
                timer.Enabled = false;
            }
            // Same stop pattern for the relay poll; if relay was never set up, this only disables
            // an idle timer.
            lock (relayTimer)
            {
                relayTimer.Enabled = false;
            }
            log.Info("XST monitor stopped.");
        }

        /// <summary>
        /// Handles a new relay entry: it skips names containing "LCK", acts only on folders, and
        /// moves a folder holding a .xst file into the processing folder before processing it on a
        /// task. The lock runs one Created event at a time, so each waits out the CheckXST retry
        /// and the one-second pause of the one before.
        /// </summary>
        private void relayWatcher_Created(object sender, System.IO.FileSystemEventArgs e)
        {
            lock (thisLock)
            {
                log.Info("Relay Created type: " + e.ChangeType);
                log.Info("Relay Dir name: " + e.Name);
                log.Info("Full path: " + e.FullPath);

                string stamp = DateTime.Now.ToString("yyyyMMdd.HHmmsszz");

                try
                {
                    // String.Contains is ordinal and case-sensitive, so "JOB.LCK" is skipped but
                    // "job.lck" is not.
                    if (!e.Name.Contains("LCK"))
                    {
                        log.Info("watcher: contain no LCK");
                        // Created also fires for files; a file fails this check and is ignored.
                        if (System.IO.Directory.Exists(e.FullPath)) //check
                        {
                            log.InfoFormat("watcher: direct exist: {0}", e.FullPath);
                            if (CheckXST(e.FullPath))
                            {
                                // Pauses one second after the .xst check before the folder is
                                // moved.
                                System.Threading.Thread.Sleep(1000);

                                // The target is <ProcessingDirectory>\<folder name>-<stamp>, using
                                // the 24-hour stamp format. Directory.Move throws if that target
                                // exists, and the folder then stays in the relay folder for the
                                // relay poll.
                                var movePath = _configs.ProcessingDirectory + @"\" + e.Name + "-" + stamp;

                                System.IO.Directory.Move(e.FullPath, movePath);
                                log.Debug(string.Format("Directory {0} moved to {1}", e.Name, movePath));

                                // The continuation also runs after a fault, which it logs in place
                                // of "processed".
                                Task.Factory.StartNew(() =>
                                {
                                    ProcessXrxRelay(movePath);
                                }).ContinueWith((t) =>
                                {
                                    if (t.IsFaulted)
                                        log.Error(t.Exception);
                                    else
                                        log.InfoFormat("[XrxRelay]:[{0}] processed.", e.Name);
                                });

                                log.Debug("Parsing Xerox relay complete");
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    // Errors from CheckXST or Directory.Move end here and go to both the log and
                    // the event log; a fault inside the task is logged by its continuation.
                    log.Error("Relay watcher error: " + ex.Message);
                    System.Diagnostics.EventLog.WriteEntry("Watch Error", ex.Message, System.Diagnostics.EventLogEntryType.Error, 97);
                }
            }
        }

        /// <summary>
        /// Body of the relay task; RelayProcessor makes the same processor call synchronously.
        /// </summary>
        private void ProcessXrxRelay(string fullPath)
        {
            FXXeroxFile.GWXeroxFile(fullPath, _configs);
        }

        /// <summary>
        /// Inbox Changed handler: waits until the file opens, moves it to TemporaryDirectory +
        /// name, and starts control-file processing on a task. No stamp is added here, so a name
        /// already in temp is renamed by MoveFile.
        /// </summary>
        private void watcher_Changed(object sender, System.IO.FileSystemEventArgs e)
        {

            lock (watchLock)
            {
                log.Info("Changed type: " + e.ChangeType);
                log.Info("File name: " + e.Name);
                log.Info("Full path: " + e.FullPath);

                try
                {
                    // A path that no longer exists is skipped. Otherwise the loop retries every
                    // RetryIntervalSec seconds with no limit, and a FileNotFoundException raised
                    // while waiting lands in the catch below.
                    if (System.IO.File.Exists(e.FullPath)) //check
                    {
                        while (!IsFileReady(e.FullPath)) { System.Threading.Thread.Sleep(new TimeSpan(0, 0, _configs.RetryIntervalSec)); };
                        string tempFile = MoveFile(e.FullPath, _configs.TemporaryDirectory + e.Name);
                        log.Debug("File " + e.Name + " moved to temp folder");

                        Task.Factory.StartNew(() =>
                        {
                            ProcessCtrlFile(tempFile);
                        }).ContinueWith((t) =>
                        {
                            if (t.IsFaulted)
                                log.Error(t.Exception);
                            else
                                log.InfoFormat("[XF-IN]: [{0}] processed.", e.Name);
                        });

                        // Logged once the task is started, before processing finishes.
                        log.Info("parsing complete");


                    }
                }
                catch (System.Exception ex)
                {
                    log.Error(ex);
                    System.Diagnostics.EventLog.WriteEntry("Watch Error", ex.Message, System.Diagnostics.EventLogEntryType.Error, 39);
                }
            }
        }

        private void ProcessCtrlFile(string fullPath)
        {
            FXControlFile.GWControlFile(fullPath, _configs);
        }

        /// <summary>
        /// The lock runs inbox passes one at a time and lets StopWatcher wait for a pass in
        /// progress.
        /// </summary>
        private void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            lock (timer)
            {
                PollProcessor();
            }
        }

        private void PollProcessor()
        {
            // Stopped first so the next interval counts from the end of this pass.
            timer.Stop();
            // The default is written back into the shared settings, so the processor sees it too.
            if (String.IsNullOrEmpty(_configs.ProcessFileMask))
                _configs.ProcessFileMask = "*.*";
            try
            {
                System.IO.DirectoryInfo dinfo = new System.IO.DirectoryInfo(_inboxDir);
                foreach (System.IO.FileInfo file in dinfo.GetFiles(_configs.ProcessFileMask, System.IO.SearchOption.TopDirectoryOnly))
                {
                    if (file.Exists)
                    {
                        // The temp name is TemporaryDirectory plus the file name with no stamp;
                        // MoveFile adds "-yyyyMMddHHmmss" before the extension if that name is
                        // taken.
                        string tempFile = MoveFile(file.FullName, _configs.TemporaryDirectory + file.Name);
                        log.Debug("[238-PollP]File " + file.Name + " moved to temp folder");
                        // Runs synchronously inside the lock; an exception skips the rest of this
                        // pass, and those files wait in the inbox for the next one.
                        FXControlFile.GWControlFile(tempFile, _configs);
                        log.Info("parsing complete(ts)");
                    }
                }
            }
            catch (Exception err)
            {
                log.Error("Timer Lapsed Err: " + err.Message);
                System.Diagnostics.EventLog.WriteEntry("TimerLapsed", err.Message, System.Diagnostics.EventLogEntryType.Error, 185);
            }
            // Restarted on both the success and the failure path.
            timer.Start();

        }

        /// <summary>
        /// Locks a different object from the inbox poll, so a relay pass and an inbox pass can run
        /// at the same time.
        /// </summary>
        private void relayTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            lock (relayTimer)
            {
                RelayProcessor();
            }
        }

        /// <summary>
        /// Relay poll: each top-level subfolder of RelayDirectory that holds a .xst file is moved
        /// to ProcessingDirectory\&lt;name&gt;-&lt;stamp&gt; and then processed in turn. Unlike
        /// relayWatcher_Created, this path does not check folder names for "LCK".
        /// </summary>
        private void RelayProcessor()
        {
            relayTimer.Stop();

            try
            {
                System.IO.DirectoryInfo rinfo = new System.IO.DirectoryInfo(_configs.RelayDirectory);

                // Folders without a .xst file stay where they are, but each costs CheckXST an 800
                // ms second look, so five such folders add at least 4 seconds to a pass.
                foreach (System.IO.DirectoryInfo di in rinfo.GetDirectories( ))
                {
                    // Taken per folder in the same format as relayWatcher_Created, so both paths
                    // build matching target names.
                    string stamp = DateTime.Now.ToString("yyyyMMdd.HHmmsszz");
                    if (di.Exists)
                        if (CheckXST(di.FullName))
                        {
                            var movePath = _configs.ProcessingDirectory + @"\" + di.Name + "-" + stamp;
                            // DirectoryInfo.MoveTo throws if the target exists; the pass then ends
                            // through the catch below, and the folder stays put for a later pass.
                            di.MoveTo(movePath);
                            log.Debug(string.Format("[283-Relay]Directory {0} moved to {1}", di.Name, movePath));
                            // Runs synchronously while relayTimer is stopped and locked, so one
                            // slow folder delays the rest of the pass.
                            FXXeroxFile.GWXeroxFile(movePath, _configs);
                            log.Debug("Relay BackProc parsing complete");
                        }

                }
            }
            catch (Exception e)
            {
                log.Error("Relay watcher error: " + e.Message);
                System.Diagnostics.EventLog.WriteEntry("Watch Error", e.Message, System.Diagnostics.EventLogEntryType.Error, 97);
            }
            relayTimer.Start();

        }

        /// <summary>
        /// Same loading as the SAP gateway, plus a username prefix, the relay, processing and
        /// processed folders and the replacements string; returns true only if every step ran. A
        /// missing key read through int.Parse or Trim (including "relayDirectory",
        /// "processDirectory", "processedDirectory" and "replacements"), a non-numeric flag or a
        /// missing "Server" app setting throws, is logged and gives false, leaving earlier fields
        /// set.
        /// </summary>
        private bool AssignConfiguration(NameValueCollection values)
        {
            bool status = false;
            try
            {
                if (values.Count > 0)
                {
                    // Integer flags: "1" gives true and "0" gives false, while "true" makes
                    // int.Parse throw.
                    _configs.AllowAnonymousUser = Convert.ToBoolean(int.Parse(values.Get("allowAnonymousUsers")));
                    log.Info("allow anonym: " + _configs.AllowAnonymousUser);

                    _configs.DefaultUsername = values.Get("defaultUsername");
                    log.Info("default un: " + _configs.DefaultUsername);

                    _configs.InclSenderCoverPage = Convert.ToBoolean(int.Parse(values.Get("includeSenderCoverPage")));
                    log.Info("incl cp: " + _configs.InclSenderCoverPage);

                    _configs.InclSenderNotification = Convert.ToBoolean(int.Parse(values.Get("includeSenderNotification")));
                    log.Info("incl notify: " + _configs.InclSenderNotification);

                    _configs.InputFileType = values.Get("inputFileType");
                    log.Info("file type: " + _configs.InputFileType);

                    _configs.IsRaw = Convert.ToBoolean(int.Parse(values.Get("faxAsRaw")));
                    log.Info("raw?: " + _configs.IsRaw);

                    _configs.ProcessFileMask = values.Get("processFileMask");
                    log.Info("file mask: " + _configs.ProcessFileMask);

                    _configs.RetryAttempt = Convert.ToInt32(values.Get("maxAttempts"));
                    log.Info("retry: " + _configs.RetryAttempt);

                    // Convert.ToInt32 returns 0 for a missing key, and a 0 interval makes the wait
                    // loop in watcher_Changed retry without pausing.
                    _configs.RetryIntervalSec = Convert.ToInt32(values.Get("attemptIntervalSec"));
                    log.Info("retry sec: " + _configs.RetryIntervalSec);

                    _configs.UsernamePrefix = values.Get("userNamePrefix");
                    log.Info("un prefix: " + _configs.UsernamePrefix);

                    string baseDir = values.Get("baseDirectory").Trim();
                    // Counted as relative when ":\" is not at index 1 or later and "\\" is absent:
                    // "D:\xrx" is kept, while "xrx\base" becomes _exeBase + "xrx\base".
                    if (baseDir.IndexOf(@":\") < 1 && baseDir.IndexOf(@"\\") < 0)
                        _configs.BaseDirectory = _exeBase + baseDir;
                    else _configs.BaseDirectory = baseDir;
                    log.Info("base dir: " + _configs.BaseDirectory);

                    // Work folders are BaseDirectory plus a fixed subfolder with a trailing
                    // backslash, each created if missing.
                    _configs.CompleteDirectory = _configs.BaseDirectory + @"\complete\";
                    CreateWorkDirectory(_configs.CompleteDirectory);
                    log.Info("comp dir: " + _configs.CompleteDirectory);

                    _configs.TemporaryDirectory = _configs.BaseDirectory + @"\temp\";
                    CreateWorkDirectory(_configs.TemporaryDirectory);
                    log.Info("temp dir: " + _configs.TemporaryDirectory);

                    _configs.ExceptionDirectory = _configs.BaseDirectory + @"\exception\";
                    CreateWorkDirectory(_configs.ExceptionDirectory);
                    log.Info("exception dir: " + _configs.ExceptionDirectory);

                    _configs.UnauthorisedDirectory = _configs.BaseDirectory + @"\unauthorized\";
                    CreateWorkDirectory(_configs.UnauthorisedDirectory);
                    log.Info("unauth dir: " + _configs.UnauthorisedDirectory);

                    _inboxDir = values.Get("inboxDirectory").Trim();
                    if (_inboxDir.IndexOf(@":\") < 1 && _inboxDir.IndexOf(@"\\") < 0)
                        _inboxDir = _exeBase + values.Get("inboxDirectory").Trim();
                    CreateWorkDirectory(_inboxDir);
                    log.Info("Inbox dir: " + _inboxDir);
                    _configs.InboxDirectory = _inboxDir;

                    // The relay, processing and processed folders follow the same relative-path
                    // rule and are created here, so the relay watcher's Path, the relay poll and
                    // the folder moves find existing folders.
                    string relayDir = values.Get("relayDirectory").Trim();
                    if (relayDir.IndexOf(@":\") < 1 && relayDir.IndexOf(@"\\") < 0)
                        _configs.RelayDirectory = _exeBase + relayDir.Trim();
                    else _configs.RelayDirectory = relayDir;
                    CreateWorkDirectory(_configs.RelayDirectory);
                    log.Info("relay directory: " + _configs.RelayDirectory);

                    string procDir = values.Get("processDirectory").Trim();
                    if (procDir.IndexOf(@":\") < 1 && procDir.IndexOf(@"\\") < 0)
                        _configs.ProcessingDirectory = _exeBase + procDir.Trim();
                    else _configs.ProcessingDirectory = procDir;
                    CreateWorkDirectory(_configs.ProcessingDirectory);
                    log.Info("process directory: " + _configs.ProcessingDirectory);

                    string outDir = values.Get("processedDirectory").Trim();
                    if (outDir.IndexOf(@":\") < 1 && outDir.IndexOf(@"\\") < 0)
                        _configs.ProcessedDirectory = _exeBase + outDir.Trim();
                    else _configs.ProcessedDirectory = outDir;
                    CreateWorkDirectory(_configs.ProcessedDirectory);
                    log.Info("processed directory: " + _configs.ProcessedDirectory);

                    // Stored trimmed; StartWatcher only checks that it is non-empty to decide
                    // whether relay intake runs.
                    _configs.Replacements = values.Get("replacements").Trim();

                    _configs.BackUpProcessorIntervalMin = Convert.ToInt32(values.Get("backupProcessorIntervalMin"));

                    // Read last, from appSettings; a missing "Server" entry throws here and fails
                    // the load after every folder has been created.
                    _configs.FXServer = System.Configuration.ConfigurationManager.AppSettings["Server"].ToString();

                    status = true;

                }
            }
            catch (System.Exception ex) { log.Error("Load Config Error: " + ex.Message); }
            return status;
        }

        private bool CheckValidPath(string path)
        {
            bool status = false;
            if (Directory.Exists(path)) { status = true; }
            return status;
        }

        /// <summary>
        /// Directory.CreateDirectory also creates any missing parent folders.
        /// </summary>
        public static void CreateWorkDirectory(string path)
        {
            if (!Directory.Exists(path)) { Directory.CreateDirectory(path); }
        }

        private bool CheckValidFile(string filepath)
        {
            bool status = false;
            if (File.Exists(filepath)) { status = true; }
            return status;
        }

        /// <summary>
        /// Returns true when the folder's top level holds at least one .xst file, looking a second
        /// time after 800 ms if the first look finds none, which gives a folder still being filled
        /// a short grace. As documented for GetFiles with a three-letter extension, "*.xst" also
        /// matches longer extensions that begin with .xst.
        /// </summary>
        private bool CheckXST(string directory)
        {
            log.InfoFormat("begin xst validation");
            bool validXST = false;

            string[] xstList = Directory.GetFiles(directory, "*.xst", SearchOption.TopDirectoryOnly);
            log.InfoFormat("xst file count: {0}", xstList.Length);
            if (xstList.Length != 0)
                validXST = true;
            else
            {
                //second attempt
                System.Threading.Thread.Sleep(800);

                xstList = Directory.GetFiles(directory, "*.xst", SearchOption.TopDirectoryOnly);
                validXST = (xstList.Length != 0) ? true : false;
                log.InfoFormat("xst file count 2nd pass: {0} - {1}", xstList.Length, validXST);
            }



            return validXST;
        }

        /// <summary>
        /// Same as the SAP gateway's MoveFile: a missing source moves nothing and returns the
        /// requested path, and an existing target gets "-yyyyMMddHHmmss" before its extension, e.g.
        /// temp\job.ctl becomes temp\job-&lt;14 digits&gt;.ctl.
        /// </summary>
        public static string MoveFile(string from, string to)
        {
            if (System.IO.File.Exists(from))
            {
                if (System.IO.File.Exists(to))
                {
                    string rename = System.IO.Path.GetFileNameWithoutExtension(to);
                    rename = string.Format("{0}-{1}", rename, System.DateTime.Now.ToString("yyyyMMddHHmmss"));
                    to = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(to), rename + System.IO.Path.GetExtension(to));
                }
                System.IO.File.Move(from, to);
            }
            return to;
        }

        /// <summary>
        /// Read access with read sharing fails with IOException while a writer holds the file.
        /// Other exception types, such as FileNotFoundException, reach the caller.
        /// </summary>
        private bool IsFileReady(string path)
        {
            bool status = true;
            try
            {
                using (StreamReader check = new StreamReader(path)) { check.Peek(); }
            }
            catch (FileNotFoundException)
            {
                throw;
            }
            catch (IOException ex)
            {
                log.Debug("File not ready: " + ex.Message);
                status = false;
            }
            return status;
        }
    }
}
