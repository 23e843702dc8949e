/*
 * Base for the writers that send one message, source and entry type to a single destination
 * through Write. The writers shown here call WriteLevelCheck first, so the LogSwitch level decides
 * which entry types reach their destinations.
 */
using System.Diagnostics;

namespace Evmeria.Lornelin.Service.Logging
{
    public abstract class BaseLogWriter
    {
        protected string msg = string.Empty;
        protected string src = string.Empty;
        protected EventLogEntryType type;
        protected string processName = string.Empty;
        /// <summary>
        /// The settings a writer was built with, or null when it reads app settings. A writer's own
        /// failures go to the file writer built the same way.
        /// </summary>
        protected ILoggingConfig logConfig = null;

        public abstract void Write();

        /// <summary>
        /// Builds a new LogSwitch TraceSwitch on each call, so the level is read from the
        /// application's diagnostics configuration every time. Error passes Error and SuccessAudit,
        /// Warning adds Warning, Info adds Information, and Verbose passes any type, such as
        /// Result. Off passes none. With the switch at Warning, an Information entry fails every
        /// test and returns false.
        /// </summary>
        protected bool WriteLevelCheck(EventLogEntryType type)
        {
            TraceSwitch oSwitch = new TraceSwitch("LogSwitch", "Evmeria Logging Level");
            if (oSwitch.TraceError)
            {
                if (type == EventLogEntryType.Error || type == EventLogEntryType.SuccessAudit)
                {
                    return true;
                }
            }
            if (oSwitch.TraceWarning)
            {
                if (type == EventLogEntryType.Error ||
                                type == EventLogEntryType.Warning || type == EventLogEntryType.SuccessAudit)
                {
                    return true;
                }
            }
            if (oSwitch.TraceInfo)
            {
                if (type == EventLogEntryType.Error ||
                                type == EventLogEntryType.Warning ||
                                type == EventLogEntryType.Information || type == EventLogEntryType.SuccessAudit)
                {
                    return true;
                }
            }
            if (oSwitch.TraceVerbose)
            {
                return true;
            }

            return false;
        }
    }
}
