/*
 * Moves files that land in an inbox folder into a temp folder and hands each one to
 * FXSolbeRex.GWSolbeRex together with the parsed settings. GatewayConfigs must be filled before
 * StartWatcher is called, because StartWatcher runs AssignConfiguration, which turns the raw
 * key/value settings into _configs, resolves the folders and creates them. Changed events run
 * watcher_Changed. It waits until the file can be read, then moves it to a unique temp name. A
 * 45-second timer runs PollProccessor, which flips the read-only flag on files older than the
 * backup interval. That raises an Attributes change, so the watcher handles those files again. A
 * lock on watcher lets one file be processed at a time, and a lock on timer lets one poll run at a
 * time.
 */
#region Using Directives

using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Diagnostics;
using log4net;
using System.IO;
using System.Configuration;
using GatewayAgent.Processors;
using System.Threading;
#endregion

namespace GatewayAgent.Gateways
{
	/// <summary>
	/// Watches the inbox for changed files, moves each to the temp folder and hands it to
	/// FXSolbeRex. A timer periodically touches older files so the watcher sees them again.
	/// </summary>
	public class SolbeRex : System.ComponentModel.Component
	{
		/// <summary>
		/// One logger is shared by every instance of the class.
		/// </summary>
		static log4net.ILog log = log4net.LogManager.GetLogger(typeof(SolbeRex));

		/// <summary>
		/// Only creates the designer container; nothing is watched until GatewayConfigs is set and
		/// StartWatcher runs.
		/// </summary>
		public SolbeRex()
		{			
			InitializeComponent();
		}

        /// <summary>
        /// Registering with the container makes the container's disposal dispose this component as
        /// well.
        /// </summary>
        public SolbeRex(IContainer container)
        {
            container.Add(this);
            InitializeComponent();
        }

		System.IO.FileSystemWatcher watcher = new FileSystemWatcher();

        /// <summary>
        /// Parsed settings, filled by AssignConfiguration, read by both the event handler and the
        /// poll, and passed on to FXSolbeRex.
        /// </summary>
        fConfig _configs = new fConfig();

        System.Timers.Timer timer = new System.Timers.Timer();

		/// <summary>
		/// Starts empty, so AssignConfiguration returns false and StartWatcher starts nothing
		/// unless a filled collection is assigned.
		/// </summary>
		NameValueCollection _config = new NameValueCollection();

        public NameValueCollection GatewayConfigs
        {
            get { return _config; }
            set { _config = value; }
        }

        string _inboxDir = string.Empty;

        /// <summary>
        /// Relative folder settings are appended to this path by plain string concatenation.
        /// </summary>
        string _exeBase = AppDomain.CurrentDomain.BaseDirectory;

