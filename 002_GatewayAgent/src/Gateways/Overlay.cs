/*
 * Watches an inbox folder for files that match a configured mask, and passes each readable one to
 * the overlay processor on a background task. StartWatcher loads GatewayConfigs through
 * AssignConfiguration. Besides the common settings, that reads binary markers through HEXToStr,
 * font and margin values, a template folder and a backup interval. If the load succeeds, the
 * FileSystemWatcher is wired, and a 30-second timer gets its handler but stays disabled. A Changed
 * event waits until the file opens, moves it into the temp folder under a lock, then starts
 * processing and releases the lock. The timer handler sweeps the inbox for files older than the
 * backup interval.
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
    public class Overlay : System.ComponentModel.Component
    {
        private System.Collections.Specialized.NameValueCollection _config;
        /// <summary>
        /// Settings source read once by AssignConfiguration, so it must be set before StartWatcher.
        /// A null or empty collection leaves the watcher unwired.
        /// </summary>
        public System.Collections.Specialized.NameValueCollection GatewayConfigs
        {
            set { _config = value; }
            get { return _config; }
        }

        private FileSystemWatcher watcher = new FileSystemWatcher();
        /// <summary>
        /// The same instance is handed to every background processing task and read by the timer
        /// sweep; it is not copied per file.
        /// </summary>
        private fConfig _configs = new fConfig();
        private System.Timers.Timer timer = new System.Timers.Timer();

        private String _inboxDir = String.Empty;
        private string _exeBase = AppDomain.CurrentDomain.BaseDirectory;
        static public log4net.ILog log = log4net.LogManager.GetLogger(typeof(Overlay));
        public Overlay()
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();
        }

        public Overlay(System.ComponentModel.IContainer container)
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
                    // A UNC inbox, marked by a double backslash, also listens for last-access
                    // changes. A local inbox listens for attribute and last-write changes only.
                    if (_inboxDir.IndexOf("\\\\") >= 0)
                    {

                        watcher.NotifyFilter = NotifyFilters.Attributes | NotifyFilters.LastWrite | NotifyFilters.LastAccess;
                    }
                    else
                    {
                        watcher.NotifyFilter = NotifyFilters.Attributes | NotifyFilters.LastWrite;
                    }

                    // Each call adds another handler and nothing removes it, so StartWatcher after
                    // StopWatcher delivers each event once per start.
                    watcher.Changed += new System.IO.FileSystemEventHandler(watcher_Changed);

                    watcher.EnableRaisingEvents = true;

                    timer.Interval = 30000;
                    timer.Elapsed += new System.Timers.ElapsedEventHandler(timer_Elapsed);
                    // The interval and handler are set, but Enabled stays false, so no sweep runs
                    // from this method. StopWatcher disables the timer as well.
                    timer.Enabled = false;
                }
                log.Info("Monitor overlay started.");
                log.Info(String.Concat("Buffer: ", watcher.InternalBufferSize));
            }
            catch (Exception ex)
            {
                log.Error("Overlay Gateway Error[Start]: " + ex.Message);
                // Errors are logged and written to the event log but not rethrown, so the caller
                // of StartWatcher cannot tell that watching did not start.
                EventLog.WriteEntry("Overlay Gateway Start", ex.Message, EventLogEntryType.Error, 41);

            }
        }

        public void StopWatcher()
        {
            watcher.EnableRaisingEvents = false;
            timer.Enabled = false;
            log.Info("Overlay monitor stopped");
        }

        /// <summary>
        /// Called on a watcher thread for each matching change. The lock covers only the wait and
        /// the move; processing continues on a pool thread after the handler returns.
        /// </summary>
        private void watcher_Changed(object sender, System.IO.FileSystemEventArgs e)
        {
            log.Info(String.Concat("Changed type: ", e.ChangeType));
            log.Info("File name: " + e.Name);
            log.Info("Full path: " + e.FullPath);

            // Same stamp as in the other gateway: 24-hour HH, UTC offset zz, one-second
            // resolution.
            string stamp = DateTime.Now.ToString("yyyyMMdd.HHmmsszz");
            try
            {
                // Check that the file exists. Events for one file wait here one at a time, so a
                // later event finds the file already moved.
                lock (watcher)
                if (System.IO.File.Exists(e.FullPath))
                {

                    // Waits attemptIntervalSec seconds between attempts. With 0, the TimeSpan is
                    // zero and the attempts follow one another without pause. A file that
                    // disappears makes IsFileReady throw, and the catch below logs it.
                    while (!IsFileReady(e.FullPath)) { System.Threading.Thread.Sleep(new System.TimeSpan(0, 0, this._configs.RetryIntervalSec)); }
                    //Move the file to the temporary
                    string tempFile = MoveFile(e.FullPath, _configs.TemporaryDirectory + stamp + e.Name);
                    log.Debug("File " + e.Name + " moved to temp folder");
                    //Process the file
                    System.Threading.Tasks.Task.Factory.StartNew(() =>
                    {
                        // Runs on the thread pool after the lock is released, so several files can
                        // be processed at once. ProcessOverlay therefore runs concurrently against
                        // the shared _configs.
                        ProcessOverlay(tempFile);
                    }).ContinueWith(t => 
                    {
                        // ContinueWith without options also runs after a fault, which is logged in
                        // place of "processed".
                        if (t.IsFaulted)
                            log.Error(t.Exception);
                        else
                            log.InfoFormat("[OvLay-IN]: [{0}] processed", e.Name);
                    });
                    // Logged as soon as the task is queued, before processing has finished; the
                    // continuation reports the actual outcome.
                    log.Info("parsing complete");
                }
            }
            catch (Exception ex)
            {
                // Errors from waiting or moving land here. Errors thrown inside the task are seen
                // only by the continuation.
                log.Error(ex.Message);
                EventLog.WriteEntry("Watch error", ex.Message, EventLogEntryType.Error, 88);
            }
        }

        /// <summary>
        /// Receives the temp path returned by MoveFile, which may carry an extra time stamp if the
        /// name clashed.
        /// </summary>
        private void ProcessOverlay(string fullPath)
        {
            FXOverlay.GWOverlay(fullPath, _configs);
        }

        /// <summary>
        /// Stops the timer for the whole sweep and starts it again at the end, even after a caught
        /// error. Runs therefore never overlap, and the next one begins 30 seconds after this one
        /// ends.
        /// </summary>
        private void timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            timer.Stop();

            // A null or empty mask falls back to every file, and the fallback is written back into
            // the shared settings used by later sweeps.
            if (String.IsNullOrEmpty(_configs.ProcessFileMask)) { _configs.ProcessFileMask = "*.*"; }
            try
            {
                DirectoryInfo dir = new DirectoryInfo(_inboxDir);
                foreach (FileInfo _file in dir.GetFiles(_configs.ProcessFileMask, SearchOption.TopDirectoryOnly))
                {
                    string stamp = DateTime.Now.ToString("yyyyMMdd.HHmmsszz");

                    // LastWriteTime minus now is negative for past writes. For example, with a
                    // backup interval of 10 and a file last written 15 minutes ago, ts is about
                    // -15, which is below -10, so the file is moved. A file written 5 minutes ago
                    // gives -5 and stays.
                    TimeSpan ts = _file.LastWriteTime.Subtract(DateTime.Now);
                    if (ts.TotalMinutes < (-_configs.BackUpProcessorIntervalMin))
                    {
                        //Move the file to the temporary
                        MoveFile(_file.FullName, _configs.TemporaryDirectory + stamp + _file.Name);
                        log.Debug("File(ts) " + _file.Name + " moved to temp folder");
                        log.Info("parsing complete(ts)");
                    }
                    // The 5-second pause follows every listed file, moved or not, so a sweep over
                    // 12 files takes at least a minute.
                    Thread.Sleep(5000);
                }
            }
            catch (Exception ex)
            {
                log.Error("Timer lapsed error: " + ex.Message);
                EventLog.WriteEntry("TimerLapsed", ex.Message, EventLogEntryType.Error, 83);

            }
            timer.Start();
        }

        /// <summary>
        /// Fills _configs with the settings the other gateway reads, plus overlay-specific ones.
        /// Every key read through int.Parse or HEXToStr must be present; a missing one throws and
        /// is caught, returning false while the values read so far are kept. Keys read with
        /// Convert.ToInt32 become 0 when missing. For backupProcessorIntervalMin, 0 makes any file
        /// written before the sweep eligible.
        /// </summary>
        private bool AssignConfiguration(NameValueCollection values)
        {
            bool success = false;
            try
            {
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
                    _configs.UsernamePrefix = values.Get("userNamePrefix");
                    log.Info("un prefix: " + _configs.UsernamePrefix);
                    _configs.IsInputFileBinary = Convert.ToBoolean(int.Parse(values.Get("isInputFileBinary")));
                    log.Info("is input binary: " + _configs.IsInputFileBinary.ToString());
                    // Binary markers may be written as HEX followed by codes, or as literal text;
                    // see HEXToStr.
                    _configs.BinaryDataStartIndex = HEXToStr(values.Get("binaryDataStartIndex"));
                    log.Info("binary start index: " + _configs.BinaryDataStartIndex);
                    _configs.IsPreserveCodesInOutput = Convert.ToBoolean(int.Parse(values.Get("preserveCodesInOutput")));
                    log.Info("is preserve codes in output: " + _configs.IsPreserveCodesInOutput.ToString());
                    _configs.BinaryEndIndex = HEXToStr(values.Get("binaryDataEndIndex"));
                    log.Info("binary end index: " + _configs.BinaryEndIndex);
                    _configs.PageBreakIndex = HEXToStr(values.Get("binaryDataPageBreak"));
                    log.Info("page break index: " + _configs.PageBreakIndex);
                    _configs.FontFamily = values.Get("overlayFontFamily");
                    log.Info("font family: " + _configs.FontFamily);
                    // Font size and margins are stored as raw strings, without parsing or logging.
                    _configs.FontSize = values.Get("overlayFontSize");
                    _configs.HorizontalMargin = values.Get("overlayHMargin");
                    _configs.VerticalMargin = values.Get("overlayVMargin");

                    String _baseDir = values.Get("baseDirectory").Trim();

                    // A path counts as relative unless ":\" appears at position 1 or later, or a
                    // double backslash appears anywhere. A relative value is appended to the
                    // application folder with no separator added.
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


                    _inboxDir = values.Get("inboxDirectory").Trim();
                    if (_inboxDir.IndexOf(":\\") < 1 && _inboxDir.IndexOf("\\\\") < 0)
                    {
                        _inboxDir = _exeBase + values.Get("inboxDirectory").Trim();
                    }
                    CreateWorkDirectory(_inboxDir);
                    log.Info("Inbox dir: " + _inboxDir);
                    _configs.InboxDirectory = _inboxDir;


                    // Uses the same relative-path rule, applied to the value as read, without
                    // trimming. A missing key throws on IndexOf and fails the load.
                    String _templateDir = values.Get("templateDirectory");
                    if (_templateDir.IndexOf(":\\") < 1 && _templateDir.IndexOf("\\\\") < 0)
                    {
                        _templateDir = _exeBase + values.Get("templateDirectory");
                    }
                    CreateWorkDirectory(_templateDir);
                    _configs.TemplateDirectory = _templateDir;
                    log.Debug("Template dir: " + _templateDir);


                    // Minutes a file must sit unchanged in the inbox before the timer sweep moves
                    // it.
                    _configs.BackUpProcessorIntervalMin = Convert.ToInt32(values.Get("backupProcessorIntervalMin"));

                    // A missing Server app setting throws here after all folders have already been
                    // created, so the load returns false with the folders in place.
                    _configs.FXServer = ConfigurationManager.AppSettings["Server"].ToString();
                    success = true;
                }
            }
            catch (Exception ex)
            {
                log.Error("Load Config Error: " + ex.Message);

            }
            return success;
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
        /// Returns the path actually used, which callers pass on to processing. If the source is
        /// gone, nothing moves and the requested path comes back unchanged.
        /// </summary>
        public static string MoveFile(string from, string to)
        {
            // try to move specified file into specified directory
            // if file of same name exists in specified directory, rename file
            // and then move it into specified directory
            if (File.Exists(from))
            {
                // On a clash, temp\a.txt becomes temp\a-yyyyMMddHHmmss.txt with the digits filled
                // in. A second clash in the same second makes File.Move throw.
                if (File.Exists(to))
                {
                    string filename = Path.GetFileNameWithoutExtension(to);
                    filename = String.Format("{0}-{1}", filename, DateTime.Now.ToString("yyyyMMddHHmmss"));
                    to = Path.Combine(Path.GetDirectoryName(to), filename + Path.GetExtension(to));
                }
                // Recreates the target folder if it has been removed since AssignConfiguration
                // built it, so the move does not fail for that reason.
                if (!Directory.Exists(Path.GetDirectoryName(to)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(to));
                }
                File.Move(from, to);
            }

            return to;
        }

        /// <summary>
        /// An IOException, such as a sharing violation, means not ready. Other exceptions, such as a
        /// file that is gone, reach the caller.
        /// </summary>
        private bool IsFileReady(String path)
        {
            bool rValue = true;
            try
            {
                // Only the open can fail on a sharing violation; the handle is closed before
                // returning.
                using (StreamReader sr = new StreamReader(path)) { sr.Peek(); }
            }
            catch (FileNotFoundException)
            {
                throw;
            }
            catch (IOException)
            {
                rValue = false;
            }
            return rValue;
        }

        /// <summary>
        /// Turns a value such as "HEX 41 42" into the characters with those code points, here "AB".
        /// A value that does not start with HEX is returned unchanged. Codes must be hex numbers
        /// separated by single spaces; a double space gives an empty token, and Convert.ToInt32
        /// throws, which AssignConfiguration catches.
        /// </summary>
        private string HEXToStr(string hexCode)
        {
            string retVal = string.Empty;
            char[] delims = "HEX".ToCharArray();
            if (hexCode.StartsWith("HEX"))
            {
                // TrimStart takes the characters H, E and X as a set and removes any leading run
                // of them, then Trim drops the space before the first code.
                foreach (string val in hexCode.TrimStart(delims).Trim().Split(' '))
                {
                    retVal += char.ConvertFromUtf32(Convert.ToInt32(val, 16));
                }
            }
            else
            {
                retVal = hexCode;
            }
            return retVal;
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
                // The watcher and timer come from field initializers, not the designer container,
                // so they are disposed here explicitly.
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
