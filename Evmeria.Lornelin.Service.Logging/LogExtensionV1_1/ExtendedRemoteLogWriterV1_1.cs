/*
 * Sends the remote payload as ExtendedLoggingDataV1_1, adding the controller and transaction GUID
 * to the base fields. It overrides only SetLoggingData. The base Write still does the level,
 * enable and name checks, maps the level and sends the payload.
 */
using Evmeria.Lornelin.Service.Logging.ServiceReference1;

namespace Evmeria.Lornelin.Service.Logging.LogExtensionV1_1
{
  internal class ExtendedRemoteLogWriterV1_1 : RemoteLogWriter
  {
    private string ctler = string.Empty;
    private string transGUID = string.Empty;

    public ExtendedRemoteLogWriterV1_1(string message, string controller, string transactionGuid, string source, EventLogEntryType eventType)
      : base(message, source, eventType)
    {
      this.ctler = controller;
      this.transGUID = transactionGuid;
    }

    public ExtendedRemoteLogWriterV1_1(string message, string controller, string transactionGuid, string source, EventLogEntryType eventType, ILoggingConfig logConfig)
      : base(message, source, eventType, logConfig)
    {
      this.ctler = controller;
      this.transGUID = transactionGuid;
    }

    /// <summary>
    /// This constructor does not set type. The given MessageType survives Write unless type matches
    /// a SetType case. practiceCode becomes the endpoint name.
    /// </summary>
    public ExtendedRemoteLogWriterV1_1(string message, string controller, string transactionGuid, string source, string practiceCode, string appCode, MessageType eventType)
      : base(message, practiceCode, appCode, source, eventType)
    {
      this.ctler = controller;
      this.transGUID = transactionGuid;
    }

    protected override LoggingData SetLoggingData()
    {
      // DatabaseName carries endPointName, which is the practice code when the third constructor
      // was used.
      return new ExtendedLoggingDataV1_1()
      {
        ApplicationCode = this.applicationCode,
        Message = this.msg,
        MsgTpe = this.tpe,
        DatabaseName = this.endPointName,
        Source = this.src,
        Controller = this.ctler,
        TransactionGUID = this.transGUID
      };
    }
  }
}
