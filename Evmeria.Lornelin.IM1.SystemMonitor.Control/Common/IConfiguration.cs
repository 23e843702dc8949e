namespace Evmeria.Lornelin.IM1.SystemMonitor.Common
{
    /// <summary>
    /// The SystemMonitor settings that Controller reads from its configuration.
    /// </summary>
    public interface IConfiguration
    {
        bool IsCurrent { get; }
        string Drive { get; }
        string AcceptableFreeSpacePercentage { get; }
        string RunInHour { get; }
        string Directory { get; }
        string URLToIPPage { get; }
        string SFTPTestIPAddress { get; }
        string SFTPTestPort { get; }
    }
}