        #region Watcher Methods
        public void StartWatcher()
        {
            try
            {
                // When configuration fails, neither the watcher nor the timer is enabled, but the
                // start messages below are still logged.
                if (AssignConfiguration(_config))
                {   
                    watcher.Path = _inboxDir;

                    watcher.IncludeSubdirectories = false;
                    watcher.Filter = _configs.ProcessFileMask;
                    if (_inboxDir.IndexOf("\\\\") >= 0)
                    { //path unc
                        // Attributes is included so that the read-only flips made by
                        // PollProccessor raise Changed for files that have not been written again.
                        watcher.NotifyFilter = NotifyFilters.Attributes | NotifyFilters.LastWrite | NotifyFilters.LastAccess;
                    }
                    else
                    {//local
                        watcher.NotifyFilter = NotifyFilters.Attributes | NotifyFilters.LastWrite | NotifyFilters.LastAccess;
                    }
                    watcher.Changed += new FileSystemEventHandler(watcher_Changed);
                    watcher.EnableRaisingEvents = true;

                    //initialize poll interval timer
                    timer.Interval = 45000;
                    // Elapsed runs on a thread-pool thread, so polls are serialised by the lock in
                    // timer_Elapsed, not by the timer.
                    timer.Elapsed += new System.Timers.ElapsedEventHandler(timer_Elapsed);
                    timer.Enabled = true;
                }

                log.Info("monitor solberex started");
                log.Info("Buffer: " + watcher.InternalBufferSize);
            }
            catch (Exception e)
            {
                // Start failures are logged and written to the event log with id 41, and are not
                // rethrown to the caller.
                log.Error("Solberex Gateway Error[Start]: " + e.Message);
                EventLog.WriteEntry("Solberex Gateway", "Start: " + e.Message, EventLogEntryType.Error, 41);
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
			log.Info("Solberex monitor stopped.");
		}

		private void watcher_Changed(object sender, System.IO.FileSystemEventArgs e)
		{
			log.Info("Changed type: " + e.ChangeType); 
			log.Info("File name: " + e.Name);
			log.Info("Full path: " + e.FullPath);

            // HH is a 24-hour clock and zz is the UTC offset in hours. The prefix is put in front
            // of the original name to form the temp file name.
            string txnCurrDateTime = System.DateTime.Now.ToString("yyyyMMdd.HHmmsszz");

			//processing
			try
			{
                // Changed can fire several times for one file and again after it has been moved.
                // Events for a path that no longer exists are ignored: they wait here one at a time,
                // so a later event finds the file already moved.
                lock (watcher)
                if (File.Exists(e.FullPath))
                {
                    // IsFileReady returns false only on an IOException. The loop then waits
                    // RetryIntervalSec between tries, for as long as the file stays locked; with 0
                    // it retries with no pause.
                    while (!IsFileReady(e.FullPath))
                    {
                        Thread.Sleep(new TimeSpan(0, 0, _configs.RetryIntervalSec));
                    }
                    // The temp name is the timestamp prefix followed by the original name, e.g.
                    // "yyyyMMdd.HHmmsszz" + "order.txt". MoveFile may add a suffix on a clash, so
                    // its returned path is the one processed.
                    string tempFile = MoveFile(e.FullPath, _configs.TemporaryDirectory + txnCurrDateTime + e.Name);
                    log.Debug("File " + e.Name + " moved to temp folder");
                    // Processing runs inside the watcher lock, so other Changed events queue until
                    // GWSolbeRex returns.
                    FXSolbeRex.GWSolbeRex(tempFile, _configs);
                    
					log.Info("parsing complete");
                }
			}
			catch(Exception err)
			{
                log.Error(err);
                // Errors are logged and written to the event log with id 85; the event itself is
                // dropped.
                EventLog.WriteEntry("Solberex Gateway", "Watch error: " + err.Message, EventLogEntryType.Error, 85);
			}
		}

        #endregion

        /// <summary>
        /// Passes the path straight to the processor without moving the file to temp first.
        /// </summary>
        private void ProcessSolbeRex(string fullPath)
        {
            FXSolbeRex.GWSolbeRex(fullPath, _configs);
        }

        #region polling
        private void timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Holding this lock makes StopWatcher wait until a poll in progress has finished.
            lock (timer)
            {
                PollProccessor();
            }
        }

        private void PollProccessor()
        {
            // The timer is stopped while scanning, so the next 45 seconds count from the end of a
            // scan, and a slow scan cannot overlap the next one.
            timer.Stop();

            if (string.IsNullOrEmpty(_configs.ProcessFileMask))
            {
                // This default is written into the shared _configs, but watcher.Filter was already
                // set in StartWatcher and does not change.
                _configs.ProcessFileMask = "*.*";
            }

            try
            {
                DirectoryInfo dirInfo = new DirectoryInfo(_inboxDir);

                foreach (FileInfo fileInfo in dirInfo.GetFiles(_configs.ProcessFileMask, System.IO.SearchOption.TopDirectoryOnly))
                {
                    //Processing
                    string txnCurrDateTime = System.DateTime.Now.ToString("yyyyMMdd.HHmmsszz");

                    // ts is negative for files written in the past. With
                    // BackUpProcessorIntervalMin 10, a file last written 15 minutes ago gives
                    // about -15, which is below -10, so it is touched.
                    TimeSpan ts = fileInfo.LastWriteTime.Subtract(System.DateTime.Now);

                    if (ts.TotalMinutes < (-_configs.BackUpProcessorIntervalMin))
                    {
                        // Flipping the flag either way raises an Attributes change;
                        // watcher_Changed then moves and processes the file, and the log lines
                        // here only record the flip.
                        if (fileInfo.IsReadOnly) { fileInfo.IsReadOnly = false; }
                        else { fileInfo.IsReadOnly = true; }   
                       
                        log.Debug("File(ts) " + fileInfo.Name + " changed attributes");
                        log.Info("parsing complete(ts)");
                    }

                    // The pause applies to every matching file, touched or not, so a scan of N
                    // files takes at least 5N seconds while holding the timer lock.
                    Thread.Sleep(5000);//delay
                }
            }
            catch (Exception e)
            {
                log.Error("Timer Lapsed Err: " + e.Message);
                // Failures get event id 122, and the timer is still restarted below.
                EventLog.WriteEntry("Solberex Gateway", "PollProc Error: " + e.Message, EventLogEntryType.Error, 122);
            }
            timer.Start();

        }
        #endregion

