/*
 * Version 1.1 entry points that tag each message with a controller name and a transaction GUID and
 * pass it to the Extended writers. Log runs the extended file, event log, database and remote
 * writers in that order, LogLocal runs the first three and LogRemote only the remote one, and ref
 * int? overloads return the remote writer's LogID. LogResult compresses a payload with GZip,
 * encodes it as Base64 and logs it as a Result entry through Log. Overloads with args format msg
 * with string.Format, and those with an ILoggingConfig give the same settings to each writer.
 */
using System;
using System.Xml;
using System.IO;
using System.IO.Compression;
using System.Text;
using Evmeria.Lornelin.Service.Logging.ServiceReference1;
using Evmeria.Lornelin.Service.Logging.LogExtensionV1_1;

namespace Evmeria.Lornelin.Service.Logging
{
    public class LogWriterV1_1
    {
        #region Local Log - File, Database, Event
        /// <summary>
        /// The remote id lands in a local and is discarded.
        /// </summary>
        public static void Log(string msg, string controller, string transactionGuid, string src, EventLogEntryType type)
        {
            int? iRemoteLogItemID = null;
            LogWriterV1_1.Log(msg, controller, transactionGuid, src, type, ref iRemoteLogItemID);
        }
        /// <summary>
        /// controller and transactionGuid go to all four writers unchanged, and the writers run one
        /// after another, in this order, on the calling thread.
        /// </summary>
        public static void Log(string msg, string controller, string transactionGuid, string src, EventLogEntryType type, ref int? iRemoteLogItemID)
        {
            // The extended file writer runs first, so if it raises, the later writers are not
            // reached.
            ExtendedFileLogWriterV1_1 oFileLogger = new ExtendedFileLogWriterV1_1(msg, controller, transactionGuid, src, type);
            oFileLogger.Write();

            ExtendedEventLogWriterV1_1 oEventLogger = new ExtendedEventLogWriterV1_1(msg, controller, transactionGuid, src, type);
            oEventLogger.Write();

            ExtendedDatabaseLogWriterV1_1 oDatabaseLogger = new ExtendedDatabaseLogWriterV1_1(msg, controller, transactionGuid, src, type);
            oDatabaseLogger.Write();

            // The remote writer runs last, after all the local writers have finished.
            ExtendedRemoteLogWriterV1_1 oRemoteLogger = new ExtendedRemoteLogWriterV1_1(msg, controller, transactionGuid, src, type);
            oRemoteLogger.Write();
            // The caller's id is overwritten with LogID even if it already held a value.
            iRemoteLogItemID = oRemoteLogger.LogID;
        }

        /// <summary>
        /// Braces in msg are read as format items even when args is empty, so a literal { must be
        /// written {{ or string.Format throws FormatException.
        /// </summary>
        public static void Log(string msg, string controller, string transactionGuid, string src, EventLogEntryType type, params object[] args)
        {
            int? iRemoteLogItemID = null;
            LogWriterV1_1.Log(msg, controller, transactionGuid, src, type, ref iRemoteLogItemID, args);
        }
        public static void Log(string msg, string controller, string transactionGuid, string src, EventLogEntryType type, ref int? iRemoteLogItemID, params object[] args)
        {
            // A placeholder index beyond args throws FormatException here, before any writer runs.
            // Each writer formats msg with the same args, so every writer gets the same text.
            ExtendedFileLogWriterV1_1 oFileLogger = new ExtendedFileLogWriterV1_1(string.Format(msg, args), controller, transactionGuid, src, type);
            oFileLogger.Write();

            ExtendedEventLogWriterV1_1 oEventLogger = new ExtendedEventLogWriterV1_1(string.Format(msg, args), controller, transactionGuid, src, type);
            oEventLogger.Write();

            ExtendedDatabaseLogWriterV1_1 oDatabaseLogger = new ExtendedDatabaseLogWriterV1_1(string.Format(msg, args), controller, transactionGuid, src, type);
            oDatabaseLogger.Write();

            ExtendedRemoteLogWriterV1_1 oRemoteLogger = new ExtendedRemoteLogWriterV1_1(string.Format(msg, args), controller, transactionGuid, src, type);
            oRemoteLogger.Write();
            iRemoteLogItemID = oRemoteLogger.LogID;
        }

