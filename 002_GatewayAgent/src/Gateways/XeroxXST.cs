/*
 * Watches an inbox folder for files that match a mask, waits until each changed file can be opened
 * for reading, moves it into a temp work folder and hands it to FXXSTFile.GWXSTFile on a
 * thread-pool task. GatewayConfigs must be set before StartWatcher, because AssignConfiguration
 * copies those settings into the shared fConfig, resolves the base and inbox folders and creates
 * the work folders. Watcher events are handled one at a time by locking the watcher, and
 * StopWatcher and timer_Elapsed take the same lock on the timer. PollProcessor sweeps the inbox
 * for files untouched for more than 30 minutes and runs them through the same move-and-process
 * steps.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using GatewayAgent.Processors;
using log4net;
		
namespace GatewayAgent.Gateways
{
	public class XeroxXST : System.ComponentModel.Component
	{
		
		#region Constructor
		public XeroxXST()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Adding itself to the container means disposing the container also reaches this
		/// component's Dispose.
		/// </summary>
		public XeroxXST(System.ComponentModel.IContainer container)
		{
			///
			/// Required for Windows.Forms Class Composition Designer support
			///
			container.Add(this);
			InitializeComponent();
		}
	
		#endregion
		
		#region Variables

		private static readonly ILog log = LogManager.GetLogger(typeof(XeroxXST));
        
        /// <summary>
        /// Raw gateway settings that AssignConfiguration reads when StartWatcher runs.
        /// </summary>
        private System.Collections.Specialized.NameValueCollection _config;
        private FileSystemWatcher watcher = new FileSystemWatcher();
        /// <summary>
        /// Typed settings, filled by AssignConfiguration and passed to FXXSTFile.GWXSTFile on every
        /// file.
        /// </summary>
        private fConfig _configs = new fConfig();

        private System.Timers.Timer timer = new System.Timers.Timer();

        /// <summary>
        /// Resolved inbox path, empty until AssignConfiguration succeeds.
        /// </summary>
        private string _inboxDir = string.Empty;
        private string _exeBase = AppDomain.CurrentDomain.BaseDirectory;
		
		#endregion

        /// <summary>
        /// A null collection makes values.Count throw inside AssignConfiguration, which catches it
        /// and returns false, so nothing is started.
        /// </summary>
        public System.Collections.Specialized.NameValueCollection GatewayConfigs
        {
            get { return _config; }
            set { _config = value; }
        }
		
		#region Methods
		/// <summary>
		/// When AssignConfiguration returns false, the watcher and timer stay disabled, but the
		/// start and buffer messages are still logged.
		/// </summary>
		public void StartWatcher()
		{
			try
			{
                if (AssignConfiguration(_config))
                {
                    watcher.Path = _inboxDir;
					watcher.IncludeSubdirectories = false;
					watcher.Filter = _configs.ProcessFileMask;

                    // The literal is two backslashes, so a UNC path such as \\server\share also
                    // watches last-write changes, while a local path reacts only to attribute
                    // changes.
                    if (_inboxDir.IndexOf("\\\\") >= 0)
                    {
                        watcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Attributes;
                    }
                    else
                    {
                        watcher.NotifyFilter = NotifyFilters.Attributes;
                    }

                    //add watcher event handlers
                    watcher.Changed += new FileSystemEventHandler(watcher_Changed);
                    watcher.EnableRaisingEvents = true;

                    //init the timer, needed for erroneous or stale fax processing
                    timer.Interval = 45000; //timer poll interval of 45 seconds
                    timer.Elapsed += new System.Timers.ElapsedEventHandler(timer_Elapsed);
                    timer.Enabled = true;
                }

                log.Info("Monitor XST started.");
                log.Info("Buffer: " + watcher.InternalBufferSize);
            }
            catch (Exception ex)
			{
				log.Error("XST Gateway Error[Start]: " + ex.Message);
				EventLog.WriteEntry("XST Gatway Start", ex.Message, EventLogEntryType.Error, 43);
			}
		}

		/// <summary>
		/// Raising events is switched off first so no new Changed work starts, then the timer is
		/// disabled under the lock timer_Elapsed takes, which makes this wait for an elapsed
		/// handler that is already running.
		/// </summary>
		public void StopWatcher()
		{
			watcher.EnableRaisingEvents = false;
            lock (timer)
            {
                timer.Enabled = false; //stop the timer from running
            }
			log.Info("XST monitor stopped.");
		}
		
        /// <summary>
        /// With IncludeSubdirectories false, e.Name is a bare file name, so appending it to
        /// TemporaryDirectory gives a flat destination path.
        /// </summary>
        private void watcher_Changed(object sender, FileSystemEventArgs e)
        {
            log.Info("Changed type: " + e.ChangeType);
            log.Info("File name: " + e.Name);
            log.Info("Full path: " + e.FullPath);
            string exDateTime = DateTime.Now.ToString("yyyyMMdd.HHmmsszz");
            try
            {
                // A file can raise several Changed events. They wait here one at a time, and once
                // the file has been moved out of the inbox, later events for it find no file and
                // do nothing.
                lock (watcher)
                if (File.Exists(e.FullPath))
                {
                    // Polls every RetryIntervalSec seconds with no limit on attempts, because
                    // RetryAttempt is not read here; with an interval of 0 the loop retries at
                    // once.
                    while (!IsFileReady(e.FullPath))
                    {
                        Thread.Sleep(new TimeSpan(0, 0, _configs.RetryIntervalSec));
                    }

                    // MoveFile returns the real destination, which carries a timestamp suffix if
                    // temp already holds a file of that name, so the task must use this value and
                    // not the name built here.
                    string tempFile = MoveFile(e.FullPath, _configs.TemporaryDirectory + e.Name);
                    log.Debug("File " + e.Name + " moved to temp folder");
                    
                    // Sending runs on the thread pool so the watcher event returns quickly. The
                    // continuation runs whether ProcessXST completes or throws, and logs the fault.
                    Task.Factory.StartNew(() => { ProcessXST(tempFile); })
                        .ContinueWith((t) => { if (t.IsFaulted) log.Error(t.Exception); else log.InfoFormat("[XST-IN]:[{0}] processed.", e.Name); });

                    // Logged as soon as the task is queued, before processing has finished.
                    log.Info("parsing complete");
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
                EventLog.WriteEntry("Watch Error", ex.Message, EventLogEntryType.Error, 39);
            }
        }

        private void ProcessXST(string fullPath)
        {
            FXXSTFile.GWXSTFile(fullPath, _configs);
        }

        private void timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            lock (timer)
            {
            }
        }

        //polling fail-safe/recover processor
        private void PollProcessor()
        {
            // The timer stays stopped for the whole sweep, which can be long because of the pause
            // after each file, and it is restarted at the end even after an error.
            timer.Stop();
            if (string.IsNullOrEmpty(_configs.ProcessFileMask))
            {
                _configs.ProcessFileMask = "*.*";
            }

            try
            {
                var dir = new DirectoryInfo(_inboxDir);
                foreach (FileInfo file in dir.GetFiles(_configs.ProcessFileMask, SearchOption.TopDirectoryOnly))
                {
                    string exDateTime = DateTime.Now.ToString("yyyyMMdd.HHmmsszz");
                    // LastWriteTime minus now is negative for past writes, so below -30 means
                    // older than 30 minutes: written at 10:00 and checked at 10:45 gives -45 and
                    // the file is processed, while checked at 10:20 gives -20 and it is left
                    // alone.
                    TimeSpan span = file.LastWriteTime.Subtract(DateTime.Now);
                    if (span.TotalMinutes < -30)
                    {
                        string tempFile = MoveFile(file.FullName, _configs.TemporaryDirectory + file.Name);
                        log.Debug("File(ts) " + file.Name + " moved to temp folder");
                        // Unlike the watcher path, the file is processed right here, on the
                        // sweep's own thread.
                        FXXSTFile.GWXSTFile(tempFile, _configs);
                        log.Info("parsing complete(ts)");
                    }
                    // Pauses 5 seconds after every file, processed or not, so a sweep of 12 files
                    // takes at least a minute.
                    Thread.Sleep(5000);
                }
            }
            catch (Exception ex)
            {
                log.Error("Timer Lapsed Err: " + ex.Message);
                EventLog.WriteEntry("TimerLapsed", ex.Message, EventLogEntryType.Error, 185);
            }
            timer.Start();

        }

        /// <summary>
        /// Any missing flag key or non-numeric flag throws, is logged and returns false, and
        /// settings copied before the failure stay in _configs.
        /// </summary>
        bool AssignConfiguration(System.Collections.Specialized.NameValueCollection values)
        {
            bool isAssigned = false;
            try
            {
                if (values.Count > 0)
                {
                    // Flags are integers: "1" or any other nonzero number gives true, "0" gives
                    // false, and "true" throws FormatException.
                    _configs.AllowAnonymousUser = Convert.ToBoolean(int.Parse(values.Get("allowAnonymousUsers")));
                    log.Info("allow anonym: " + _configs.AllowAnonymousUser.ToString());
                    _configs.DefaultUsername = values.Get("defaultUsername");
                    log.Info("default un: " + _configs.DefaultUsername);
                    _configs.InclSenderCoverPage = Convert.ToBoolean(int.Parse(values.Get("includeSenderCoverPage")));
                    log.Info("incl cp: " + _configs.InclSenderCoverPage.ToString());
                    _configs.InclSenderNotification = Convert.ToBoolean(int.Parse(values.Get("includeSenderNotification")));
                    log.Info("incl notify: " + _configs.InclSenderNotification.ToString());
                    _configs.InputFileType = values.Get("inputFileType");
                    log.Info("file type: " + _configs.InputFileType);
                    _configs.IsRaw = Convert.ToBoolean(int.Parse(values.Get("faxAsRaw")));
                    log.Info("raw?: " + _configs.IsRaw.ToString());
                    _configs.ProcessFileMask = values.Get("processFileMask");
                    log.Info("file mask: " + _configs.ProcessFileMask);
                    // Convert.ToInt32 of a missing key returns 0 instead of throwing, unlike the
                    // int.Parse flags above.
                    _configs.RetryAttempt = Convert.ToInt32(values.Get("maxAttempts"));
                    log.Info("retry: " + _configs.RetryAttempt);
                    _configs.RetryIntervalSec = Convert.ToInt32(values.Get("attemptIntervalSec"));
                    log.Info("retry sec: " + _configs.RetryIntervalSec);

                    //BaseDirectory
                    string baseDir = values.Get("baseDirectory").Trim();
                    // IndexOf returns -1 when absent, so a path counts as relative unless ":\"
                    // sits at index 1 or later (as in "C:\data") or it holds "\\"; for example
                    // "data" becomes the executable's base directory plus "data".
                    if (baseDir.IndexOf(":\\") < 1 && baseDir.IndexOf("\\\\") < 0)
                    {
                        _configs.BaseDirectory = _exeBase + baseDir;
                    }
                    else
                    {
                        _configs.BaseDirectory = baseDir;
                    }
                    log.Info("base dir: " + _configs.BaseDirectory);
                    //CompleteDirectory
                    _configs.CompleteDirectory = _configs.BaseDirectory + @"\complete\";
                    CreateWorkDirectory(_configs.CompleteDirectory);
                    log.Info("comp dir: " + _configs.CompleteDirectory);
                    //TemporaryDirectory
                    _configs.TemporaryDirectory = _configs.BaseDirectory + @"\temp\";
                    CreateWorkDirectory(_configs.TemporaryDirectory);
                    log.Info("temp dir: " + _configs.TemporaryDirectory);
                    //ExceptionDirectory
                    _configs.ExceptionDirectory = _configs.BaseDirectory + @"\exception\";
                    CreateWorkDirectory(_configs.ExceptionDirectory);
                    log.Info("exception dir: " + _configs.ExceptionDirectory);
                    //UnauthorisedDirectory
                    _configs.UnauthorisedDirectory = _configs.BaseDirectory + @"\unauthorized\";
                    CreateWorkDirectory(_configs.UnauthorisedDirectory);
                    log.Info("unauth dir: " + _configs.UnauthorisedDirectory);

                    _inboxDir = values.Get("inboxDirectory").Trim();
                    // Same relative-path rule as the base directory, and the inbox is created if
                    // missing so watcher.Path can be set to it.
                    if (_inboxDir.IndexOf(":\\") < 1 && _inboxDir.IndexOf("\\\\") < 0)
                    {
                        _inboxDir = _exeBase + values.Get("inboxDirectory").Trim();
                    }
                    CreateWorkDirectory(_inboxDir);
                    log.Info("Inbox dir: " + _inboxDir);
                    _configs.InboxDirectory = _inboxDir;

                    // The server comes from the application settings, not the gateway collection;
                    // a missing key makes ToString throw, and the method returns false.
                    _configs.FXServer = ConfigurationManager.AppSettings["Server"].ToString();

                    isAssigned = true;
                }

            }
            catch (Exception ex)
            {
                log.Error("Load Config Error: " + ex.Message);
            }


            return isAssigned;
            }
			
        bool CheckValidPath(string path)
        {
			bool isValid = false;
			if (System.IO.Directory.Exists(path))
			{
				isValid = true;
			}

            return isValid;
		}

        /// <summary>
        /// Directory.CreateDirectory also creates any missing parent folders.
        /// </summary>
        public static void CreateWorkDirectory(string path)
        {
            if (!System.IO.Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }
			
		bool CheckValidFile(string filepath)
		{
			bool isValid = false;
			if (File.Exists(filepath))
			{
				isValid = true;
			}
			
			return isValid;
		}

        /// <summary>
        /// If the source is gone, nothing is moved and the intended destination is returned
        /// unchanged.
        /// </summary>
        public static string MoveFile(string from, string to)
        {
            if (File.Exists(from))
            {
                if (File.Exists(to))
                {
                    string newFilename = System.IO.Path.GetFileNameWithoutExtension(to);

                    // On a name clash, the timestamp goes before the extension, so fax.xst becomes
                    // fax-<yyyyMMddHHmmss>.xst in the same folder.
                    newFilename = string.Format("{0}-{1}", newFilename, DateTime.Now.ToString("yyyyMMddHHmmss"));
                    to = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(to), newFilename + System.IO.Path.GetExtension(to));
                }
                File.Move(from, to);
            }

            return to; //return the full path of destination
        }


        /// <summary>
        /// Only an IOException, such as a writer still holding the file, counts as not ready. Other
        /// exceptions, such as a file that is gone, propagate to the caller's catch.
        /// </summary>
        bool IsFileReady(string path)
        {
            bool isReady = true;
            try
            {
                // StreamReader opens the file for reading while allowing only other readers, so it
                // fails while another process still holds the file open for writing.
                using (StreamReader s = new StreamReader(path))
                {
                    s.Peek();
                }
            }
            catch (FileNotFoundException) { throw; }
            catch (IOException ex) {  log.Debug("File not ready: " + ex.Message); isReady = false; }

            return isReady;
		}
        #endregion

        #region Component Designer generated code
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (null != components)
                { components.Dispose(); }
                // The watcher and timer are created with the instance, so they are released only
                // when disposing is true.
                watcher.Dispose();
                timer.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion

        /// <summary>
        /// Only creates the container that Dispose releases.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }

    }
}
