/*
 * Static entry points that fan one message out to several writers. Log runs the file, event log,
 * database and remote writers in that order, LogLocal runs the first three and LogRemote only the
 * remote one, and a ref int? overload hands back the remote writer's LogID. Overloads with args
 * run string.Format on msg first, and overloads with an ILoggingConfig give it to each writer in
 * place of app settings. Every call builds fresh writers and keeps nothing afterward.
 */
using System;

namespace Evmeria.Lornelin.Service.Logging
{
    public class LogWriter
    {
        #region Local Log - File, Database, Event
        /// <summary>
        /// Passes a local id that is dropped on return.
        /// </summary>
        public static void Log(string msg, string src, EventLogEntryType type)
        {
            int? iRemoteLogItemID = null;
            LogWriter.Log(msg, src, type, ref iRemoteLogItemID);
        }
        /// <summary>
        /// The file writer runs first and nothing around its append catches, so an I/O error there
        /// stops the event log, database and remote writers. The event log and database writers
        /// catch failures inside their own Write.
        /// </summary>
        public static void Log(string msg, string src, EventLogEntryType type, ref int? iRemoteLogItemID)
        {
            // Each writer gets its own constructor call, so each one reads app settings
            // separately.
            FileLogWriter oFileLogger = new FileLogWriter(msg, src, type);
            oFileLogger.Write();

            EventLogWriter oEventLogger = new EventLogWriter(msg, src, type);
            oEventLogger.Write();

            // Runs even when the event log write failed, since that writer catches its own errors.
            DatabaseLogWriter oDatabaseLogger = new DatabaseLogWriter(msg, src, type);
            oDatabaseLogger.Write();

            RemoteLogWriter oRemoteLogger = new RemoteLogWriter(msg, src, type);
            oRemoteLogger.Write();
            // Overwrites whatever id the caller passed with the remote writer's LogID.
            iRemoteLogItemID = oRemoteLogger.LogID;
        }

        /// <summary>
        /// Braces in msg are always read as format items here, even with no args: "{x}" throws
        /// FormatException, so literal braces must be doubled.
        /// </summary>
        public static void Log(string msg, string src, EventLogEntryType type, params object[] args)
        {
            int? iRemoteLogItemID = null;
            LogWriter.Log(msg, src, type, ref iRemoteLogItemID, args);
        }
        public static void Log(string msg, string src, EventLogEntryType type, ref int? iRemoteLogItemID, params object[] args)
        {
            // A placeholder index beyond args throws FormatException here, before any writer runs.
            // Each writer formats msg with the same args, so every writer gets the same text.
            FileLogWriter oFileLogger = new FileLogWriter(string.Format(msg, args), src, type);
            oFileLogger.Write();

            EventLogWriter oEventLogger = new EventLogWriter(string.Format(msg, args), src, type);
            oEventLogger.Write();

            DatabaseLogWriter oDatabaseLogger = new DatabaseLogWriter(string.Format(msg, args), src, type);
            oDatabaseLogger.Write();

            RemoteLogWriter oRemoteLogger = new RemoteLogWriter(string.Format(msg, args), src, type);
            oRemoteLogger.Write();
            iRemoteLogItemID = oRemoteLogger.LogID;
        }

        /// <summary>
        /// The settings go to every writer, the remote one included.
        /// </summary>
        public static void Log(string msg, string src, EventLogEntryType type, ILoggingConfig logConfig, params object[] args)
        {
            int? iRemoteLogItemID = null;
            LogWriter.Log(msg, src, type, logConfig, ref iRemoteLogItemID, args);
        }
        /// <summary>
        /// A null logConfig lets FileLogWriter fall back to app settings. The event log and
        /// database writers read its properties in their constructors and throw
        /// NullReferenceException after the file writer has written.
        /// </summary>
        public static void Log(string msg, string src, EventLogEntryType type, ILoggingConfig logConfig, ref int? iRemoteLogItemID, params object[] args)
        {
            FileLogWriter oFileLogger = new FileLogWriter(string.Format(msg, args), src, type, logConfig);
            oFileLogger.Write();

            EventLogWriter oEventLogger = new EventLogWriter(string.Format(msg, args), src, type, logConfig);
            oEventLogger.Write();

            DatabaseLogWriter oDatabaseLogger = new DatabaseLogWriter(string.Format(msg, args), src, type, logConfig);
            oDatabaseLogger.Write();

            RemoteLogWriter oRemoteLogger = new RemoteLogWriter(string.Format(msg, args), src, type, logConfig);
            oRemoteLogger.Write();
            iRemoteLogItemID = oRemoteLogger.LogID;
        }

