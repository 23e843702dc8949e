/*
 * Deletes a whole named event log, with all its entries, on the machine given to the constructor.
 */
using System.Diagnostics;

namespace Evmeria.Lornelin.Service.Logging
{
    public class EventLogRemover:BaseLogRemoval
    {
        public EventLogRemover(string log, string logMachine)
        {
            this.logName = log;
            this.machine = logMachine;
        }

        public override void Remove()
        {
            EventLog.Delete(logName, machine);
        }
    }
}
