namespace Evmeria.Lornelin.Service.Logging
{    
    /// <summary>
    /// Logging configuration class, Called to enable/disable different logging mechanisms
    /// or change default logging values.
    /// 
    /// NOTE: This class is not a config file, in the caeses where this is an actual client or server
    /// you should create a class where you configure the logging config, and create the method GetLoggingConfig()
    /// to return your log config object
    /// </summary>
    public class LoggingConfig :ILoggingConfig
    {
        #region Variables
        /// <summary>
        /// Every setting starts at its default. Flags are false and strings are null, so every sink
        /// stays off until it is enabled.
        /// </summary>
        private string m_DBConnection;
        private bool m_AllowDatabaseTracking;

        private string m_EventLogName;
        private bool m_EnableEventLogging;

        private bool m_EnableFileLogging;
        private string m_LogFile;

        private bool m_EnableRemoteLogging;

        private string m_DatabaseName;
        private string m_ApplicationCode;
        private string m_WebServiceEndpointUrl;
        #endregion

        #region Database Properties
        public string DBConnection
        {
            get { return m_DBConnection; }
            set { m_DBConnection = value; }
        }
        public bool AllowDatabaseTracking
        {
            get { return m_AllowDatabaseTracking; }
            set { m_AllowDatabaseTracking = value; }
        }
        #endregion

        #region Event Log Properties
        public string EventLogName
        {
            get 
            {
                // A null or empty name falls back to "EvmeriaLogging". The getter stores the
                // default, so later reads return it too. Setting null or "" brings the default
                // back on the next read.
                if (string.IsNullOrEmpty(m_EventLogName))
                {
                    m_EventLogName = "EvmeriaLogging";
                }
                return m_EventLogName;
            }
            set { m_EventLogName = value; }
        }

        public bool EnableEventLogging
        {
            get { return m_EnableEventLogging; }
            set { m_EnableEventLogging = value; }
        }
        #endregion

        #region File Log Properties
        public bool EnableFileLogging
        {
            get { return m_EnableFileLogging; }
            set { m_EnableFileLogging = value; }
        }
        
        public string LogFile
        {
            get
            {
                // A null or empty path falls back to this default, which is stored in the field.
                // The file writer creates the folder and the file if they are missing.
                if (string.IsNullOrEmpty(m_LogFile))
                {
                    m_LogFile = "C:\\EvmeriaLogging\\EvmeriaLogging.Log";
                }
                return m_LogFile;
            }
            set { m_LogFile = value; }
        }
        #endregion

        #region Remote Log Properties
        public bool EnableRemoteLogging
        {
            get { return m_EnableRemoteLogging; }
            set { m_EnableRemoteLogging = value; }
        }

        /// <summary>
        /// DatabaseName, ApplicationCode and WebServiceEndpointUrl have no defaults and stay null
        /// until they are set.
        /// </summary>
        public string DatabaseName
        {
            get { return m_DatabaseName; }
            set { m_DatabaseName = value; }
        }

        public string ApplicationCode
        {
            get { return m_ApplicationCode; }
            set { m_ApplicationCode = value; }
        }

        public string WebServiceEndpointUrl
        {
            get { return m_WebServiceEndpointUrl; }
            set { m_WebServiceEndpointUrl = value; }
        }
        #endregion        
    }
}
