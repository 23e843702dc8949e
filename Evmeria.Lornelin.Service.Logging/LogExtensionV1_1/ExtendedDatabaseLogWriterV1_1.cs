/*
 * Writes a log row through BaseAccess.Log, adding a controller name and transaction GUID to the
 * source, message and level. The level goes as its enum name. Write returns without writing when
 * the base class's database flag is off or the level check fails. Any exception is passed to the
 * extended file writer as an Error entry with the same controller and GUID.
 */
using System;
using Evmeria.Lornelin.Service.DataAccess;

namespace Evmeria.Lornelin.Service.Logging.LogExtensionV1_1
{
  public class ExtendedDatabaseLogWriterV1_1 : DatabaseLogWriter
  {
    private string ctler = string.Empty;
    private string transGUID = string.Empty;

    public ExtendedDatabaseLogWriterV1_1(string message, string controller, string transactionGuid, string source, EventLogEntryType eventType)
      : base(message, source, eventType)
    {
      this.ctler = controller;
      this.transGUID = transactionGuid;
    }

    public ExtendedDatabaseLogWriterV1_1(string message, string controller, string transactionGuid, string source, EventLogEntryType eventType, ILoggingConfig logConfig)
      : base(message, source, eventType, logConfig)
    {
      this.ctler = controller;
      this.transGUID = transactionGuid;
    }

    public override void Write()
    {
      try
      {
        if (!this.dbLoggingEnabled || !this.WriteLevelCheck(this.type))
          return;
        // The level is sent as its name, so Warning goes as "Warning" rather than 2.
        new BaseAccess(this.dbConnection).Log(this.ctler, this.src, this.transGUID, this.msg, this.type.ToString());
      }
      catch (Exception ex)
      {
        new ExtendedFileLogWriterV1_1("Could not Add database Tracker to file; AddDatabaseTracker - Exception: " + ex.ToString(), this.ctler, this.transGUID, this.src, EventLogEntryType.Error, this.logConfig).Write();
      }
    }
  }
}
