/*
 * Runs as a Windows service that schedules loader plugins from database settings. OnStart starts
 * an hourly master Ticker, then builds one Ticker per loader type row. Each loader tick calls
 * RunLoader, which asks Loader for that type's metadata and starts every entry asynchronously
 * through StartController, with Notify logging completion. On each master tick RecycleTimers
 * checks the configured hours and, on a match, stops the loader Tickers, clears the recycle-bin
 * folder and rebuilds the Tickers from the database. tickList is the shared state those steps
 * replace, and exceptions are logged rather than rethrown.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.IO;
using System.Configuration;
using Evmeria.Lornelin.Service.CommonData;
using Evmeria.Lornelin.Service.Logging;
using System.Reflection;
using System.Timers;


namespace Evmeria.Lornelin.Service.Regulator {
  //Service
  [Serializable]
  public class AS2Regulator : ServiceBase {
    private List<Ticker> tickList;
    private Ticker masterTicker;
    private Version version;
    /// <summary>
    /// Default folder for Housekeeping; it is replaced by the RegulatorRecycleBin app setting when
    /// that setting is present.
    /// </summary>
    private string regulatorRecycleBin = @"C:\Program Files (x86)\Selvoto\EDT\_TEMP\";

    public AS2Regulator() {
      InitializeComponent();
      version = Assembly.GetExecutingAssembly().GetName().Version;
    }

    /// <summary>
    /// The setter ignores null, empty or whitespace values and keeps the previous path. It appends
    /// a backslash when one is missing, so D:\tmp becomes D:\tmp\.
    /// </summary>
    internal string RegulatorRecycleBin {
      get { return regulatorRecycleBin; }
      set {
        if (!string.IsNullOrWhiteSpace(value)) {
          //Confirm path ends with a trailing '\'
          if (!value.EndsWith("\\")) {
            regulatorRecycleBin = string.Format("{0}\\", value);
          } else {
            regulatorRecycleBin = value;
          }
        }
      }
    }

    // mono-service finds OnStart by its name alone, so this overload needs a name of its own.
    protected internal void OnStartWithoutArgs() {
      OnStart(null);
    }

    //Logic
    protected override void OnStart(string[] args) {
      try {
        LogWriter.Log(string.Format("Regulator Service V{0} Starting.", version.ToString()), this.ToString(), EventLogEntryType.Information);

        // The interval of 3600000 ms is one hour. Identifier -1 is never read as a loader type,
        // because this ticker's handler is masterTicker_eTick, not t_eEvent.
        masterTicker = new Ticker(-1, 3600000, string.Format("A2Regulator Master Service V{0}", version.ToString()));
        masterTicker.eTick += new RegulatorHandler(masterTicker_eTick);
        masterTicker.Start();

        // Loads the loader Tickers after the master is running, and also runs each loader type
        // once immediately.
        LoadTimersAsOutlinedInTheDatabase();
      } catch (Exception ex) {
        LogWriter.Log(ex.ToString(), this.ToString(), EventLogEntryType.Error);
      }
    }

    protected override void OnStop() {
      LogWriter.Log(string.Format("Regulator Service V{0} Stopping.", version.ToString()), this.ToString(), EventLogEntryType.Error);
      // Ticker.Stop also disposes the timer, so these Tickers are never restarted; a later OnStart
      // builds new ones.
      masterTicker.Stop();
      UnloadTimers();
    }

    private void t_eEvent(object sender) {
      try {
        // The sender is the Ticker that fired. Its Identifier holds the LoaderTypeID it was built
        // with, and Master holds its name.
        int loadTypeId = (sender as Ticker).Identifier;
        string lTypeMaster = (sender as Ticker).Master;
        RunLoader(loadTypeId, lTypeMaster);
      } catch (Exception ex) {
        LogWriter.Log(ex.ToString(), this.ToString(), EventLogEntryType.Error);
      }
    }

    private void RunLoader(int loaderTypeId, string master) {
      LogWriter.LogInfomationMsg(string.Format("Handling tick for: {0} with LoadTypeID {1}", master, loaderTypeId), this.ToString());

      //Get any associated loader instances
      Loader ml = new Loader();
      // Loader.Create returns one LoaderMetadata per source of each loader of this type. A
      // database error is logged there, and the entries read so far are still returned.
      List<LoaderMetadata> loaders = ml.Create(loaderTypeId);

      foreach (LoaderMetadata lm in loaders) {
        LogWriter.LogInfomationMsg(string.Format("Starting Controller : {0}\r\nSourceID: {1}", lm.SourceName, lm.SourceID), this.ToString());
        //Start the loader
        AsyncCallback callback = new AsyncCallback(this.Notify);
        // Each entry runs on a thread-pool thread through BeginInvoke, so a slow controller does
        // not hold up the others or this tick. The delegate itself is passed as state so that
        // Notify can call EndInvoke on it.
        AsynchDel del = new AsynchDel(this.StartController);
        del.BeginInvoke(lm, callback, del);
      }
    }


    private void masterTicker_eTick(object sender) {
      try {
        LogWriter.LogInfomationMsg(string.Format("Handling master tick for: {0}", (sender as Ticker).Master), this.ToString());
        RecycleTimers();
      } catch (Exception ex) {
        LogWriter.Log(ex.ToString(), this.ToString(), EventLogEntryType.Error);
      }
    }

    private void Housekeeping() {
      try {
        // An absent or empty setting keeps the current path, which is the default unless an
        // earlier run set it.
        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["RegulatorRecycleBin"])) {
          RegulatorRecycleBin = ConfigurationManager.AppSettings["RegulatorRecycleBin"];
          LogWriter.LogInfomationMsg(string.Format("AppConfig setting found.  Setting 'RegulatorRecycleBin' path to '{0}'", RegulatorRecycleBin), this.ToString());
        } else {
          LogWriter.LogInfomationMsg(string.Format("AppConfig setting not found.  Using default 'RegulatorRecycleBin' path '{0}'", RegulatorRecycleBin), this.ToString());
        }

        // A missing folder is only logged, and nothing is deleted.
        if (Directory.Exists(RegulatorRecycleBin)) {
          // Runs pending finalizers first, which can close file handles still held by unreferenced
          // objects in this process before the files are checked.
          GC.Collect();
          GC.WaitForPendingFinalizers();

          string[] files = Directory.GetFiles(RegulatorRecycleBin);
          LogWriter.Log(string.Format("RegulatorRecycleBin path '{0}' found.  {1} files to remove.", RegulatorRecycleBin, files.Length), this.ToString(), EventLogEntryType.Information);

          int filesDeleted = 0;

          foreach (string file in files) {
            try {
              LogWriter.Log(string.Format("Checking if file '{0}' is in use.", file), this.ToString(), EventLogEntryType.FailureAudit);
              // Files that are open elsewhere, or that are empty, are skipped and not counted as
              // deleted.
              if (IsFileReady(file)) {
                LogWriter.Log(string.Format("File '{0}' not in use. Deleting...", file), this.ToString(), EventLogEntryType.FailureAudit);
                File.Delete(file);
                filesDeleted++;
              } else {
                LogWriter.Log(string.Format("File '{0}' in use. Skipping...", file), this.ToString(), EventLogEntryType.Warning);
              }
            } catch (Exception ex) {

              LogWriter.Log(string.Format("Unable to deleted file '{0}' folder... Error: {1}", file, ex.ToString()), this.ToString(), EventLogEntryType.Error);
            }
          }
          LogWriter.Log(string.Format("Successfully removed {2} of {1} files from Regulator Recycle Bin Path '{0}'", RegulatorRecycleBin, files.Length, filesDeleted), this.ToString(), EventLogEntryType.SuccessAudit);

          try {
            // The folder itself, with any subfolders, is removed only when every top-level file
            // was deleted. An empty folder (0 of 0) is removed too, and the next Housekeeping then
            // finds no folder and only logs a warning.
            if (filesDeleted == files.Length)
              Directory.Delete(RegulatorRecycleBin, true);
          } catch (Exception ex) {
            LogWriter.Log("Unable to deleted 'RegulatorRecycleBin' folder... Error: " + ex.ToString(), this.ToString(), EventLogEntryType.Error);
          }

        } else {
          LogWriter.Log(string.Format("RegulatorRecycleBin path '{0}' NOT found!", RegulatorRecycleBin), this.ToString(), EventLogEntryType.Warning);
        }
      } catch (Exception ex) {
        LogWriter.Log(ex.ToString(), this.ToString(), EventLogEntryType.Error);
      }
    }

    /// <summary>
    /// Returns true only when the file opens for reading while other handles may at most delete it,
    /// and it holds at least one byte. A zero-length file, or any failure to open, yields false,
    /// and the failure is logged.
    /// </summary>
    private bool IsFileReady(string file) {
      bool ready = false;
      try {
        // If the file can be opened for exclusive access it means that the file
        // is no longer locked by another process.
        using (FileStream inputStream = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.Delete)) {
          ready = inputStream.Length > 0;
          inputStream.Close();
        }
      } catch (Exception ex) {
        LogWriter.Log(ex.ToString(), this.ToString(), EventLogEntryType.Error);
        ready = false;
      }
      return ready;
    }

    private void RecycleTimers() {
      // RecycleInHour is a comma-separated list of hours, compared as text against
      // DateTime.Now.Hour with no padding or trimming. With "3,15", a tick at 15:20 matches, but
      // "03" or " 15" would never match. A missing setting makes Split throw, and
      // masterTicker_eTick logs that.
      string recycleInHour = ConfigurationManager.AppSettings["RecycleInHour"];

      List<string> recycleOnTheseHours = new List<string>(recycleInHour.Split(','));
      string currentHour = DateTime.Now.Hour.ToString();

      // Steps run in this order: stop the loader Tickers, clean the folder, then rebuild the
      // Tickers from the database, which also runs every loader type once.
      if (recycleOnTheseHours.Contains(currentHour)) {
        LogWriter.Log(string.Format("RecycleTimer : recycleInHour '{0}' == current hour '{1}'", recycleInHour, currentHour), this.ToString(), EventLogEntryType.SuccessAudit);

        //Unload Timmers
        UnloadTimers();

        //Clean-up the RegulatorRecycleBin path
        Housekeeping();

        //Load new Timmers from Database Configuration
        LoadTimersAsOutlinedInTheDatabase();

      } else {
        LogWriter.Log(string.Format("RecycleTimer : recycleInHour '{0}' not equal to current hour '{1}'", recycleInHour, currentHour), this.ToString(), EventLogEntryType.Information);
      }
    }

    private void LoadTimersAsOutlinedInTheDatabase() {
      try {
        if (tickList == null) {
          LogWriter.Log("Creating new Ticklist", this.ToString(), EventLogEntryType.FailureAudit);
          tickList = new List<Ticker>();
        } else {
          LogWriter.Log("Removing all Tickers from Ticklist", this.ToString(), EventLogEntryType.FailureAudit);
          tickList.Clear();
        }

        CommonAccess cs = new CommonAccess();
        using (System.Data.SqlClient.SqlDataReader sdr = cs.GetLoaderTypes())
        while (sdr.Read()) {
          int typeId = sdr.GetInt32(sdr.GetOrdinal("LoaderTypeID"));

          // RunDuration becomes the Timer interval in milliseconds. A value of 0 or less makes the
          // Timer constructor throw, which ends the loop and leaves later rows without Tickers.
          double tLen = sdr.GetInt32(sdr.GetOrdinal("RunDuration"));

          string nameOftype = sdr.GetString(sdr.GetOrdinal("Name"));

          LogWriter.Log(string.Format("Constructing Ticker '{0}' (LoaderTypeID = {1}; Run Duration = {2})", nameOftype, typeId, tLen), this.ToString(), EventLogEntryType.FailureAudit);

          Ticker t = new Ticker(typeId, tLen, nameOftype);

          t.eTick += new RegulatorHandler(t_eEvent);
          t.Start();

          tickList.Add(t);
          LogWriter.Log(string.Format("Ticker '{0}' (LoaderTypeID = {1}; Run Duration = {2}), Started and added to tickerList.", nameOftype, typeId, tLen), this.ToString(), EventLogEntryType.FailureAudit);

          // Runs this loader type right away instead of waiting a full RunDuration for the first
          // tick.
          RunLoader(typeId, nameOftype);
        }

      } catch (Exception ex) {

        LogWriter.Log(ex.ToString(), this.ToString(), EventLogEntryType.Error);
      }
    }

    private void UnloadTimers() {
      try {
        // If no Tickers were ever loaded, tickList is null. The exception is then logged as a
        // warning, and the completion message is still written.
        LogWriter.Log(string.Format("Unloading {0} Timers...)", tickList.Count), this.ToString(), EventLogEntryType.FailureAudit);

        foreach (Ticker t in tickList) {
          t.Stop();
        }

        LogWriter.Log("Removing all Tickers from Ticklist", this.ToString(), EventLogEntryType.FailureAudit);

        tickList.Clear();
      } catch (Exception ex) {

        LogWriter.Log(string.Format("Unloading Timers encountered an Excetpion. {0}", ex.ToString()), this.ToString(), EventLogEntryType.Warning);
      }
      LogWriter.Log("Unloading Timers, complete.", this.ToString(), EventLogEntryType.FailureAudit);
    }

    //Asynchronous
    private LoaderMetadata StartController(LoaderMetadata lm) {

      // Runs on a thread-pool thread. Failures are logged here, so the metadata is still returned
      // and Notify can log completion.
      try {
        AssManager aM = new AssManager();
        aM.Load(lm);

      } catch (Exception ex) {

        LogWriter.Log(ex.ToString(), this.ToString(), EventLogEntryType.Error);
      }

      return lm;
    }

    //Callback
    private void Notify(IAsyncResult res) {
      // The AsyncState is the delegate created in RunLoader. EndInvoke returns the LoaderMetadata
      // that StartController passed back.
      AsynchDel del = (AsynchDel)res.AsyncState;
      res.AsyncWaitHandle.WaitOne();
      LoaderMetadata lm = del.EndInvoke(res);
      res.AsyncWaitHandle.Close();
      res.AsyncWaitHandle.Dispose();
      GC.Collect();
      GC.WaitForPendingFinalizers();

      LogWriter.LogInfomationMsg(string.Format("Control Source: {0}\r\nSourceID: {1} \r\nFinished", lm.SourceName, lm.SourceID.ToString()), this.ToString());
    }

    //Dispose
    protected override void Dispose(bool disposing) {
      if (disposing && (components != null)) {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region Designer
    private System.ComponentModel.IContainer components;

    private void InitializeComponent() {
      this.components = new System.ComponentModel.Container();
      this.ServiceName = "Service1";
    }
    #endregion
  }

  /// <summary>
  /// Matches StartController, so it can be started with BeginInvoke and finished with EndInvoke in
  /// Notify.
  /// </summary>
  public delegate LoaderMetadata AsynchDel(LoaderMetadata lm);
}
