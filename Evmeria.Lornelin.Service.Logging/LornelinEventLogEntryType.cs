/*
 * Maps the package's levels to System.Diagnostics.EventLogEntryType for the Windows event log.
 * Debug becomes Information, and Result, Started and Completed become SuccessAudit.
 */
using System.Diagnostics;

namespace Evmeria.Lornelin.Service.Logging
{
    public static class LornelinEventLogEntryType
    {
        public static System.Diagnostics.EventLogEntryType EventLogEntryTypeMap(EventLogEntryType v)
        {
            switch(v)
            {
                case EventLogEntryType.Result:
                    return System.Diagnostics.EventLogEntryType.SuccessAudit;

                case EventLogEntryType.Error:
                    return System.Diagnostics.EventLogEntryType.Error;

                case EventLogEntryType.Warning:
                    return System.Diagnostics.EventLogEntryType.Warning;

                case EventLogEntryType.Information:
                    return System.Diagnostics.EventLogEntryType.Information;

                case EventLogEntryType.Debug:
                    return System.Diagnostics.EventLogEntryType.Information;

                case EventLogEntryType.Started:
                    return System.Diagnostics.EventLogEntryType.SuccessAudit;

                case EventLogEntryType.Completed:
                    return System.Diagnostics.EventLogEntryType.SuccessAudit;

                // SuccessAudit, FailureAudit and combined values such as Error|Warning (3) have no
                // case, so they are written as Information.
                default:
                    return System.Diagnostics.EventLogEntryType.Information;
            }
        }
    }
}