        /// <summary>
        /// A single string after type binds here, not to the params overload, since string matches
        /// processName exactly: Log("Value {0}", src, type, "x") logs "Value {0}" unformatted.
        /// </summary>
        public static void Log(string msg, string src, EventLogEntryType type, string processName)
        {
            LogWriter.Log(msg, src, type);
        }
        /// <summary>
        /// Forwards to Log with the ref id and no processName.
        /// </summary>
        public static void Log(string msg, string src, EventLogEntryType type, string processName, ref int? iRemoteLogItemID)
        {
            LogWriter.Log(msg, src, type, ref iRemoteLogItemID);
        }

        /// <summary>
        /// Forwards logConfig and args to the overload without processName.
        /// </summary>
        public static void Log(string msg, string src, EventLogEntryType type, string processName, ILoggingConfig logConfig, params object[] args)
        {
            LogWriter.Log(msg, src, type, logConfig, args);
        }
        public static void Log(string msg, string src, EventLogEntryType type, string processName, ILoggingConfig logConfig, ref int? iRemoteLogItemID, params object[] args)
        {
            LogWriter.Log(msg, src, type, logConfig, ref iRemoteLogItemID, args);
        }        

        /// <summary>
        /// Same order as Log without the remote writer, so no remote id exists.
        /// </summary>
        public static void LogLocal(string msg, string src, EventLogEntryType type)
        {
            #region FileLogger
            FileLogWriter oFileLogger = new FileLogWriter(msg, src, type);
            oFileLogger.Write();

            EventLogWriter oEventLogger = new EventLogWriter(msg, src, type);
            oEventLogger.Write();

            DatabaseLogWriter oDatabaseLogger = new DatabaseLogWriter(msg, src, type);
            oDatabaseLogger.Write();
            #endregion
        }
        /// <summary>
        /// msg is formatted again for each writer. A bad format string fails before the file writer
        /// is built, so nothing is written.
        /// </summary>
        public static void LogLocal(string msg, string src, EventLogEntryType type, params object[] args)
        {
            #region FileLogger
            FileLogWriter oFileLogger = new FileLogWriter(string.Format(msg, args), src, type);
            oFileLogger.Write();

            EventLogWriter oEventLogger = new EventLogWriter(string.Format(msg, args), src, type);
            oEventLogger.Write();

            DatabaseLogWriter oDatabaseLogger = new DatabaseLogWriter(string.Format(msg, args), src, type);
            oDatabaseLogger.Write();
            #endregion
        }
        /// <summary>
        /// The settings reach only the file, event log and database writers.
        /// </summary>
        public static void LogLocal(string msg, string src, EventLogEntryType type, ILoggingConfig logConfig, params object[] args)
        {
            #region FileLogger
            FileLogWriter oFileLogger = new FileLogWriter(string.Format(msg, args), src, type, logConfig);
            oFileLogger.Write();

            EventLogWriter oEventLogger = new EventLogWriter(string.Format(msg, args), src, type, logConfig);
            oEventLogger.Write();

            DatabaseLogWriter oDatabaseLogger = new DatabaseLogWriter(string.Format(msg, args), src, type, logConfig);
            oDatabaseLogger.Write();
            #endregion
        }

        /// <summary>
        /// Like the processName form of Log, this wins over the params overload for one string
        /// argument.
        /// </summary>
        public static void LogLocal(string msg, string src, EventLogEntryType type, string processName)
        {
            LogWriter.LogLocal(msg, src, type);
        }
        public static void LogLocal(string msg, string src, EventLogEntryType type, string processName, ILoggingConfig logConfig, params object[] args)
        {
            LogWriter.LogLocal(msg, src, type, logConfig, args);
        }
        #endregion

        #region Remote Log Only
        /// <summary>
        /// Only the remote writer runs. Local file, event log and database settings play no part.
        /// </summary>
        public static void LogRemote(string msg, string src, EventLogEntryType type)
        {
            int? iRemoteLogItemID = null;
            LogWriter.LogRemote(msg, src, type, ref iRemoteLogItemID);
        }
        /// <summary>
        /// The caller's id is replaced with LogID after Write.
        /// </summary>
        public static void LogRemote(string msg, string src, EventLogEntryType type, ref int? iRemoteLogItemID)
        {
            RemoteLogWriter oRemoteLogger = new RemoteLogWriter(msg, src, type);
            oRemoteLogger.Write();
            iRemoteLogItemID = oRemoteLogger.LogID;
        }

