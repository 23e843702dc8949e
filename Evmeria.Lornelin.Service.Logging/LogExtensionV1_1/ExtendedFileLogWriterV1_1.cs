/*
 * Formats a multi-line file entry with timestamp, level name, controller, transaction GUID, source
 * and message, then passes it to the base WriteToFile. This method only checks the level. It does
 * not test whether file logging is enabled.
 */
using System;

namespace Evmeria.Lornelin.Service.Logging.LogExtensionV1_1
{
  internal class ExtendedFileLogWriterV1_1 : FileLogWriter
  {
    private string transGUID = string.Empty;
    private string ctler = string.Empty;

    public ExtendedFileLogWriterV1_1(string message, string controller, string transactionGuid, string source, EventLogEntryType eventType)
      : base(message, source, eventType)
    {
      this.transGUID = transactionGuid;
      this.ctler = controller;
    }

    public ExtendedFileLogWriterV1_1(string message, string controller, string transactionGuid, string source, EventLogEntryType eventType, ILoggingConfig logConfig)
      : base(message, source, eventType, logConfig)
    {
      this.transGUID = transactionGuid;
      this.ctler = controller;
    }

    public override void Write()
    {
      if (!this.WriteLevelCheck(this.type))
        return;
      // The timestamp is local time in the current culture's format. Each entry ends with a pair
      // of dashed separator lines.
      string text = string.Format("DateTime:\r\n {0}\r\nSEVERITY:\r\n\t {1}\r\nCONTROLLER: \r\n\t {2}\r\nTRANSACTIONGUID: {3}\r\nSOURCE: \r\n\t {4}\r\nMESSAGE:\r\n\t {5}\r\n<-------------------------->\r\n\r\n<-------------------------->\r\n", DateTime.Now.ToString(), this.type.ToString(), this.ctler, this.transGUID, this.src, this.msg);
      this.WriteToFile(text);
    }
  }
}
