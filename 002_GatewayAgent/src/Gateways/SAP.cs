/*
 * Watches an inbox folder and hands each file matching the mask to FXSAP.GWSAP. StartWatcher loads
 * GatewayConfigs through AssignConfiguration, which fills the shared fConfig, resolves the inbox
 * and work folders and creates them. Only when that load succeeds are the watcher and a 15-second
 * timer set up. Each timer pass holds a lock on the timer, stops it, moves every matching file
 * into the temp folder under a stamped name, processes it, and starts the timer again, so passes
 * never overlap. The Changed handler follows the same move-then-process path but first waits for
 * the writer to release the file and runs processing on a task.
 */
using System;
using System.IO;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net.Mail;
using GatewayAgent.Processors;
using log4net;
using System.Timers;
using System.Threading.Tasks;

namespace GatewayAgent.Gateways
{
    public partial class SAP : Component
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(SAP));
        NameValueCollection _config;
        /// <summary>
        /// Raw key/value settings read by StartWatcher, so set this before calling it; a null or
        /// empty collection makes AssignConfiguration return false and nothing starts.
        /// </summary>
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

        private FileSystemWatcher watcher = new FileSystemWatcher();
        /// <summary>
        /// Typed settings filled by AssignConfiguration and handed to FXSAP.GWSAP with every file,
        /// so the processor sees the folder paths resolved here; PollProcessor may also write a
        /// default mask into it.
        /// </summary>
        private fConfig _configs = new fConfig();
        /// <summary>
        /// A System.Timers.Timer, whose Elapsed runs on a thread-pool thread; PollProcessor
        /// restarts it only after a pass ends.
        /// </summary>
        private Timer timer = new Timer();

        /// <summary>
        /// _inboxDir and _imageDir hold the resolved paths, and _exeBase is the prefix put in front
        /// of settings judged relative.
        /// </summary>
        string _inboxDir = string.Empty, _imageDir = string.Empty, _exeBase = AppDomain.CurrentDomain.BaseDirectory;

        public SAP()
        { InitializeComponent(); }

        /// <summary>
        /// Adding to the container means disposing the container disposes this component, and
        /// through the designer Dispose also the watcher and timer.
        /// </summary>
        public SAP(System.ComponentModel.IContainer container)
        {
            container.Add(this);

            InitializeComponent();
        }

        public void StartWatcher()
        {
            try
            {
                // When the load fails nothing is wired, but the start lines below are still
                // logged.
                if (AssignConfiguration(_config))
                {
                    watcher.Path = _inboxDir;
                    watcher.IncludeSubdirectories = false;
                    // The poll uses this same mask, replacing a null or empty one with *.*.
                    watcher.Filter = _configs.ProcessFileMask;
                    // UNC (\\) and local inbox paths get the same notify filter: attribute,
                    // last-write and last-access changes.
                    if (_inboxDir.IndexOf(@"\\") >= 0)
                    {
                        watcher.NotifyFilter = NotifyFilters.Attributes
                        | NotifyFilters.LastWrite | NotifyFilters.LastAccess;
                    }
                    else
                    {
                        watcher.NotifyFilter = NotifyFilters.Attributes
                        | NotifyFilters.LastWrite | NotifyFilters.LastAccess;
                    }
                    watcher.Changed += new FileSystemEventHandler(watcher_Changed);
                    // With raising left off the watcher sends no Changed events, so files reach
                    // processing through the timer poll.
                    watcher.EnableRaisingEvents = false;

                    // 15000 ms: a pass starts 15 seconds after the timer is enabled, or after
                    // PollProcessor restarts it at the end of the previous pass.
                    timer.Interval = 15000;
                    timer.Elapsed += new ElapsedEventHandler(timer_Elapsed);
                    timer.Enabled = true;
                }
                log.Info("Monitor SAP Started");
                log.Info("Buffer: " + watcher.InternalBufferSize);
            }
            catch (Exception ex)
            {
                // An exception from the load wiring, such as from setting watcher.Path, is logged
                // and written to the Windows event log; the component then stays idle.
                log.Error("SAP Gateway Error[Start] " + ex.Message);
                System.Diagnostics.EventLog.WriteEntry("SAP Gateway Start", ex.Message, System.Diagnostics.EventLogEntryType.Error, 40);
            }
        }
        public void StopWatcher()
        {
            watcher.EnableRaisingEvents = false;
            // The lock waits for a poll in progress, which restarts the timer at its end.
            lock (timer)
            {
                timer.Enabled = false;
            }
            log.Info("SAP Monitor stopped");
        }

        /// <summary>
        /// Handles one Changed event: waits until the file can be opened, moves it into the temp
        /// folder under a stamped name, and starts processing on a task.
        /// </summary>
        private void watcher_Changed(object sender, System.IO.FileSystemEventArgs e)
        {

            log.Info("Changed type: " + e.ChangeType);
            log.Info("file name: " + e.Name);
            log.Info("full path: " + e.FullPath);

            // HH is the 24-hour clock and zz the UTC offset in hours. MoveFile's rename covers a
            // target name that already exists.
            string stamp = DateTime.Now.ToString("yyyyMMdd.HHmmsszz");

            try
            {
                // A path that no longer exists is skipped silently. Otherwise the loop retries
                // every RetryIntervalSec seconds with no attempt limit, and a
                // FileNotFoundException raised while waiting ends in the catch below.
                if (System.IO.File.Exists(e.FullPath)) //check
                {
                    while (!IsFileReady(e.FullPath)) { System.Threading.Thread.Sleep(new TimeSpan(0, 0, _configs.RetryIntervalSec)); };
                    // The target is TemporaryDirectory + stamp + name with no separator, which
                    // forms a valid path because TemporaryDirectory ends in a backslash.
                    string tempFile = MoveFile(e.FullPath, _configs.TemporaryDirectory + stamp + e.Name);
                    log.Debug("File " + e.Name + " moved to temp folder");

                    // ContinueWith without options also runs after a fault, which is logged in
                    // place of the "processed" line.
                    Task.Factory.StartNew(() =>
                    {
                        ProcessSAP(tempFile);
                    }).ContinueWith((t) =>
                    {
                        if (t.IsFaulted)
                            log.Error(t.Exception);
                        else
                            log.InfoFormat("[SAP-IN]: [{0}] processed.", e.Name);
                    });

                    // Logged as soon as the task is started, before processing has finished.
                    log.Info("Parsing complete");
                }
            }
            catch (System.Exception ex)
            {
                // Covers the existence check, the wait and the move; a fault inside the task is
                // logged by its continuation instead.
                log.Error("File watch error[105]: " + ex.Message);
            }

        }


        /// <summary>
        /// Body of the task started in watcher_Changed.
        /// </summary>
        private void ProcessSAP(string fullPath)
        {
            FXSAP.GWSAP(fullPath, _configs);
        }

        /// <summary>
        /// Elapsed can fire on several pool threads; the lock runs passes one at a time and lets
        /// StopWatcher wait for a pass in progress.
        /// </summary>
        private void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Console.WriteLine("timer lapsed");
            lock (timer)
            {
                PollProcessor();
            }
        }

        private void PollProcessor()
        {
            // Stopping first makes the next interval count from the end of this pass, however long
            // it takes; an Elapsed already queued still waits on the lock and runs afterwards.
            timer.Stop();
            Console.WriteLine("polling folder...");
            // The default is written back into the shared settings, so later passes and the
            // processor also see *.*.
            if (String.IsNullOrEmpty(_configs.ProcessFileMask))
                _configs.ProcessFileMask = "*.*";
            try
            {
                System.IO.DirectoryInfo dinfo = new System.IO.DirectoryInfo(_inboxDir);
                // Only the top level of the inbox is scanned, and GetFiles returns the list as it
                // was at the call, so files arriving during the pass wait for the next one.
                foreach (System.IO.FileInfo file in dinfo.GetFiles(_configs.ProcessFileMask, System.IO.SearchOption.TopDirectoryOnly))
                {
                    Console.WriteLine("processing file: {0}", file.Name);

                    // Taken per file with second precision, so two files in the same second share
                    // a stamp; MoveFile then renames a clashing target.
                    string stamp = DateTime.Now.ToString("yyyyMMdd.HHmmsszz");

                    log.Debug("File(ts) " + file.Name + " begin process");
                    // The target name is <stamp>_<original name>, or MoveFile's rename of it, which
                    // the processing call below takes.
                    string tempFile = MoveFile(file.FullName, System.IO.Path.Combine(this._configs.TemporaryDirectory, stamp + '_' + file.Name));
                    log.Debug("File(ts) " + file.Name + " moved to temp");

                    // Runs synchronously inside the lock; an exception here skips the remaining
                    // files of this pass, which stay in the inbox for the next one.
                    FXSAP.GWSAP(tempFile, this._configs);
                }
            }
            catch (Exception err)
            {
                // The error is logged and written to the event log, and the pass ends; the restart
                // below runs on both the success and the failure path, which keeps polling alive.
                log.Error("Timer Lapsed Err: " + err.Message);
                System.Diagnostics.EventLog.WriteEntry("TimerLapsedSAP", err.Message, System.Diagnostics.EventLogEntryType.Error, 80);
            }
            timer.Start();

        }

        /// <summary>
        /// Copies the raw settings into _configs and resolves the paths, returning true only when
        /// every step ran. A null collection, a missing key read through int.Parse or Trim, a
        /// non-numeric value or a missing "Server" app setting throws, is logged and gives false,
        /// and fields set before the failure keep their values.
        /// </summary>
        private bool AssignConfiguration(NameValueCollection values)
        {
            bool status = false;
            try
            {
                if (values.Count > 0)
                {
                    // Flags are stored as integers: "1" gives true, "0" gives false and any other
                    // number gives true, while text such as "true" makes int.Parse throw.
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

                    // Convert.ToInt32 gives 0 for a missing key where int.Parse would throw; an
                    // interval of 0 makes the wait loop in watcher_Changed retry without pausing.
                    _configs.RetryAttempt = Convert.ToInt32(values.Get("maxAttempts"));
                    log.Info("retry: " + _configs.RetryAttempt);

                    _configs.RetryIntervalSec = Convert.ToInt32(values.Get("attemptIntervalSec"));
                    log.Info("retry sec: " + _configs.RetryIntervalSec);

                    string baseDir = values.Get("baseDirectory").Trim();
                    // A value counts as relative when ":\" is not found at index 1 or later and
                    // "\\" is absent: "C:\fax" (":\" at index 1) and "\\srv\share" are kept as
                    // given, while "data\sap" becomes _exeBase + "data\sap".
                    if (baseDir.IndexOf(@":\") < 1 && baseDir.IndexOf(@"\\") < 0)
                        _configs.BaseDirectory = _exeBase + baseDir;
                    else _configs.BaseDirectory = baseDir;
                    log.Info("base dir: " + _configs.BaseDirectory);

                    // Each work folder is BaseDirectory plus a fixed subfolder with a trailing
                    // backslash, so "C:\fax" gives "C:\fax\complete\"; each is created if missing.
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
                    // Same relative-path rule as baseDirectory; the inbox is created so that
                    // watcher.Path and the poll's DirectoryInfo find an existing folder.
                    if (_inboxDir.IndexOf(@":\") < 1 && _inboxDir.IndexOf(@"\\") < 0)
                    {
                        _inboxDir = _exeBase + values.Get("inboxDirectory").Trim();
                    }
                    CreateWorkDirectory(_inboxDir);
                    log.Info("Inbox dir: " + _inboxDir);
                    _configs.InboxDirectory = _inboxDir;

                    // The image folder follows the same rule and reaches the processor through
                    // _configs.ImageDirectory.
                    _imageDir = values.Get("inboxImagesDirectory").Trim();
                    if (_imageDir.IndexOf(@":\") < 1 && _imageDir.IndexOf(@"\\") < 0)
                    {
                        _imageDir = _exeBase + values.Get("inboxImagesDirectory").Trim();
                    }
                    else
                        _imageDir = values.Get("inboxImagesDirectory").Trim();
                    _configs.ImageDirectory = _imageDir;
                    CreateWorkDirectory(_configs.ImageDirectory);
                    log.Info("Image Dir: " + _imageDir);

                    // Read from the application's appSettings rather than GatewayConfigs; a
                    // missing "Server" entry throws at ToString and fails the whole load after the
                    // folders were created.
                    _configs.FXServer = System.Configuration.ConfigurationManager.AppSettings["Server"].ToString();

                    _configs.BackUpProcessorIntervalMin = Convert.ToInt32(values.Get("backupProcessorIntervalMin"));

                    _configs.IgnoreFileType = values.Get("ignoreFileType");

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
        /// Directory.CreateDirectory also creates any missing parent folders, so a nested path
        /// works in one call.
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
        /// Moves a file and returns the path it ended at. A missing source moves nothing and the
        /// requested path comes back unchanged. An existing target gets "-yyyyMMddHHmmss" before
        /// its extension, so temp\a.txt becomes temp\a-&lt;14 digits&gt;.txt, and File.Move throws
        /// if that name is also taken.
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
        /// StreamReader opens with read access and read sharing, so the open fails with IOException
        /// while another process holds the file for writing. Other exception types, such as
        /// UnauthorizedAccessException or FileNotFoundException, reach the caller.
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
