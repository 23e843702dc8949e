/*
 * Appends a text block to a log file when file logging is on, a path is set and the entry passes
 * the level check. The constructor takes EnableFileLogging and logfile from app settings, or the
 * same values from an ILoggingConfig. Write builds the block, and WriteToFile creates the file if
 * needed, then appends under an in-process lock and a named system mutex. The database and event
 * log writers send their own failures here, and nothing here catches an error from the append, so
 * it reaches the caller.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Evmeria.Lornelin.Service.Logging
{
    class FileLogWriter : BaseLogWriter
    {
        #region Variables

        private bool fileLoggingEnabled = false;
        private string logFile = null;

        #endregion;

        public FileLogWriter(string message, string source, EventLogEntryType eventType)
        {
            this.msg = message;
            this.src = source;
            this.type = eventType;

            GetConfigurationValues();
        }
        public FileLogWriter(string message, string source, EventLogEntryType eventType, ILoggingConfig logConfig)
        {
            this.msg = message;
            this.src = source;
            this.type = eventType;

            // A writer built from app settings passes no settings on for its failures.
            if (logConfig == null) GetConfigurationValues(); else GetConfigurationValues(logConfig);
        }

        private void GetConfigurationValues(ILoggingConfig logConfig)
        {
            this.fileLoggingEnabled = logConfig.EnableFileLogging;
            this.logFile = logConfig.LogFile;
        }
        private void GetConfigurationValues()
        {
            // A missing EnableFileLogging key leaves logging off. A missing logfile key leaves the
            // path null, and WriteToFile then writes nothing.
            if (ConfigurationManager.AppSettings["EnableFileLogging"] != null && bool.Parse(ConfigurationManager.AppSettings["EnableFileLogging"]) == true)
            {
                this.fileLoggingEnabled = true;
            }
            this.logFile = ConfigurationManager.AppSettings["logfile"];
        }

        public override void Write()
        {
            // For Warning, source Svc and message Disk low, the block is a DateTime line with the
            // local time, then SEVERITY, SOURCE and MESSAGE lines each followed by a tab-indented
            // value, then two separator lines.
            if (WriteLevelCheck(this.type))
            {
                //Build Message
                string strLogMessage = "DateTime:\r\n " + DateTime.Now.ToString() + 
                                       "\r\nSEVERITY:\r\n\t" + type.ToString() +
                                       "\r\nSOURCE: \r\n\t" + this.src +
                                       "\r\nMESSAGE:\r\n\t" + this.msg +
                                       "\r\n<-------------------------->\r\n\r\n" +
                                       "<-------------------------->\r\n";
                WriteToFile(strLogMessage);
            }
        }

        protected void WriteToFile(string content)
        {
            if (fileLoggingEnabled == true)
            {
                string logFileLocation = this.logFile;
                if (logFileLocation != null && logFileLocation != "")
                {
                    if (!File.Exists(logFileLocation))
                    {
                        // GetFullPath resolves a relative path against the current directory.
                        // CreateDirectory does nothing for an existing folder and, being outside
                        // the try, raises its errors to the caller.
                        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(logFileLocation)));
                        FileStream oFS = null;
                        try
                        {
                            // Errors here are swallowed. File.AppendText below also creates a
                            // missing file and raises any error that remains.
                            oFS = File.Create(logFileLocation);
                        }
                        catch (Exception)
                        {
                            //Do Nothing Exception In WriteLog Further In Method 
                        }
                        finally
                        {
                            if (oFS != null)
                            {
                                oFS.Close();
                            }
                        }
                    }

                    // Serializes writers in this process that hold the same string instance.
                    lock (logFileLocation)
                    {
                        // The lock does not reach writers in other application domains, such as the
                        // controllers the regulator runs side by side; this mutex, named after the
                        // file, does.
                        Mutex fileMutex = new Mutex(false, logFileLocation.Replace('\\', '_').Replace('/', '_'));
                        // A backslash in a mutex name marks a namespace, so both slash kinds
                        // became underscores: C:\EvmeriaLogging\EvmeriaLogging.Log gives
                        // C:_EvmeriaLogging_EvmeriaLogging.Log. WaitOne has no timeout.
                        fileMutex.WaitOne();
                        try
                        {
                            //Write the Log
                            TextWriter oWriter = File.AppendText(logFileLocation);
                            try
                            {
                                // WriteLine adds a line break after a block that already ends in
                                // one.
                                oWriter.WriteLine(content);
                            }
                            finally
                            {
                                oWriter.Close();
                            }
                        }
                        finally
                        {
                            fileMutex.ReleaseMutex();
                            fileMutex.Close();
                        }
                    }     //End lock
                }                
            }
        }

    }
}
