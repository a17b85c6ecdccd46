namespace GatewayAgent.Gateways
{
  using System;
  using System.ComponentModel;
  using System.Diagnostics;
  using System.IO;
  using System.Timers;
  using log4net;
  using System.Configuration;
  using System.Collections.Specialized;
  using System.Threading.Tasks;
  using System.Threading;
    using GatewayAgent.Processors;


  /// <summary>
  /// design class
  /// </summary>
  public class HPDS : Component
  {
    /// <summary>
    /// Raw settings that StartWatcher reads once. The keys are the same as in FileGateway except
    /// bufferSize, which is not read here.
    /// </summary>
    private NameValueCollection _config;

    /// <summary>
    /// Required designer variable.
    /// </summary>
    private IContainer components;

    /// <summary>
    /// Gets or sets the gateway configs.
    /// </summary>
    /// <value>The gateway configs.</value>
    public NameValueCollection GatewayConfigs
    {
      get { return _config; }
      set { _config = value; }
    }

    /// <summary>
    /// The log
    /// </summary>
     private static readonly ILog log = LogManager.GetLogger(typeof(HPDS));

    /// <summary>
    /// The watcher
    /// </summary>
    private FileSystemWatcher watcher = new FileSystemWatcher();

    /// <summary>
    /// The GW object
    /// </summary>
    private fConfig _configs = new fConfig();

    /// <summary>
    /// The timer
    /// </summary>
    private System.Timers.Timer timer = new System.Timers.Timer();

    /// <summary>
    /// The inbox directory
    /// </summary>
    private string _inboxDir = String.Empty;

    private string _imageDir = String.Empty;

    /// <summary>
    /// The EXE base
    /// </summary>
    private string _exeBase = AppDomain.CurrentDomain.BaseDirectory;

    /// <summary>
    /// Initializes a new instance of the <see cref="HPDS" /> class.
    /// </summary>
    public HPDS()
    {
      this.InitializeComponent();
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="HPDS" /> class.
    /// </summary>
    /// <param name="container">The container.</param>
    public HPDS(IContainer container)
    {
      container.Add(this);
      InitializeComponent();
    }


    #region Class Methods
    /// <summary>
    /// Starts the watcher.
    /// </summary>
    public void StartWatcher()
    {
      try
      {
        // When the configuration fails to load, no timer is started, but the start is still
        // logged.
        if (AssignConfiguration(_config))
        {
          watcher.Path = _inboxDir;
          watcher.IncludeSubdirectories = false;
          watcher.Filter = this._configs.ProcessFileMask;
          // On a network inbox only attribute and last-write changes are watched. A local inbox
          // also watches size and last access.
          if ( _inboxDir.IndexOf("\\\\") >= 0)
          {
            watcher.NotifyFilter = NotifyFilters.Attributes | NotifyFilters.LastWrite ;
          }
          else
          {
            watcher.NotifyFilter = NotifyFilters.Attributes | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.LastAccess;
          }
          watcher.Changed += new FileSystemEventHandler(watcher_Changed);
          // Events stay off, so inbox files are picked up only by the timer sweep in
          // TimerProcessor. watcher_Changed runs only if this is set to true.
          watcher.EnableRaisingEvents = false;
          // The sweep runs every 5 seconds. TimerProcessor stops the timer while it works, so each
          // 5-second gap counts from the end of the previous sweep.
          this.timer.Interval = 5000;
          this.timer.Elapsed += new ElapsedEventHandler(timer_Elapsed);
          this.timer.Enabled = true;
        }
        log.Info("Monitor  HPDS Started");
        // InternalBufferSize is not set in this class, so this logs the watcher's default.
        log.Info("Buffer: " + watcher.InternalBufferSize);
      }
      catch (Exception ex)
      {
        log.Error("HPDS Gateway Error[Start] " + ex.Message);
        EventLog.WriteEntry("HPDS Gateway Start", ex.Message, EventLogEntryType.Error, 40);
      }
    }

    /// <summary>
    /// Process Inbox folder
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void watcher_Changed(object sender, FileSystemEventArgs e)
    {
      // Same flow as FileGateway.watcher_Changed but without a working flag, so sweeps are not
      // held off while this handler waits on a file.
      log.Info("Changed type: " + e.ChangeType);
      log.Info("file name: " + e.Name);
      log.Info("full path: " + e.FullPath);
      string stamp = DateTime.Now.ToString("yyyyMMdd.HHmmsszz");
      try
      {
        if (File.Exists(e.FullPath))
        {
          // Waits until the writer releases the file, pausing RetryIntervalSec between tries. A
          // value of 0 retries without a pause.
          while (!(IsFileReady(e.FullPath)))
          {
            Thread.Sleep(new TimeSpan(0, 0, _configs.RetryIntervalSec));
          }

          string tempFile = MoveFile(e.FullPath, _configs.TemporaryDirectory + stamp + e.Name);
          log.Debug("File " + e.Name + " moved to temp folder");

          // The continuation runs whether GWHPDS completed or faulted, and logs the fault in place
          // of "processed".
          Task.Factory.StartNew(() =>
          {
            ProcessHPDS(tempFile);
          }).ContinueWith(
                delegate(Task t)
                {
                  if (t.IsFaulted)
                    log.Error(t.Exception);
                  else
                    log.InfoFormat("[HPDS-IN]: [{0}] processed.", e.Name);
                });

          log.Info("Parsing complete");
        }
      }
      catch (Exception ex)
      {
        log.Error("File watch error[105]: " + ex.Message);
      }
    }

    private void ProcessHPDS(string fullPath)
    {
      FXHpds.GWHPDS(fullPath, this._configs);
    }

    /// <summary>
    /// Stops the watcher.
    /// </summary>
    public void StopWatcher()
    {
      watcher.EnableRaisingEvents = false;
      // The lock waits for a sweep in progress, which restarts the timer at its end.
      lock (timer)
      {
        timer.Enabled = false;
      }
      log.Info("HPDS Monitor stopped");
    }

    #endregion

    #region private class methods

    private bool AssignConfiguration(NameValueCollection values)
    {
      bool bRetVal = false;
      try
      {
        if (values.Count > 0)
        {
          // The value must be an integer: 0 means false and any other number means true. A missing
          // or non-numeric value throws and fails the whole load.
          _configs.AllowAnonymousUser = Convert.ToBoolean((int.Parse(values.Get("allowAnonymousUsers"))));
          log.Info("allow anonym: " + this._configs.AllowAnonymousUser.ToString());

          _configs.DefaultUsername = values.Get("defaultUsername");
          log.Info("default un: " + this._configs.DefaultUsername);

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

          this._configs.RetryAttempt = Convert.ToInt32(values.Get("maxAttempts"));
          log.Info("retry: " + _configs.RetryAttempt);

          this._configs.RetryIntervalSec = Convert.ToInt32(values.Get("attemptIntervalSec"));
          log.Info("retry sec: " + _configs.RetryIntervalSec);

          this._configs.UsernamePrefix = values.Get("userNamePrefix");
          log.Info("un prefix: " + this._configs.UsernamePrefix);

          string baseDir = values.Get("baseDirectory").Trim();
          // Drive and network paths are used as given. Anything else is taken relative to the
          // executable folder.
          if (!(baseDir.IndexOf(":\\") >= 1) && !(baseDir.IndexOf("\\\\") >= 0))
          {
            _configs.BaseDirectory = this._exeBase + baseDir;

          }
          else
          {
            _configs.BaseDirectory = baseDir;
          }
          log.Info("base dir: " + _configs.BaseDirectory);

          this._configs.CompleteDirectory = _configs.BaseDirectory + "\\complete\\";
          FileGateway.CreateWorkDirectory(_configs.CompleteDirectory);
          log.Info("comp dir: " + _configs.CompleteDirectory);

          this._configs.TemporaryDirectory = _configs.BaseDirectory + "\\temp\\";
          FileGateway.CreateWorkDirectory(_configs.TemporaryDirectory);
          log.Info("temp dir: " + _configs.TemporaryDirectory);

          this._configs.ExceptionDirectory = _configs.BaseDirectory + "\\exception\\";
          FileGateway.CreateWorkDirectory(_configs.ExceptionDirectory);
          log.Info("exception dir: " + _configs.ExceptionDirectory);

          this._configs.UnauthorisedDirectory = _configs.BaseDirectory + "\\unauthorized\\";
          FileGateway.CreateWorkDirectory(_configs.UnauthorisedDirectory);
          log.Info("unauth dir: " + this._configs.UnauthorisedDirectory);

          this._inboxDir = values.Get("inboxDirectory").Trim();
          if (_inboxDir.IndexOf(":\\") < 1 && _inboxDir.IndexOf("\\\\") < 0)
          {
            _inboxDir = this._exeBase + values.Get("inboxDirectory").Trim();
          }
          // The inbox is created before the watcher and the sweep use it as a path.
          FileGateway.CreateWorkDirectory(_inboxDir);
          log.Info("Inbox dir: " + this._inboxDir);
          _configs.InboxDirectory = _inboxDir;

          // A missing key gives 0. A non-numeric value throws and fails the load.
          _configs.BackUpProcessorIntervalMin = Convert.ToInt32(values.Get("backupProcessorIntervalMin"));
          // A missing "Server" app setting throws here, so the load fails after the folders have
          // already been created.
          _configs.FXServer = System.Configuration.ConfigurationManager.AppSettings["Server"].ToString();
          bRetVal = true;
        }
      }
      catch (Exception ex)
      {
        log.Error("Load Config Error: " + ex.Message);
      }
      return bRetVal;
    }

    #endregion


    #region Timer class methods
    /// <summary>
    /// Handles the Elapsed event of the timer control.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">The <see cref="System.Timers.ElapsedEventArgs"/> instance containing the event data.</param>
    private void timer_Elapsed(object sender, ElapsedEventArgs e)
    {
      // The lock serializes Elapsed callbacks, which System.Timers.Timer can raise on different
      // threads.
      lock (timer)
      {
        TimerProcessor();
      }
    }

    /// <summary>
    /// Timer ticker happens based on the time intervals, every x seconds.
    /// Process the file with appropriate gateway.
    /// </summary>
    private void TimerProcessor()
    {
      // Stopping first keeps a long sweep from overlapping the next tick.
      this.timer.Stop();
      if (string.IsNullOrEmpty(_configs.ProcessFileMask))
      {
        _configs.ProcessFileMask = "*.*";
      }
      try
      {
        DirectoryInfo dir = new DirectoryInfo(this._inboxDir);
        // Each matching file is moved and processed in turn on this thread, so one slow file
        // delays the rest.
        foreach (FileInfo file in dir.GetFiles(_configs.ProcessFileMask, SearchOption.TopDirectoryOnly))
        {
          // The prefix is the date, the 24-hour time to the second and the UTC offset hours. Files
          // moved within the same second share it, and MoveFile's suffix settles the clash.
          string stamp = DateTime.Now.ToString("yyyyMMdd.HHmmsszz");
          if (file.Exists)
          {
            // No readiness check is made here: a file still being written is moved as soon as the
            // sweep reaches it, or the move throws.
            string tempFile = FileGateway.MoveFile(file.FullName, _configs.TemporaryDirectory + stamp + file.Name);
            log.DebugFormat("[TP]File {0} moved to temp", file.Name);
            // Processing runs synchronously. An exception from the move or from GWHPDS ends this
            // sweep, and the remaining files wait for the next tick.
            FXHpds.GWHPDS(tempFile, this._configs);
            log.InfoFormat("[TP]File {0} processed", file.Name);
          }
        }
      }
      catch (Exception ex)
      {
        log.ErrorFormat("[222]TimerProcErr: {0}",ex.Message);
      }
      // Restarting here times the next sweep from the end of this one.
      this.timer.Start();
    }

    /// <summary>
    /// Polls the processor.
    /// </summary>
    private void PollProcessor()
    {
      this.timer.Stop();
      if (string.IsNullOrEmpty(_configs.ProcessFileMask))
      {
        _configs.ProcessFileMask = "*.*";
      }
      try
      {
        DirectoryInfo dir = new DirectoryInfo(this._inboxDir);
        foreach (FileInfo file in dir.GetFiles(_configs.ProcessFileMask, SearchOption.TopDirectoryOnly))
        {
          string stamp = DateTime.Now.ToString("yyyyMMdd.HHmmsszz");
          TimeSpan fileAge = file.LastWriteTime.Subtract(DateTime.Now);
          if (fileAge.TotalMinutes < (-this._configs.BackUpProcessorIntervalMin))
          {
            // toggle the attribute so the watcher picks the file up again
            if (file.IsReadOnly)
            {
              file.IsReadOnly = false;
            }
            else
            {
              file.IsReadOnly = true;
            }

            log.Debug("File(ts) " + file.Name + " changed attributes");
            log.Info("parsing complete (ts)");
          }
          Thread.Sleep(5000);
        }
      }
      catch (Exception ex)
      {
        log.Error("Timer Lapsed Err: " + ex.Message);
        EventLog.WriteEntry("TimerLapsedHPDS", ex.Message, EventLogEntryType.Error, 80);
      }
      this.timer.Start();
    }
    #endregion



    /// <summary>
    /// Checks the valid path.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <returns></returns>
    private bool CheckValidPath(string path)
    {
      bool bRetVal = false;
      if (Directory.Exists(path))
        bRetVal = true;
      return bRetVal;
    }

    /// <summary>
    /// Creates the directory if it does not exists.
    /// </summary>
    /// <param name="path">The path.</param>
    public static void CreateWorkDirectory(string path)
    {
      if (!Directory.Exists(path))
      {
        Directory.CreateDirectory(path);
      }
    }

    private bool CheckValidFile(string filepath)
    {
      bool bRetVal = false;
      if (File.Exists(filepath))
        bRetVal = true;
      return bRetVal;
    }

    /// <summary>
    /// Moves the file.
    /// </summary>
    /// <param name="from">From.</param>
    /// <param name="to">To.</param>
    public static string MoveFile(string from, string to)
    {
      // A missing source is not an error: nothing is moved and the target is returned unchanged.
      if (File.Exists(from))
      {
        if (File.Exists(to))
        {
          // On a name clash a local 24-hour timestamp is added to the stem, so "a.txt" becomes
          // "a-" plus yyyyMMddHHmmss plus ".txt". A second clash within the same second makes
          // File.Move throw.
          string nfilename = Path.GetFileNameWithoutExtension(to);
          nfilename = string.Format("{0}-{1}", nfilename, DateTime.Now.ToString("yyyyMMddHHmmss"));
          to = Path.Combine(Path.GetDirectoryName(to), nfilename + Path.GetExtension(to));
        }
        File.Move(from, to);
      }
      return to;
    }

    /// <summary>
    /// Check if the file is okay to begin processing
    /// </summary>
    /// <param name="path"></param>
    /// <returns></returns>
    private bool IsFileReady(String path)
    {
      // Only IOException counts as "not ready"; other failures, such as a file that is gone,
      // reach the caller's catch.
      bool retValue = true;
      // If the file can be opened for exclusive access it means that the file
      // is no longer locked by another process.
      try
      {
        using (StreamReader sr = new StreamReader(path))
        {
          sr.Peek();
        }
      }
      catch (FileNotFoundException)
      {
        throw;
      }
      catch (IOException ex)
      {
        log.Debug("File not ready: " + ex.Message);
        retValue = false;
      }
      return retValue;
    }

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
        watcher.Dispose();
        timer.Dispose();
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// Required method for Designer support.
    /// </summary>
    private void InitializeComponent()
    {
      components = new System.ComponentModel.Container();
    }
  }
}