        #region Configuration Methods
        /// <summary>
        /// Returns true only if every setting parses. On an exception it logs and returns false,
        /// and _configs may be left partly filled. Flags are integers: "0" is false and any other
        /// number is true, while text such as "true" throws in Int32.Parse.
        /// </summary>
        private bool AssignConfiguration(NameValueCollection values) 
		{
			bool rtnValue = false;
			try		
			{
				if (values.Count > 0)
				{
                    _configs.AllowAnonymousUser = Convert.ToBoolean(Int32.Parse(values.Get("allowAnonymousUsers")));
                    log.Info("allow anonym: " + _configs.AllowAnonymousUser.ToString());
					_configs.DefaultUsername = values.Get("defaultUsername");
                    log.Info("default un: " + _configs.DefaultUsername);
					_configs.InclSenderCoverPage = Convert.ToBoolean(Int32.Parse(values.Get("includeSenderCoverPage")));
                    log.Info("incl cp: " + _configs.InclSenderCoverPage.ToString());
					_configs.InclSenderNotification = Convert.ToBoolean(Int32.Parse(values.Get("includeSenderNotification")));
                    log.Info("incl notify: " + _configs.InclSenderNotification.ToString());
					_configs.InputFileType = values.Get("inputFileType");
                    log.Info("file type: " + _configs.InputFileType);
					_configs.IsRaw = Convert.ToBoolean(Int32.Parse(values.Get("faxAsRaw")));
                    log.Info("raw?: " + _configs.IsRaw.ToString());
					_configs.ProcessFileMask = values.Get("processFileMask");
                    log.Info("file mask: " + _configs.ProcessFileMask);
					// Convert.ToInt32 returns 0 for a missing (null) key, unlike Int32.Parse,
					// which throws.
					_configs.RetryAttempt = Convert.ToInt32(values.Get("maxAttempts"));
                    log.Info("retry: " + _configs.RetryAttempt);
					_configs.RetryIntervalSec = Convert.ToInt32(values.Get("attemptIntervalSec"));
                    log.Info("retry sec: " + _configs.RetryIntervalSec);
					_configs.UsernamePrefix = values.Get("userNamePrefix");
                    log.Info("un prefix: " + _configs.UsernamePrefix);
                    _configs.IsInputFileBinary = Convert.ToBoolean(Int32.Parse(values.Get("isInputFileBinary")));
                    log.Info("is input binary: " + _configs.IsInputFileBinary.ToString());
                    _configs.BinaryDataStartIndex = HEXToStr(values.Get("binaryDataStartIndex"));
                    log.Info("binary start index: " + _configs.BinaryDataStartIndex);
                    _configs.IsPreserveCodesInOutput = Convert.ToBoolean(Int32.Parse(values.Get("preserveCodesInOutput")));
                    log.Info("is preserve codes in output: " + _configs.IsPreserveCodesInOutput.ToString());
					
					string _base = values.Get("baseDirectory").Trim();
					// Treated as absolute when ":\" is found at index 1 or later (a drive path
					// such as "D:\gw") or "\\" is found anywhere (a UNC path); otherwise, e.g.
					// "gw", it becomes _exeBase + "gw".
					if ( _base.IndexOf(":\\") < 1 && _base.IndexOf("\\\\") < 0 ) 
					{
						_configs.BaseDirectory = _exeBase + _base;
					}
					else 
					{
						_configs.BaseDirectory = _base;
					}
					log.Info("base dir: " + _configs.BaseDirectory);

                    // With a base of "D:\gw" this gives "D:\gw\complete\". The trailing separator
                    // matters, because file names are appended to these folders directly.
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
					log.Info("unauth dir: "+ _configs.UnauthorisedDirectory);

					_inboxDir = values.Get("inboxDirectory").Trim();
					// Same absolute/relative rule as the base directory.
					if ( _inboxDir.IndexOf(":\\") < 1 && _inboxDir.IndexOf("\\\\") < 0 )   
					{
						_inboxDir = _exeBase + values.Get("inboxDirectory").Trim();
					}
					// The inbox is created if it is missing, so assigning watcher.Path in
					// StartWatcher does not fail on a missing folder.
					CreateWorkDirectory(_inboxDir);
                    log.Info("Inbox dir: " + _inboxDir);
					_configs.InboxDirectory = _inboxDir;

                    // A missing value gives 0, and then every file whose last write is in the past
                    // is touched on each poll.
                    _configs.BackUpProcessorIntervalMin = Convert.ToInt32(values.Get("backupProcessorIntervalMin"));

                    // A missing "Server" app setting makes ToString throw, which lands in the
                    // catch and makes the method return false.
                    _configs.FXServer = ConfigurationManager.AppSettings["Server"].ToString();
					
					rtnValue = true;
				}
			}
			catch(Exception e)
			{
                log.Error("Load Config Error: " + e.Message);
			}
			return rtnValue;
		}
        #endregion

