/*
 * Watches one inbox folder for files that match a configured mask, and hands each readable one to
 * the Oracle file processor. StartWatcher first runs AssignConfiguration on the GatewayConfigs
 * collection. That fills the shared fConfig object, resolves relative directories against the
 * application folder and creates the work folders. Only if it succeeds are the FileSystemWatcher
 * and a 30-second timer wired up. Each Changed event waits until the file can be opened, moves it
 * under a time-stamped name into the temp folder and processes it there, all while holding a lock
 * on the watcher. StopWatcher turns off both event sources.
 */
using System;
using System.Linq;
using System.Threading;
using System.ComponentModel;
using System.IO;
using System.Collections.Specialized;
using System.Timers;
using System.Configuration;
using System.Diagnostics;
using GatewayAgent.Processors;

namespace GatewayAgent.Gateways
{
    public class Oracle : System.ComponentModel.Component
    {
        private System.Collections.Specialized.NameValueCollection _config;
        /// <summary>
        /// Raw key/value settings, read once by AssignConfiguration when StartWatcher runs, so this
        /// must be set before that call. A null value makes AssignConfiguration fail, and
        /// StartWatcher then leaves the watcher idle.
        /// </summary>
        public System.Collections.Specialized.NameValueCollection GatewayConfigs
        {
            set { _config = value; }
            get { return _config; }
        }

        private FileSystemWatcher watcher = new FileSystemWatcher();
        /// <summary>
        /// Parsed settings used by the event handler and passed to the processor for every file.
        /// AssignConfiguration writes into this instance in place, so a failed load can leave some
        /// fields set and others at their defaults.
        /// </summary>
        private fConfig _configs = new fConfig();
        private System.Timers.Timer timer = new System.Timers.Timer();

        private String _inboxDir = String.Empty;
        /// <summary>
        /// Application base folder. It is joined by plain string concatenation, with no separator
        /// added, to any directory setting that AssignConfiguration treats as relative.
        /// </summary>
        private string _exeBase = AppDomain.CurrentDomain.BaseDirectory;

        static private log4net.ILog log = log4net.LogManager.GetLogger(typeof(Oracle));
        public Oracle()
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();
        }

        public Oracle(System.ComponentModel.IContainer container)
        {
            // Adding this component to the container means that disposing the container also
            // disposes this component, which in turn disposes the watcher and the timer.
            container.Add(this);
            InitializeComponent();
        }

        public void StartWatcher()
        {
            try
            {
                // On a false result nothing is wired, yet the start messages below are still
                // logged and no exception is raised.
                if (AssignConfiguration(_config))
                {
                    watcher.Path = _inboxDir;
                    watcher.IncludeSubdirectories = false;
                    watcher.Filter = _configs.ProcessFileMask;
                    // The literal is two backslashes, so a UNC inbox path also listens for
                    // last-write changes. A local folder raises Changed only on attribute changes.
                    if (_inboxDir.IndexOf("\\\\") >= 0)
                    {

                        watcher.NotifyFilter = NotifyFilters.Attributes | NotifyFilters.LastWrite;
                    }
                    else
                    {
                        watcher.NotifyFilter = NotifyFilters.Attributes;
                    }

                    // Only Changed is handled, so a new file is seen only when one of the
                    // notify-filter properties changes on it. Each call adds another handler and
                    // nothing removes it, so calling StartWatcher again after StopWatcher runs the
                    // handler once per start.
                    watcher.Changed += new System.IO.FileSystemEventHandler(watcher_Changed);

                    watcher.EnableRaisingEvents = true;

                    //Start the timer
                    timer.Interval = 30000;
                    // The interval is 30000 ms, so ticks come every 30 seconds while the timer is
                    // enabled. This subscription also piles up on repeated starts.
                    timer.Elapsed += new System.Timers.ElapsedEventHandler(timer_Elapsed);
                    timer.Enabled = true;

                }
                log.Info("Monitor OracleGW Started.");
                log.Info(String.Concat("Buffer: ",watcher.InternalBufferSize));
            }
            catch (Exception ex)
            {
                log.Error("Oracle Gateway Error[Start]: " + ex.Message);
                EventLog.WriteEntry("Oracle GW Start", ex.Message, EventLogEntryType.Error, 40);
                // Unlike a failed configuration, an exception while wiring the watcher, such as an
                // invalid path, is logged, written to the event log and rethrown to the caller.
                throw;
            }
        }