        /// <summary>
        /// The remote id is discarded after the call.
        /// </summary>
        public static void Log(string msg, string controller, string transactionGuid, string src, EventLogEntryType type, ILoggingConfig logConfig, params object[] args)
        {
            int? iRemoteLogItemID = null;
            LogWriterV1_1.Log(msg, controller, transactionGuid, src, type, logConfig, ref iRemoteLogItemID, args);
        }
        /// <summary>
        /// Each writer gets the same settings object and its own formatted copy of msg.
        /// </summary>
        public static void Log(string msg, string controller, string transactionGuid, string src, EventLogEntryType type, ILoggingConfig logConfig, ref int? iRemoteLogItemID, params object[] args)
        {
            ExtendedFileLogWriterV1_1 oFileLogger = new ExtendedFileLogWriterV1_1(string.Format(msg, args), controller, transactionGuid, src, type, logConfig);
            oFileLogger.Write();

            ExtendedEventLogWriterV1_1 oEventLogger = new ExtendedEventLogWriterV1_1(string.Format(msg, args), controller, transactionGuid, src, type, logConfig);
            oEventLogger.Write();

            ExtendedDatabaseLogWriterV1_1 oDatabaseLogger = new ExtendedDatabaseLogWriterV1_1(string.Format(msg, args), controller, transactionGuid, src, type, logConfig);
            oDatabaseLogger.Write();

            ExtendedRemoteLogWriterV1_1 oRemoteLogger = new ExtendedRemoteLogWriterV1_1(string.Format(msg, args), controller, transactionGuid, src, type, logConfig);
            oRemoteLogger.Write();
            iRemoteLogItemID = oRemoteLogger.LogID;
        }

        /// <summary>
        /// One string after type binds here, not to the params overload, because string matches
        /// processName exactly: Log("Id {0}", c, g, src, type, "7") logs "Id {0}" as written.
        /// </summary>
        public static void Log(string msg, string controller, string transactionGuid, string src, EventLogEntryType type, string processName)
        {
            LogWriterV1_1.Log(msg, controller, transactionGuid, src, type);
        }
        /// <summary>
        /// Forwards with the ref id to the form without processName.
        /// </summary>
        public static void Log(string msg, string controller, string transactionGuid, string src, EventLogEntryType type, string processName, ref int? iRemoteLogItemID)
        {
            LogWriterV1_1.Log(msg, controller, transactionGuid, src, type, ref iRemoteLogItemID);
        }

        /// <summary>
        /// Forwards logConfig and args to the form without processName.
        /// </summary>
        public static void Log(string msg, string controller, string transactionGuid, string src, EventLogEntryType type, string processName, ILoggingConfig logConfig, params object[] args)
        {
            LogWriterV1_1.Log(msg, controller, transactionGuid, src, type, logConfig, args);
        }
        /// <summary>
        /// Forwards logConfig, the ref id and args to the form without processName.
        /// </summary>
        public static void Log(string msg, string controller, string transactionGuid, string src, EventLogEntryType type, string processName, ILoggingConfig logConfig, ref int? iRemoteLogItemID, params object[] args)
        {
            LogWriterV1_1.Log(msg, controller, transactionGuid, src, type, logConfig, ref iRemoteLogItemID, args);
        }

        /// <summary>
        /// The logged text is the Base64 of the GZipped InnerXml, the markup of the whole document,
        /// not readable XML. A null xml throws before any writer runs.
        /// </summary>
        public static void LogResult(XmlDocument xml, string controller, string transactionGuid, string src, ref int? iRemoteLogItemID)
        {
            LogWriterV1_1.Log(Compress(xml.InnerXml), controller, transactionGuid, src, EventLogEntryType.Result, ref iRemoteLogItemID);
        }
        /// <summary>
        /// A null payload makes Encoding.UTF8.GetBytes throw ArgumentNullException before any
        /// writer runs.
        /// </summary>
        public static void LogResult(String payload, string controller, string transactionGuid, string src, ref int? iRemoteLogItemID)
        {
            LogWriterV1_1.Log(Compress(payload), controller, transactionGuid, src, EventLogEntryType.Result, ref iRemoteLogItemID);
        }

