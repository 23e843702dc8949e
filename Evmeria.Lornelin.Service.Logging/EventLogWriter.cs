/*
 * Writes one entry to a Windows event log on the local machine when event logging is on and the
 * entry passes the level check. Settings come from the app settings keys EnableEventLogging and
 * EventLogName or from an ILoggingConfig. Write creates the log on first use, and any failure goes
 * to the file log instead of being raised.
 */
using System;
using System.Configuration;
using System.Diagnostics;

namespace Evmeria.Lornelin.Service.Logging
{
    internal class EventLogWriter : BaseLogWriter
    {
        #region Variables

        protected bool eventLoggingEnabled = false;
        protected string eventLogName = null;

        #endregion;

        public EventLogWriter(string message, string source, EventLogEntryType eventType)
        {
            this.msg = message;
            this.src = source;
            this.type = eventType;

            GetConfigurationValues();
        }
        public EventLogWriter(string message, string source, EventLogEntryType eventType, ILoggingConfig logConfig)
        {
            this.msg = message;
            this.src = source;
            this.type = eventType;

            GetConfigurationValues(logConfig);
        }

        private void GetConfigurationValues(ILoggingConfig logConfig)
        {
            this.logConfig = logConfig;
            this.eventLoggingEnabled = logConfig.EnableEventLogging;
            this.eventLogName = logConfig.EventLogName;
        }
        private void GetConfigurationValues()
        {
            if (ConfigurationManager.AppSettings["EnableEventLogging"] != null && bool.Parse(ConfigurationManager.AppSettings["EnableEventLogging"]) == true)
            {
                this.eventLoggingEnabled = true;
            }
            this.eventLogName = ConfigurationManager.AppSettings["EventLogName"];
        }

        public override void Write()
        {
            try
            {
                if (WriteLevelCheck(this.type) && eventLoggingEnabled)
                {
                    // Registering the source under a missing log name creates that log.
                    if (!EventLog.Exists(eventLogName))
                    {   
                        EventLog.CreateEventSource(src, eventLogName);

                        // CreateEventSource returns nothing, so the new log is found by name and
                        // set to overwrite old entries once it is full.
                        foreach(EventLog l in EventLog.GetEventLogs()) {
                            if(l.Log == eventLogName) {
                                l.ModifyOverflowPolicy(OverflowAction.OverwriteAsNeeded, 7);
                            }
                        }
                    }
                    // "." is the local machine. The entry type is converted by
                    // LornelinEventLogEntryType.EventLogEntryTypeMap before writing.
                    using (EventLog oEvtLog = new EventLog(eventLogName, ".", src))
                        oEvtLog.WriteEntry(msg, LornelinEventLogEntryType.EventLogEntryTypeMap(type));
                }
            }
            catch(Exception oEx)
            {
                // The exception text is logged as Error, with the same source and settings.
                FileLogWriter oFileLog = new FileLogWriter(oEx.ToString(), src, EventLogEntryType.Error, logConfig);
                oFileLog.Write();
            }
        }
    }
}