        /// <summary>
        /// Called on a thread the watcher chooses, for each matching change. Exceptions are logged
        /// here and never leave the handler, so one bad file does not stop later events.
        /// </summary>
        private void watcher_Changed(object sender, System.IO.FileSystemEventArgs e)
        {
            log.Info(String.Concat("Changed type: ",e.ChangeType));
            log.Info("file name: " + e.Name);
            log.Info("full path: " + e.FullPath);

            // Prefix for the moved file's name. HH is the 24-hour clock and zz the UTC offset, so
            // 14:05:09 at offset +01 ends in .140509+01. Two files with the same name in the same
            // second get the same target, and MoveFile then adds a time stamp.
            string stamp = DateTime.Now.ToString("yyyyMMdd.HHmmsszz");

            try
            {
                // Check that the file exists. Events for one file wait here one at a time, so a
                // later event finds the file already moved.
                lock (watcher)
                if (System.IO.File.Exists(e.FullPath))
                {
                    // Polls every 300 ms for as long as opening the file raises an IOException. If
                    // the file disappears, IsFileReady throws and the catch below logs it.
                    while (!IsFileReady(e.FullPath)) { System.Threading.Thread.Sleep(300); }
                    //Move the file to the temporary
                    string tempFile = MoveFile(e.FullPath, _configs.TemporaryDirectory + stamp + e.Name);
                    // The processor works on the moved copy in the temp folder. Processing runs
                    // while the lock is held, so events for every other file wait until it
                    // returns.
                    log.Debug("File " + e.Name + " moved to temp folder");
                    //Process the file
                    FXOracle.GWOracleFile(tempFile, _configs);
                    log.Info("Parsing complete");
                }
            }
            catch (Exception ex)
            {
                // A FileNotFoundException from IsFileReady, and errors from the move or from the
                // processor, all end here.
                log.Error("Watch error: " + ex.Message);
                EventLog.WriteEntry("Watch Error", ex.Message, EventLogEntryType.Error, 77);
            }
        }

