/*
 * Abstract base for readers returning event log entries, holding the log name, machine and source
 * each reader uses.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace Evmeria.Lornelin.Service.Logging
{
    public abstract class BaseLogReader
    {
        protected string logName = string.Empty;
        protected string machine = string.Empty;
        protected string src = string.Empty;

        public abstract List<EventLogEntry> Read();
    }
}