        /// <summary>
        /// To read an entry back, reverse the steps: decode the Base64, decompress with GZip, then
        /// decode the UTF-8. An empty payload still gives a non-empty string, since GZip writes a
        /// header and a trailer.
        /// </summary>
        private static string Compress(string payload)
        {
            string compressedPayload = "";
            // UTF-8 keeps any non-ASCII text in the payload intact through compression.
            byte[] uncompressedPayload = Encoding.UTF8.GetBytes(payload);

            using (MemoryStream ms = new MemoryStream())
            {
                // The GZipStream must be disposed before ms.ToArray, since disposing writes the
                // last compressed block and the trailer. Reading inside this block would give
                // truncated data.
                using (GZipStream gz = new GZipStream(ms, CompressionMode.Compress))
                {
                    gz.Write(uncompressedPayload, 0, uncompressedPayload.Length);
                }
                // Disposing the GZipStream also closed ms, but MemoryStream.ToArray still returns
                // its bytes after close.
                compressedPayload = Convert.ToBase64String(ms.ToArray());
            }
            return compressedPayload;
        }

        /// <summary>
        /// Same as Log without the remote writer, so no id is produced.
        /// </summary>
        public static void LogLocal(string msg, string controller, string transactionGuid, string src, EventLogEntryType type)
        {
            #region FileLogger
            ExtendedFileLogWriterV1_1 oFileLogger = new ExtendedFileLogWriterV1_1(msg, controller, transactionGuid, src, type);
            oFileLogger.Write();

            ExtendedEventLogWriterV1_1 oEventLogger = new ExtendedEventLogWriterV1_1(msg, controller, transactionGuid, src, type);
            oEventLogger.Write();

            // The database writer runs last here, since LogLocal has no remote step.
            ExtendedDatabaseLogWriterV1_1 oDatabaseLogger = new ExtendedDatabaseLogWriterV1_1(msg, controller, transactionGuid, src, type);
            oDatabaseLogger.Write();
            #endregion
        }
        /// <summary>
        /// msg is formatted once per writer. A format error stops the call before the file writer
        /// is built.
        /// </summary>
        public static void LogLocal(string msg, string controller, string transactionGuid, string src, EventLogEntryType type, params object[] args)
        {
            #region FileLogger
            ExtendedFileLogWriterV1_1 oFileLogger = new ExtendedFileLogWriterV1_1(string.Format(msg, args), controller, transactionGuid, src, type);
            oFileLogger.Write();

            ExtendedEventLogWriterV1_1 oEventLogger = new ExtendedEventLogWriterV1_1(string.Format(msg, args), controller, transactionGuid, src, type);
            oEventLogger.Write();

            ExtendedDatabaseLogWriterV1_1 oDatabaseLogger = new ExtendedDatabaseLogWriterV1_1(string.Format(msg, args), controller, transactionGuid, src, type);
            oDatabaseLogger.Write();
            #endregion
        }
        /// <summary>
        /// The settings reach the three local writers only.
        /// </summary>
        public static void LogLocal(string msg, string controller, string transactionGuid, string src, EventLogEntryType type, ILoggingConfig logConfig, params object[] args)
        {
            #region FileLogger
            ExtendedFileLogWriterV1_1 oFileLogger = new ExtendedFileLogWriterV1_1(string.Format(msg, args), controller, transactionGuid, src, type, logConfig);
            oFileLogger.Write();

            ExtendedEventLogWriterV1_1 oEventLogger = new ExtendedEventLogWriterV1_1(string.Format(msg, args), controller, transactionGuid, src, type, logConfig);
            oEventLogger.Write();

            ExtendedDatabaseLogWriterV1_1 oDatabaseLogger = new ExtendedDatabaseLogWriterV1_1(string.Format(msg, args), controller, transactionGuid, src, type, logConfig);
            oDatabaseLogger.Write();
            #endregion
        }

