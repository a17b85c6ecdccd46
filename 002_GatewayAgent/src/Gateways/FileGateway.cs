namespace GatewayAgent.Gateways
{
  using System;
  using System.ComponentModel;
  using System.Diagnostics;
  using System.IO;
  using System.Timers;
  using System.Threading.Tasks;
  using System.Threading;
  using log4net;
  using System.Collections.Specialized;
  using GatewayAgent.Processors;


  /// <summary>
  /// Class FileGateway
  /// </summary>
  public class FileGateway : Component
  {
    /// <summary>
    /// Raw settings that StartWatcher reads once through AssignConfiguration. They must be set
    /// before StartWatcher runs, because a null or empty collection leaves the watcher and timer
    /// unconfigured.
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
      set { _config = value;  }
    }

    /// <summary>
    /// The log
    /// </summary>
    private static readonly ILog log = LogManager.GetLogger(typeof(FileGateway));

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

    /// <summary>
    /// The EXE base
    /// </summary>
    private string _exeBase = AppDomain.CurrentDomain.BaseDirectory;

    /// <summary>
    /// The is working
    /// </summary>
    private int _isWorking = 0;

    /// <summary>
    /// Initializes a new instance of the <see cref="FileGateway" /> class.
    /// </summary>
    public FileGateway()
    {
      this.InitializeComponent();
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="FileGateway" /> class.
    /// </summary>
    /// <param name="container">The container.</param>
    public FileGateway(IContainer container)
    {
      container.Add(this);

      InitializeComponent();
    }

    /// <summary>
    /// Starts the watcher.
    /// </summary>
    public void StartWatcher()
    {
      try
      {
        // When the configuration fails to load, nothing in this block runs, but the start is still
        // logged; the reason appears only in the "Load Config Error" entry.
        if (AssignConfiguration(_config))
        {
          watcher.Path = _inboxDir;
          watcher.IncludeSubdirectories = false;
          watcher.Filter = this._configs.ProcessFileMask;
          if ( _inboxDir.IndexOf("\\\\") >= 0)
          {
            watcher.NotifyFilter = NotifyFilters.Attributes | NotifyFilters.LastWrite;
          }
          else
          {
            watcher.NotifyFilter = NotifyFilters.Attributes | NotifyFilters.LastWrite;
          }

          // Changed also fires for attribute changes, which lets the timer's read-only toggle send
          // a stale file through this handler again.
          watcher.Changed += new FileSystemEventHandler(watcher_Changed);
          watcher.Error += new ErrorEventHandler(watcher_Error);
          watcher.EnableRaisingEvents = true;
          watcher.InternalBufferSize = Convert.ToInt32(_configs.BufferSize);
          // Every 15 seconds the sweep looks for files older than BackUpProcessorIntervalMin.
          this.timer.Interval = 15000;
          this.timer.Elapsed += new ElapsedEventHandler(timer_Elapsed);
          this.timer.Enabled = true;
        }
        log.Info("Monitor started.");
        log.Info("Buffer: " + watcher.InternalBufferSize);
      }
      catch (Exception ex)
      {
        log.Error(ex);
        EventLog.WriteEntry("FileGateway", "Start " + ex.Message, EventLogEntryType.Error, 42);
      }
    }

    private void watcher_Error(object sender, ErrorEventArgs e)
    {
    }

    /// <summary>
    /// Runs on a thread-pool thread for each event, so several calls can be active at once. This
    /// includes calls for the same file when one write raises more than one Changed event; they
    /// take the file one at a time.
    /// </summary>
    private void watcher_Changed(object sender, FileSystemEventArgs e)
    {
      
      log.Info("Changed type: " + e.ChangeType);
      log.Info("File name: " + e.Name);
      log.Info("Full path: " + e.FullPath);
      // While any handler is at work, the timer sweep skips its pass.
      Interlocked.Increment(ref _isWorking);
      // The prefix is the date, the 24-hour time to the second and the UTC offset hours. Two files
      // handled in the same second get the same prefix, and MoveFile's suffix then settles the
      // name clash.
      string stamp = DateTime.Now.ToString("yyyyMMdd.HHmmsszz");
      try
      {
        // A later event for a file that was already moved finds nothing here and returns.
        lock (watcher)
        if (File.Exists(e.FullPath))
        {
          // Blocks this handler until the writer releases the file, pausing RetryIntervalSec
          // between tries. A value of 0 retries without a pause.
          while (!(IsFileReady(e.FullPath)))
          {
            Thread.Sleep(new TimeSpan(0, 0, _configs.RetryIntervalSec));
          }

          // Moving the file out of the inbox before processing keeps later events and the sweep
          // from picking it up again.
          string tempFile = MoveFile(e.FullPath, _configs.TemporaryDirectory + stamp + e.Name);
          log.Debug("File " + e.Name + " moved to temp folder");

          // Processing runs on its own task so the handler returns promptly. The continuation runs
          // whether the task completed or faulted, and logs the fault in place of "processed".
          Task.Factory.StartNew(() =>
          {
            ProcessCtrlFile(tempFile);
          }).ContinueWith(
                delegate(Task t)
                {
                  if (t.IsFaulted)
                    log.Error(t.Exception);
                  else
                    log.InfoFormat("[CF-IN]: [{0}] processed", e.Name);
                });

          // Logged as soon as the task is queued, before processing has finished.
          log.Info("parsing complete");
        }
      }
      catch (Exception ex)
      {
        log.Error(ex);
        EventLog.WriteEntry("FileGateway", "Watch Error " + ex.Message, EventLogEntryType.Error, 86);
      }
      Interlocked.Decrement(ref _isWorking);
    }

    private void ProcessCtrlFile(string fullPath)
    {
      FXControlFile.GWControlFile(fullPath, this._configs);
    }

    /// <summary>
    /// Stops the watcher.
    /// </summary>
    public void StopWatcher()
    {
      // Stops new events and sweeps only; tasks that have already started keep running. The lock
      // waits for a sweep in progress, which restarts the timer at its end.
      watcher.EnableRaisingEvents = false;
      lock (timer)
      {
        timer.Enabled = false;
      }
      log.Info("Monitor stopped");
    }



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
        PollProcessor();
      }
    }

    /// <summary>
    /// Polls the processor.
    /// </summary>
    private void PollProcessor()
    {
      // Stopping first keeps a long sweep from overlapping the next tick.
      this.timer.Stop();
      if (_isWorking == 0)
      {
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
            // This is negative for files written in the past. With BackUpProcessorIntervalMin at
            // 10, a file last written 12 minutes ago gives -12, which is below -10, so it is
            // toggled. A file written 5 minutes ago gives -5 and is left alone.
            TimeSpan fileAge = file.LastWriteTime.Subtract(DateTime.Now);
            if (fileAge.TotalMinutes < (-this._configs.BackUpProcessorIntervalMin))
            {
              // toggle the attribute so the watcher picks the file up again
              if (file.IsReadOnly)
              {
                // Either direction changes the attributes, and that raises a Changed event for the
                // watcher.
                file.IsReadOnly = false;
              }
              else
              {
                file.IsReadOnly = true;
              }

              log.Debug("File(ts) " + file.Name + " changed attributes");
              log.Info("parsing complete(ts)");
            }
          }
        }
        catch (Exception ex)
        {
          log.Error("Timer Lapsed Err: " + ex.Message);
          EventLog.WriteEntry("FileGateway", "TimerLapsed " + ex.Message, EventLogEntryType.Error, 137);
        }
      }
      // Restarting here times the next sweep from the end of this one.
      this.timer.Start();
    }

    /// <summary>
    /// Iterate configuration and getting the values from an array.
    /// </summary>
    /// <param name="values"></param>
    /// <returns></returns>
    private bool AssignConfiguration(NameValueCollection values)
    {
      bool bRetVal = false;
      try
      {
        // A null collection throws here and is caught below, which returns false.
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

          // Convert.ToInt32 returns 0 for a missing key instead of throwing.
          this._configs.RetryAttempt = Convert.ToInt32(values.Get("maxAttempts"));
          log.Info("retry: " + _configs.RetryAttempt);

          this._configs.RetryIntervalSec = Convert.ToInt32(values.Get("attemptIntervalSec"));
          log.Info("retry sec: " + _configs.RetryIntervalSec);

          this._configs.UsernamePrefix = values.Get("userNamePrefix");
          log.Info("un prefix: " + this._configs.UsernamePrefix);

          string baseDir = values.Get("baseDirectory").Trim();
          // A colon-backslash after the first character marks a drive path, and a double backslash
          // anywhere marks a network path. Anything else is taken relative to the executable
          // folder, so "work" becomes the executable folder followed by "work".
          if (!(baseDir.IndexOf(":\\") >= 1) && !(baseDir.IndexOf("\\\\") >= 0))
          {
            _configs.BaseDirectory = this._exeBase + baseDir;

          }
          else
          {
            _configs.BaseDirectory = baseDir;
          }
          log.Info("base dir: " + _configs.BaseDirectory);

          // The work folders are created up front so that later moves into them do not fail
          // because a folder is missing.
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
          // The inbox is created here, before StartWatcher assigns watcher.Path, which rejects a
          // folder that does not exist.
          FileGateway.CreateWorkDirectory(_inboxDir);
          log.Info("Inbox dir: " + this._inboxDir);
          _configs.InboxDirectory = _inboxDir;

          try
          {
            // Get returns null for a missing key without throwing, so BufferSize stays null.
            // StartWatcher then converts that null to 0.
            _configs.BufferSize = values.Get("bufferSize");
            _configs.BackUpProcessorIntervalMin = Convert.ToInt32(values.Get("backupProcessorIntervalMin"));
          }
          catch (Exception ex)
          {
            _configs.BufferSize = "8192";
            log.Error("Missing bufferSize config: " + ex.Message);
          }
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
      // Only IOException counts as "not ready"; other failures, such as denied access or a file
      // that is gone, reach the caller's catch.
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
      catch (IOException)
      {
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
