/*
 * Sends log entries to a WCF logging service. Each constructor stores the message, source and
 * level. It reads settings from app settings, from an ILoggingConfig, or from its arguments, then
 * calls SetupDB, which sends a Construct call naming the database. Write checks the level, the
 * enable flag, the endpoint and the application code. It then maps the level to a MessageType,
 * builds the payload through the overridable SetLoggingData, sends it and keeps the returned id in
 * LogID. Each service call uses its own client, closed after use and aborted on failure. Service
 * errors go to the file writer, but the app-settings constructor can throw.
 */
using System;
using System.Configuration;
using System.ServiceModel;
using Evmeria.Lornelin.Service.Logging.ServiceReference1;

namespace Evmeria.Lornelin.Service.Logging
{
  internal class RemoteLogWriter : BaseLogWriter
  {
    private LoggingServiceClient lsc;
    /// <summary>
    /// Null until a Write gets an id back. A failed send sets it to null again.
    /// </summary>
    private int? logID;
    private bool remoteLoggingEnabled;
    /// <summary>
    /// Sent as DatabaseName in both the Construct and Log payloads.
    /// </summary>
    protected string endPointName;
    protected string applicationCode;
    /// <summary>
    /// Set by the ILoggingConfig constructor. CreateServiceClient reads it to choose between the
    /// programmatic binding and the configured endpoint.
    /// </summary>
    protected string WebServiceEndPointUrl;
    /// <summary>
    /// Set by SetType from type, or given directly by the third constructor.
    /// </summary>
    protected MessageType tpe;

    public int? LogID
    {
      get
      {
        return this.logID;
      }
    }

    public RemoteLogWriter(string message, string source, EventLogEntryType eventType)
    {
      this.msg = message;
      this.src = source;
      this.type = eventType;
      this.GetConfigurationValues();
      this.SetupDB();
    }

    /// <summary>
    /// logConfig must not be null. Its flag, names and URL are read once here, so later changes to
    /// it are not seen.
    /// </summary>
    public RemoteLogWriter(string message, string source, EventLogEntryType eventType, ILoggingConfig logConfig)
    {
      this.msg = message;
      this.src = source;
      this.type = eventType;
      this.GetConfigurationValues(logConfig);
      this.SetupDB();
    }

    /// <summary>
    /// Only the enable flag comes from app settings, and logConfig is not assigned here.
    /// </summary>
    public RemoteLogWriter(string message, string practiceCode, string appCode, string source, MessageType eventType)
    {
      this.msg = message;
      this.src = source;
      this.tpe = eventType;
      this.endPointName = practiceCode;
      this.applicationCode = appCode;
      this.CheckRemoteLoggingEnabled();
      this.SetupDB();
    }

    /// <summary>
    /// The binding comes from WCFConfig, so no endpoint in the config file is needed.
    /// </summary>
    private static LoggingServiceClient CreateServiceClientProgramatically(string url)
    {
      BasicHttpBinding httpBinding = WCFConfig.CreateBasicHttpBinding();
      EndpointAddress remoteAddress = new EndpointAddress(url);
      return new LoggingServiceClient(httpBinding, remoteAddress);
    }

    private LoggingServiceClient CreateServiceClient()
    {
      // Only the ILoggingConfig constructor sets the URL. The other constructors fall back to the
      // client's configured endpoint.
      return string.IsNullOrEmpty(this.WebServiceEndPointUrl) ? new LoggingServiceClient() : RemoteLogWriter.CreateServiceClientProgramatically(this.WebServiceEndPointUrl);
    }

    private void SetupDB()
    {
      // This is the same gate as Write, so a disabled or filtered writer makes no Construct call.
      if (!this.remoteLoggingEnabled || !this.WriteLevelCheck(this.type))
        return;
      ConstructData d = new ConstructData();
      d.DatabaseName = this.endPointName;
      // lsc is closed or aborted here, so the field must not be used for another call after this.
      try
      {
        this.lsc = this.CreateServiceClient();
        this.lsc.Construct(d);
        this.lsc.Close();
      }
      catch (Exception ex)
      {
        // Aborted, not disposed: closing a faulted client throws over the error logged here.
        if (this.lsc != null)
          this.lsc.Abort();
        new FileLogWriter(string.Format("Unable to remote log: {0}", ex.ToString()), this.src, EventLogEntryType.Error, this.logConfig).Write();
      }
    }