        public static void LogRemote(string msg, string src, EventLogEntryType type, params object[] args)
        {
            int? iRemoteLogItemID = null;
            LogWriter.LogRemote(msg, src, type, ref iRemoteLogItemID, args);
        }
        /// <summary>
        /// Formatting happens before the remote writer is built, so a format error means nothing is
        /// sent.
        /// </summary>
        public static void LogRemote(string msg, string src, EventLogEntryType type, ref int? iRemoteLogItemID, params object[] args)
        {
            RemoteLogWriter oRemoteLogger = new RemoteLogWriter(string.Format(msg, args), src, type);
            oRemoteLogger.Write();
            iRemoteLogItemID = oRemoteLogger.LogID;
        }

        public static void LogRemote(string msg, string src, EventLogEntryType type, ILoggingConfig logConfig, params object[] args)
        {
            int? iRemoteLogItemID = null;
            LogWriter.LogRemote(msg, src, type, logConfig, ref iRemoteLogItemID, args);
        }
        /// <summary>
        /// Passes the settings to the remote writer only.
        /// </summary>
        public static void LogRemote(string msg, string src, EventLogEntryType type, ILoggingConfig logConfig, ref int? iRemoteLogItemID, params object[] args)
        {
            RemoteLogWriter oRemoteLogger = new RemoteLogWriter(string.Format(msg, args), src, type, logConfig);
            oRemoteLogger.Write();
            iRemoteLogItemID = oRemoteLogger.LogID;
        }

        /// <summary>
        /// Takes one string argument ahead of the params overload, as the other processName forms
        /// do.
        /// </summary>
        public static void LogRemote(string msg, string src, EventLogEntryType type, string processName)
        {
            LogWriter.LogRemote(msg, src, type);
        }
        public static void LogRemote(string msg, string src, EventLogEntryType type, string processName, ref int? iRemoteLogItemID)
        {
            LogWriter.LogRemote(msg, src, type, ref iRemoteLogItemID);
        }

        /// <summary>
        /// Forwards logConfig and args unchanged.
        /// </summary>
        public static void LogRemote(string msg, string src, EventLogEntryType type, string processName, ILoggingConfig logConfig, params object[] args)
        {
            LogWriter.LogRemote(msg, src, type, logConfig, args);
        }
        public static void LogRemote(string msg, string src, EventLogEntryType type, string processName, ILoggingConfig logConfig, ref int? iRemoteLogItemID, params object[] args)
        {
            LogWriter.LogRemote(msg, src, type, logConfig, ref iRemoteLogItemID, args);
        }
        #endregion

        #region Informative Messages
        /// <summary>
        /// Uses Log at Information, so with LogSwitch at Error or Warning the file, event log and
        /// database writers skip it.
        /// </summary>
        public static void LogInfomationMsg(string msg, string src)
        {
            Log(msg, src, EventLogEntryType.Information);
        }
        public static void LogInfomationMsg(string msg, string src, ref int? iRemoteLogItemID)
        {
            // The id comes from the remote writer inside Log.
            Log(msg, src, EventLogEntryType.Information, ref iRemoteLogItemID);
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
        public static void LogRemoteMessage(string practiceCode, string applicationCode, string lgMessage, string source, ServiceReference1.MessageType msgTpe)
        {
            // The writer takes the message first, then practice code, application code, source and
            // message type, unlike this method's order. No EventLogEntryType is involved.
            RemoteLogWriter oRemoteLogger = new RemoteLogWriter(lgMessage, practiceCode, applicationCode, source, msgTpe);
            oRemoteLogger.Write();
        }
        public static void LogRemoteMessage(string practiceCode, string applicationCode, string lgMessage, string source, ServiceReference1.MessageType msgTpe, ref int? iRemoteLogItemID)
        {
            RemoteLogWriter oRemoteLogger = new RemoteLogWriter(lgMessage, practiceCode, applicationCode, source, msgTpe);
            oRemoteLogger.Write();
            // Only this form hands back the id.
            iRemoteLogItemID = oRemoteLogger.LogID;
        }
        #endregion
    }
}
