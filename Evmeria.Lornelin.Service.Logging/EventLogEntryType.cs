/*
 * Severity levels shared by the writers, each a distinct power of two from 1 to 256.
 */
namespace Evmeria.Lornelin.Service.Logging
{
    public enum EventLogEntryType
    {
        Error = 1,
        Warning = 2,
        Information = 4,
        SuccessAudit = 8,
        Debug = 16,
        Started = 32,
        Completed = 64,
        Result = 128,
        FailureAudit = 256,
    }
}
