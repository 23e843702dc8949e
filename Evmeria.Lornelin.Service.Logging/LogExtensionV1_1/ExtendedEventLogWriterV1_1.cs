/*
 * Writes an entry to the Windows event log named by configuration, with the source and transaction
 * GUID written into the text. If that log does not exist yet, it first registers the controller as
 * an event source for it and sets the log to overwrite entries as needed. The entry itself is then
 * written under src, not the controller. Any failure, including missing rights to create the log,
 * is passed to the extended file writer as an Error entry.
 */
using System;
using System.Diagnostics;

namespace Evmeria.Lornelin.Service.Logging.LogExtensionV1_1
{
  internal class ExtendedEventLogWriterV1_1 : EventLogWriter
  {
    private string ctler = string.Empty;
    private string transGuid = string.Empty;

    public ExtendedEventLogWriterV1_1(string message, string controller, string transactionGuid, string source, EventLogEntryType eventType)
      : base(message, source, eventType)
    {
      this.ctler = controller;
      this.transGuid = transactionGuid;
    }

    public ExtendedEventLogWriterV1_1(string message, string controller, string transactionGuid, string source, EventLogEntryType eventType, ILoggingConfig logConfig)
      : base(message, source, eventType, logConfig)
    {
      this.ctler = controller;
      this.transGuid = transactionGuid;
    }

    public override void Write()
    {
      try
      {
        if (!this.WriteLevelCheck(this.type) || !this.eventLoggingEnabled)
          return;
        if (!EventLog.Exists(this.eventLogName))
        {
          EventLog.CreateEventSource(this.ctler, this.eventLogName);
          foreach (EventLog eventLog in EventLog.GetEventLogs())
          {
            // Only the log just created gets the overflow policy, so with OverwriteAsNeeded older
            // entries give way once the log is full.
            if (eventLog.Log == this.eventLogName)
              eventLog.ModifyOverflowPolicy(OverflowAction.OverwriteAsNeeded, 7);
          }
        }
        // The package level is mapped to a Windows type first, so for example Debug is written as
        // Information.
        using (EventLog log = new EventLog(this.eventLogName, ".", this.src))
          log.WriteEntry(string.Format("Source: {0}, TransactionGUID {1}, Message: {2}", this.src, this.transGuid, this.msg), LornelinEventLogEntryType.EventLogEntryTypeMap(this.type));
      }
      catch (Exception ex)
      {
        new ExtendedFileLogWriterV1_1(ex.ToString(), this.ctler, this.transGuid, this.src, EventLogEntryType.Error, this.logConfig).Write();
      }
    }
  }
}