        /// <summary>
        /// Copies each setting from the collection into _configs and logs it, then builds the work
        /// directories. Flags are read as integers: "0" gives false, and any other number, such as
        /// "1" or "2", gives true. A missing or non-numeric flag makes int.Parse throw, which is
        /// caught so the method returns false. Numeric settings read with Convert.ToInt32 become 0
        /// when their key is missing.
        /// </summary>
        private bool AssignConfiguration(NameValueCollection values)
        {
            bool success = false;
            try
            {
                // An empty collection returns false without logging anything. A null collection
                // throws here and is caught below.
                if (values.Count > 0)
                {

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
                    _configs.RetryAttempt = Convert.ToInt32(values.Get("maxAttempts"));
                    log.Info("retry: " + _configs.RetryAttempt);
                    _configs.RetryIntervalSec = Convert.ToInt32(values.Get("attemptIntervalSec"));
                    log.Info("retry sec: " + _configs.RetryIntervalSec);


                    String _baseDir = values.Get("baseDirectory").Trim();

                    // A path counts as relative unless ":\" appears at position 1 or later, as in
                    // a drive like C:\, or a double backslash appears anywhere, as in a UNC share.
                    // For example, "work" becomes the application folder followed by work, while
                    // "D:\work" is kept as given.
                    if (_baseDir.IndexOf(":\\") < 1 && _baseDir.IndexOf("\\\\") < 0)
                    {
                        _configs.BaseDirectory = _exeBase + _baseDir;
                    }
                    else
                    {
                        _configs.BaseDirectory = _baseDir;
                    }
                    log.Info("base dir: " + _configs.BaseDirectory);
                    //Create working sub-directory for complete and temporary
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


                    // Uses the same relative-path rule as the base directory. The inbox is created
                    // if absent, so the watcher's Path assignment finds an existing folder.
                    _inboxDir = values.Get("inboxDirectory").Trim();
                    if (_inboxDir.IndexOf(":\\") < 1 && _inboxDir.IndexOf("\\\\") < 0)
                    {
                        _inboxDir = _exeBase + values.Get("inboxDirectory").Trim();
                    }
                    CreateWorkDirectory(_inboxDir);
                    log.Info("Inbox dir: " + _inboxDir);
                    _configs.InboxDirectory = _inboxDir;

                    // A missing Server app setting throws here after every folder has already been
                    // created, so the load reports failure with the directories left in place.
                    _configs.FXServer = ConfigurationManager.AppSettings["Server"].ToString();
                    success = true;
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged; StartWatcher receives false and does not start
                // watching.
                log.Error("Load Config Error: " + ex.Message);

            }
            return success;
        }

        public void StopWatcher()
        {
            // The handlers stay attached, so enabling events again delivers them to the same
            // methods.
            watcher.EnableRaisingEvents = false;
            timer.Enabled = false;
            log.Info("Monitor OracleGW stopped");
        }

        private void timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // A System.Timers.Timer can raise Elapsed on several pool threads at once. The lock
            // makes an overlapping tick wait for the previous one to finish.
            lock (timer)
            {
                PollProcessor();
            }
        }

        private void PollProcessor()
        {
        }


        private bool CheckValidPath(string path)
        {
            bool success = false;
            if (Directory.Exists(path))
            {
                success = true;
            }

            return success;
        }

        /// <summary>
        /// Directory.CreateDirectory also creates missing parent folders, so nested paths work; an
        /// existing folder is left untouched.
        /// </summary>
        public static void CreateWorkDirectory(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }

        private bool CheckValidFile(string filepath)
        {
            bool success = false;
            if (File.Exists(filepath))
            {
                success = true;
            }

            return success;
        }

        /// <summary>
        /// Returns the path the file ended up at, which callers use in place of the requested
        /// target. If the source is gone, nothing is moved and the requested path is returned
        /// unchanged.
        /// </summary>
        public static string MoveFile(string from, string to)
        {
            // try to move specified file into specified directory
            // if file of same name exists in specified directory, rename file
            // and then move it into specified directory
            if (File.Exists(from))
            {
                if (File.Exists(to))
                {
                    string filename = Path.GetFileNameWithoutExtension(to);
                    filename = String.Format("{0}-{1}", filename, DateTime.Now.ToString("yyyyMMddHHmmss"));
                    to = Path.Combine(Path.GetDirectoryName(to), filename + Path.GetExtension(to));
                }
                File.Move(from, to);
            }
            return to;
        }

        /// <summary>
        /// True when the file can be opened for reading. An IOException, such as a sharing
        /// violation while the writer still holds the file, means not ready. Other exceptions, such
        /// as a file that is gone, reach the caller.
        /// </summary>
        private bool IsFileReady(String path)
        {
            bool rValue = true;
            try
            {
                // Opening the file is the step that fails while another process holds it without
                // read sharing. The using block closes the handle at once, so the later move is
                // not blocked by this check.
                using (StreamReader sr = new StreamReader(path)) { sr.Peek(); }
            }
            catch (FileNotFoundException)
            {
                throw;
            }
            catch (IOException ex)
            {
                log.Debug("File not ready: " + ex.Message);
                rValue = false;
            }
            return rValue;
        }
        #region Component Designer generated code
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
                // The watcher and timer come from field initializers, not from the designer
                // container, so they are disposed here explicitly.
                watcher.Dispose();
                timer.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
        #endregion
        #endregion
    }
}