        /// <summary>
        /// Like the processName form of Log, this wins over the params overload for a single string
        /// argument.
        /// </summary>
        public static void LogLocal(string msg, string controller, string transactionGuid, string src, EventLogEntryType type, string processName)
        {
            LogWriterV1_1.LogLocal(msg, controller, transactionGuid, src, type);
        }
        public static void LogLocal(string msg, string controller, string transactionGuid, string src, EventLogEntryType type, string processName, ILoggingConfig logConfig, params object[] args)
        {
            LogWriterV1_1.LogLocal(msg, controller, transactionGuid, src, type, logConfig, args);
        }
        #endregion

        #region Remote Log Only
        /// <summary>
        /// Only the extended remote writer runs. Local file, event log and database settings play
        /// no part.
        /// </summary>
        public static void LogRemote(string msg, string controller, string transactionGuid, string src, EventLogEntryType type)
        {
            int? iRemoteLogItemID = null;
            LogWriterV1_1.LogRemote(msg, controller, transactionGuid, src, type, ref iRemoteLogItemID);
        }
        /// <summary>
        /// The caller's id is replaced with LogID after Write.
        /// </summary>
        public static void LogRemote(string msg, string controller, string transactionGuid, string src, EventLogEntryType type, ref int? iRemoteLogItemID)
        {
            ExtendedRemoteLogWriterV1_1 oRemoteLogger = new ExtendedRemoteLogWriterV1_1(msg, controller, transactionGuid, src, type);
            oRemoteLogger.Write();
            iRemoteLogItemID = oRemoteLogger.LogID;
        }

        public static void LogRemote(string msg, string controller, string transactionGuid, string src, EventLogEntryType type, params object[] args)
        {
            int? iRemoteLogItemID = null;
            LogWriterV1_1.LogRemote(msg, controller, transactionGuid, src, type, ref iRemoteLogItemID, args);
        }
        /// <summary>
        /// Formatting happens before the writer is built, so a format error means nothing is sent.
        /// </summary>
        public static void LogRemote(string msg, string controller, string transactionGuid, string src, EventLogEntryType type, ref int? iRemoteLogItemID, params object[] args)
        {
            ExtendedRemoteLogWriterV1_1 oRemoteLogger = new ExtendedRemoteLogWriterV1_1(string.Format(msg, args), controller, transactionGuid, src, type);
            oRemoteLogger.Write();
            iRemoteLogItemID = oRemoteLogger.LogID;
        }

        public static void LogRemote(string msg, string controller, string transactionGuid, string src, EventLogEntryType type, ILoggingConfig logConfig, params object[] args)
        {
            int? iRemoteLogItemID = null;
            LogWriterV1_1.LogRemote(msg, controller, transactionGuid, src, type, logConfig, ref iRemoteLogItemID, args);
        }
        /// <summary>
        /// Passes the settings to the remote writer only. The local writers are not built.
        /// </summary>
        public static void LogRemote(string msg, string controller, string transactionGuid, string src, EventLogEntryType type, ILoggingConfig logConfig, ref int? iRemoteLogItemID, params object[] args)
        {
            ExtendedRemoteLogWriterV1_1 oRemoteLogger = new ExtendedRemoteLogWriterV1_1(string.Format(msg, args), controller, transactionGuid, src, type, logConfig);
            oRemoteLogger.Write();
            iRemoteLogItemID = oRemoteLogger.LogID;
        }

        /// <summary>
        /// Also takes a single string argument ahead of the params overload.
        /// </summary>
        public static void LogRemote(string msg, string controller, string transactionGuid, string src, EventLogEntryType type, string processName)
        {
            // Forwards to LogRemote without processName.
            LogWriterV1_1.LogRemote(msg, controller, transactionGuid, src, type);
        }
        public static void LogRemote(string msg, string controller, string transactionGuid, string src, EventLogEntryType type, string processName, ref int? iRemoteLogItemID)
        {
            LogWriterV1_1.LogRemote(msg, controller, transactionGuid, src, type, ref iRemoteLogItemID);
        }

