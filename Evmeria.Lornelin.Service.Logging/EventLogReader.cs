using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Evmeria.Lornelin.Service.Logging
{
    public class EventLogReader:BaseLogReader
    {
        public EventLogReader(string source, string machineName, string log)
        {
            this.src = source;
            this.machine = machineName;
            this.logName = log;
        }
        public EventLogReader(string source, string log)
        {
            this.src = source;
            this.machine = "127.0.0.1";
            this.logName = log;
        }
        public EventLogReader(string log)
        {
            // An empty source makes Read keep every entry.
            this.src = string.Empty;
            this.machine = "127.0.0.1";
            this.logName = log;
        }

        public override List<EventLogEntry> Read()
        {
            List<EventLogEntry> results = new List<EventLogEntry>();

            try
            {
                using (EventLog log = new EventLog())
                {
                    log.Log = logName;
                    log.MachineName = machine;

                    // Entries are copied into the list in the order the log returns them.
                    foreach (EventLogEntry entry in log.Entries)
                    {
                        // Both sides go through ToUpper, so "App" and "APP" match.
                        if (this.src == string.Empty || entry.Source.ToUpper() == this.src.ToUpper())
                        {
                            results.Add(entry);
                        }
                    }
                }
            }
            catch (Exception)
	        {
                throw;
	        }

            return results;
        }
    }
}
