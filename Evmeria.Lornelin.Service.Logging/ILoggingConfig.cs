using System.ServiceModel;

namespace Evmeria.Lornelin.Service.Logging
{
    /// <summary>
    /// Settings shared by the writers. The remote writer reads EnableRemoteLogging, DatabaseName,
    /// ApplicationCode and WebServiceEndpointUrl.
    /// </summary>
    public interface ILoggingConfig
    {
        /// <summary>
        /// Connection string for remote logging
        /// </summary>
        string DBConnection { get; set; }
        /// <summary>
        /// Allow the logger to track the databases that are inside the hosting application
        /// </summary>
        bool AllowDatabaseTracking { get; set; }
        /// <summary>
        /// The name of the event log
        /// </summary>
        string EventLogName { get; set; }
        /// <summary>
        /// Gets the global flag controlling whether to write event logs.
        /// </summary>
        bool EnableEventLogging { get; set; }
        /// <summary>
        /// Gets the global flag controlling whether to write log files.
        /// </summary>
        bool EnableFileLogging { get; set; }
        /// <summary>
        /// Gets the log file.
        /// </summary>
        string LogFile { get; set; }

        /// <summary>
        /// Whether or not to log to the web service directly
        /// </summary>
        bool EnableRemoteLogging { get; set; }
        /// <summary>
        /// Gets the configured database name.
        /// </summary>
        string DatabaseName { get; set; }
        /// <summary>
        /// Application Code for logging
        /// </summary>
        string ApplicationCode { get; set; }
        /// <summary>
        /// Base address of the logging service. When it is null or empty, Write(LoggingData) falls
        /// back to the client endpoint from the application configuration.
        /// </summary>
        string WebServiceEndpointUrl { get; set; }
    }
}