    private void GetConfigurationValues(ILoggingConfig logConfig)
    {
      this.logConfig = logConfig;
      this.remoteLoggingEnabled = logConfig.EnableRemoteLogging;
      this.endPointName = logConfig.DatabaseName;
      this.applicationCode = logConfig.ApplicationCode;
      this.WebServiceEndPointUrl = logConfig.WebServiceEndpointUrl;
    }

    private void GetConfigurationValues()
    {
      this.CheckRemoteLoggingEnabled();
      this.endPointName = ConfigurationManager.AppSettings["DatabaseName"];
      this.applicationCode = ConfigurationManager.AppSettings["ApplicationCode"];
      // Only DatabaseName is required here. A missing ApplicationCode just makes Write return
      // early.
      if (this.endPointName == null || this.endPointName == string.Empty)
        throw new Exception("endPointName is null");
    }

    private void CheckRemoteLoggingEnabled()
    {
      this.remoteLoggingEnabled = false;
      // A missing key means disabled. A value other than true or false in any case, such as "yes",
      // makes bool.Parse throw out of the constructor.
      if (ConfigurationManager.AppSettings["EnableRemoteLogging"] == null || !bool.Parse(ConfigurationManager.AppSettings["EnableRemoteLogging"]))
        return;
      this.remoteLoggingEnabled = true;
    }

    public override void Write()
    {
      try
      {
        // A null name or code skips silently, but empty strings are still sent.
        if (!this.WriteLevelCheck(this.type) || !this.remoteLoggingEnabled || (this.endPointName == null || this.applicationCode == null))
          return;
        // SetType must run first so that SetLoggingData copies the mapped type into the payload.
        this.SetType();
        LoggingData d = this.SetLoggingData();
        this.logID = this.Write(d);
      }
      catch (Exception ex)
      {
        new FileLogWriter(string.Format("Unable to remote log: {0}", ex.ToString()), this.src, EventLogEntryType.Error, this.logConfig).Write();
      }
    }

    protected virtual LoggingData SetLoggingData()
    {
      return new LoggingData()
      {
        ApplicationCode = this.applicationCode,
        Message = this.msg,
        MsgTpe = this.tpe,
        DatabaseName = this.endPointName,
        Source = this.src
      };
    }

    private void SetType()
    {
      // Levels without a case, such as FailureAudit (256), leave tpe unchanged.
      switch (this.type)
      {
        case EventLogEntryType.Error:
          this.tpe = MessageType.Error;
          break;
        case EventLogEntryType.Warning:
          this.tpe = MessageType.Warning;
          break;
        case EventLogEntryType.Information:
          this.tpe = MessageType.Information;
          break;
        case EventLogEntryType.SuccessAudit:
          this.tpe = MessageType.Success;
          break;
        case EventLogEntryType.Debug:
          this.tpe = MessageType.Debug;
          break;
        case EventLogEntryType.Started:
          this.tpe = MessageType.Started;
          break;
        case EventLogEntryType.Completed:
          this.tpe = MessageType.Completed;
          break;
        case EventLogEntryType.Result:
          this.tpe = MessageType.Result;
          break;
      }
    }

    /// <summary>
    /// Returns the service's id, or null when the call fails.
    /// </summary>
    internal int? Write(LoggingData d)
    {
      int? logId = null;
      LoggingServiceClient loggingServiceClient = null;
      try
      {
        loggingServiceClient = this.CreateServiceClient();
        logId = loggingServiceClient.Log(d);
        loggingServiceClient.Close();
      }
      catch (Exception ex)
      {
        // Aborted, not disposed: closing a faulted client throws over the error logged here.
        if (loggingServiceClient != null)
          loggingServiceClient.Abort();
        // The source here is this class's name, not src.
        new FileLogWriter(string.Format("Unable to remote log: {0}", ex.ToString()), "Evmeria.Lornelin.Service.Logging.RemoteLogWriter", EventLogEntryType.Error, this.logConfig).Write();
      }
      return logId;
    }
  }
}