        public static void LogRemote(string msg, string controller, string transactionGuid, string src, EventLogEntryType type, string processName, ILoggingConfig logConfig, params object[] args)
        {
            LogWriterV1_1.LogRemote(msg, controller, transactionGuid, src, type, logConfig, args);
        }
        public static void LogRemote(string msg, string controller, string transactionGuid, string src, EventLogEntryType type, string processName, ILoggingConfig logConfig, ref int? iRemoteLogItemID, params object[] args)
        {
            // Forwards logConfig, the ref id and args unchanged.
            LogWriterV1_1.LogRemote(msg, controller, transactionGuid, src, type, logConfig, ref iRemoteLogItemID, args);
        }
        #endregion

        #region Informative Messages
        /// <summary>
        /// Logs at Information through all four extended writers with no format step, so braces in
        /// msg stay as written.
        /// </summary>
        public static void LogInfomationMsg(string msg, string controller, string transactionGuid, string src)
        {
            Log(msg, controller, transactionGuid, src, EventLogEntryType.Information);
        }
        /// <summary>
        /// Same as the form above, but also returns the remote id.
        /// </summary>
        public static void LogInfomationMsg(string msg, string controller, string transactionGuid, string src, ref int? iRemoteLogItemID)
        {
            Log(msg, controller, transactionGuid, src, EventLogEntryType.Information, ref iRemoteLogItemID);
        }

        /// <summary>
        /// Called to log a remote message {message} to a given location {practice/database}
        /// and or {application} under a given {msgType}.
        /// </summary>
        /// <param name="practiceCode">Code Used To Locate a Service</param>
        /// <param name="applicationCode"></param>
        /// <param name="lgMessage">Message To Log</param>
        /// <param name="source">Source Application/Service</param>
        /// <param name="msgTpe">Type of message being logged</param>
        public static void LogRemoteMessage(string practiceCode, string applicationCode, string lgMessage, string controller, string transactionGuid, string source, MessageType msgTpe)
        {
            // The writer takes controller, transaction GUID and source before the practice and
            // application codes, unlike this method's order.
            ExtendedRemoteLogWriterV1_1 oRemoteLogger = new ExtendedRemoteLogWriterV1_1(lgMessage, controller, transactionGuid, source, practiceCode, applicationCode, msgTpe);
            oRemoteLogger.Write();
        }
        public static void LogRemoteMessage(string practiceCode, string applicationCode, string lgMessage, string controller, string transactionGuid, string source, MessageType msgTpe, ref int? iRemoteLogItemID)
        {
            // Same writer call as the form above. The id is read after Write.
            ExtendedRemoteLogWriterV1_1 oRemoteLogger = new ExtendedRemoteLogWriterV1_1(lgMessage, controller, transactionGuid, source, practiceCode, applicationCode, msgTpe);
            oRemoteLogger.Write();
            // Only this form hands back the remote id.
            iRemoteLogItemID = oRemoteLogger.LogID;
        }

        /// <summary>
        /// Copies the arguments onto the service's ExtendedLoggingDataV1_1: pCode goes into
        /// DatabaseName, aCode into ApplicationCode, codeSource into Source and messageTpe into
        /// MsgTpe. The object is returned typed as LoggingData.
        /// </summary>
        private static LoggingData SetLoggingData(string pCode, string aCode, string LgMsg, string controller, string transactionGuid, string codeSource, MessageType messageTpe)
        {
            ServiceReference1.ExtendedLoggingDataV1_1 oRemoteLogData = new ServiceReference1.ExtendedLoggingDataV1_1();
            oRemoteLogData.ApplicationCode = aCode;
            // LgMsg is copied as is, with no format or compression step.
            oRemoteLogData.Message = LgMsg;
            oRemoteLogData.MsgTpe = messageTpe;
            oRemoteLogData.DatabaseName = pCode;
            oRemoteLogData.Source = codeSource;
            oRemoteLogData.Controller = controller;
            oRemoteLogData.TransactionGUID = transactionGuid;
            return oRemoteLogData;
        }
        #endregion
    }
}