        #region File / Directory Methods
        private bool CheckValidPath(string path)
        {
            bool bIsValidDirectory = false;
            if (System.IO.Directory.Exists(path))
            {
                bIsValidDirectory = true;
            }
            return bIsValidDirectory;
        }

        /// <summary>
        /// Directory.CreateDirectory also creates any missing parent folders.
        /// </summary>
        public static void CreateWorkDirectory(string path)
        {
            if (!System.IO.Directory.Exists(path))
            {
                System.IO.Directory.CreateDirectory(path);
            }
        }

        private bool CheckValidFile(string filepath)
        {
            bool bIsValidFile = false;
            if (System.IO.File.Exists(filepath))
            {
                bIsValidFile = true;
            }
            return bIsValidFile;
        }

        /// <summary>
        /// If the target exists, "-yyyyMMddHHmmss" is added before the extension, e.g. "x.txt"
        /// becomes "x-&lt;stamp&gt;.txt". If the source is missing, nothing moves but the target
        /// path is still returned.
        /// </summary>
        public static string MoveFile(string from, string to)
        {
            if (System.IO.File.Exists(from)) 
            {
                if (System.IO.File.Exists(to))
                {
                    string file = System.IO.Path.GetFileNameWithoutExtension(to);
                    file = string.Format("{0}-{1}", file, DateTime.Now.ToString("yyyyMMddHHmmss"));
                    to = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(to), file + System.IO.Path.GetExtension(to));
                }
                System.IO.File.Move(from, to);
            }
            return to;
        }

        /// <summary>
        /// Only an IOException counts as "still locked". Other exceptions, such as access denied or
        /// a file that is gone, reach the caller's catch.
        /// </summary>
        private bool IsFileReady(String path)
        {
            bool isReady = true;
            try
            {
                // If the file can be opened for reading it means that the file
                // is no longer locked by another process.
                using (System.IO.StreamReader inputStream = new System.IO.StreamReader(path))
                {
                    // Try to read the first character to make sure nothing weird
                    // happens if the file is empty
                    inputStream.Peek();
                }
            }
            catch (System.IO.FileNotFoundException)
            {
                // FileNotFoundException derives from IOException, so it must be caught first to
                // reach the caller instead of counting as locked.
                throw;
            }
            catch (System.IO.IOException)
            {
                isReady = false;
            }
            return isReady;
        }

        /// <summary>
        /// Turns "HEX"-prefixed space-separated hex codes into characters, e.g. "HEX 41 42" becomes
        /// "AB"; any other value is returned unchanged. A null value throws at StartsWith, which
        /// AssignConfiguration catches.
        /// </summary>
        private string HEXToStr(string hexCode)
        {
            //hexCode: "HEX 31 32 32 0D 0A"
            string rtnValue = string.Empty;
            // TrimStart removes any leading run of the characters H, E and X, not only the exact
            // word.
            char[] toBeRemoved = "HEX".ToCharArray();
            if (hexCode.StartsWith("HEX"))
            {
                // Splitting on single spaces means a double space yields an empty entry, which
                // Convert.ToInt32 rejects with an exception.
                string[] hexValues = hexCode.TrimStart(toBeRemoved).Trim().Split(' ');
                foreach (string hex in hexValues)
                {
                    // Convert the number expressed in base-16 to an integer.
                    int value = Convert.ToInt32(hex, 16);
                    // Get the character corresponding to the integral value.
                    string stringValue = char.ConvertFromUtf32(value);
                    rtnValue += stringValue;
                }
            }
            else
            {
                rtnValue = hexCode;
            }
            return rtnValue;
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
        protected override void Dispose( bool disposing )
		{
			if(disposing && components != null)
			{
				components.Dispose();
				// The watcher and timer are disposed only inside this check; InitializeComponent
				// always sets components, so they are disposed whenever disposing is true.
				watcher.Dispose();
				timer.Dispose();
			}
			base.Dispose( disposing );
		}
		
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}
		#endregion
	}
}
