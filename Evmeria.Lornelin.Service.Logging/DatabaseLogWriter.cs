/*
 * Sends one entry to the database through DataAccess.BaseAccess when database tracking is on and
 * the entry passes the level check. Each constructor fills the enabled flag and the connection
 * from app settings or from an ILoggingConfig, and Write uses only those fields. A failure while
 * logging goes to the file log and is not raised.
 */
using System;
using System.Linq;
using System.Configuration;
using System.Diagnostics;

namespace Evmeria.Lornelin.Service.Logging
{
    public class DatabaseLogWriter : BaseLogWriter
    {
        #region Variables

        //Database Global Variables
        protected bool dbLoggingEnabled = false;
        protected string dbConnection = null;

        #endregion;

        public DatabaseLogWriter(string message, string source, EventLogEntryType eventType)
        {
            this.msg = message;
            this.src = source;
            this.type = eventType;

            GetConfigurationValues();
        }
        public DatabaseLogWriter(string message, string source, EventLogEntryType eventType, ILoggingConfig logConfig)
        {
            this.msg = message;
            this.src = source;
            this.type = eventType;

            GetConfigurationValues(logConfig);
        }
        private void GetConfigurationValues(ILoggingConfig logConfig)
        {
            // Kept so that a failure in Write reaches a file writer built from the same settings.
            this.logConfig = logConfig;
            this.dbLoggingEnabled = logConfig.AllowDatabaseTracking;
            this.dbConnection = logConfig.DBConnection;
        }
        private void GetConfigurationValues()
        {
            // A missing key leaves tracking off. A value bool.Parse cannot read, such as "yes",
            // throws FormatException from the constructor, outside Write's catch.
            if (ConfigurationManager.AppSettings["AllowDatabaseTracking"] != null && bool.Parse(ConfigurationManager.AppSettings["AllowDatabaseTracking"]) == true)
            {
                this.dbLoggingEnabled = true;
            }
            this.dbConnection = ConfigurationManager.AppSettings["DBConnection"];
        }

        public override void Write()
        {
            try
            {
                // The flag is tested first, so LogSwitch is not read when tracking is off.
                if (this.dbLoggingEnabled == true && WriteLevelCheck(this.type))
                {
                    new DataAccess.BaseAccess(dbConnection).Log(src, msg, type.ToString());
                }
            }
            catch (Exception oEx)
            {
                FileLogWriter oFileLog = new FileLogWriter(string.Concat("Could not Add database Tracker to file; AddDatabaseTracker - Exception: ", oEx.ToString()), src, EventLogEntryType.Error, logConfig);
                oFileLog.Write();
            }
        }
    }
}
