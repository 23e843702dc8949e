/*
 * Gathers and logs monitoring metrics for one control source on an hourly schedule.
 * StartController first builds the shared conf object: database rows are applied through
 * SetConfiguration, and the whole object is serialised and sent to the configuration service. If
 * the service answers with a non-current configuration, its values replace the local ones and are
 * written back to the database. Only when the current hour matches RunInHour, or RunInHour is
 * "-1", does it run the jobs, which read conf for drive, directory, network and SFTP settings and
 * report through LogWriter. The directory, network and database jobs log and swallow their own
 * errors, while the drive, versioning and environment jobs can end the run.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using Evmeria.Lornelin.Service.Control;
using Evmeria.Lornelin.Service.CommonData;
using System.Data;
using System.Data.SqlClient;
using Evmeria.Lornelin.Service.Logging;
using Evmeria.Lornelin.IM1.SystemMonitor.Common;
using Evmeria.Lornelin.IM1.SystemMonitor.Control.ConfigServiceReference1;
using System.Runtime.Serialization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Configuration;
using System.Diagnostics;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using EventLogEntryType = Evmeria.Lornelin.Service.Logging.EventLogEntryType;


namespace Evmeria.Lornelin.IM1.SystemMonitor.Control
{
    public class Controller : Lornelin.Service.Control.Controller
    {
        #region Properties
        /// <summary>
        /// Declared as the interface but assigned a Configuration in the constructor; the
        /// processing methods cast it back with "as Configuration", so any other implementation
        /// would reach them as null.
        /// </summary>
        protected internal IConfiguration conf;

        #endregion
        
        #region Methods
        public Controller(string name, int controlSourceID): base(name, controlSourceID)
        {
            
            // Starts with the defaults (IsCurrent true, SourceID -1, every setting null) until
            // GetConfiguration fills it.
            conf = new Configuration();
        }
        #region Processing Methods
        protected internal void GetConfiguration()
        {
            LogWriter.LogInfomationMsg("Getting configuration details:\r\n.Control.Controller: " + Name + " " + "\r\nSourceID: " + sourceIdentifier.ToString(), Name);
            CommonAccess ca = new CommonAccess();
            // The reader yields one Name/Value row per setting. Each Name is upper-cased so it
            // matches the switch keys in SetConfiguration, and the using disposes the reader once
            // the loop ends. A DBNull Name or Value makes GetString throw, and nothing here
            // catches it.
            using (SqlDataReader configSet = ca.GetSourceConfiguration(sourceIdentifier))
            while (configSet.Read())
            {
                SetConfiguration(conf as Configuration, configSet.GetString(configSet.GetOrdinal("Name")).ToUpper(), configSet.GetString(configSet.GetOrdinal("Value")));
            }
            // Order matters: the remote check must see the values loaded from the database, and
            // SaveServerConfigurationUpdate relies on the IsCurrent value the check may have
            // copied in.
            CheckConfigurationIsCurrent(conf as Configuration);
            SaveServerConfigurationUpdate(conf as Configuration);
        }
        private void CheckConfigurationIsCurrent(Configuration conf)
        {
            try
            {
                // The whole local object, IsCurrent and SourceID included, is sent as
                // NetDataContractSerializer XML inside the LocalConfigurationObject field.
                string localConfigurationSerialised = Serialise(conf);

                ConfigurationMetaData serverConfig = new ConfigurationMetaData();
                // PracticeCode comes from the DatabaseName app setting; a missing key gives null.
                serverConfig.PracticeCode = ConfigurationManager.AppSettings["DatabaseName"];
                serverConfig.ControlSourceName = this.Name;
                serverConfig.LocalConfigurationObject = localConfigurationSerialised;
                // The parameterless client takes its endpoint from the application's configuration
                // file.
                ConfigurationManagerClient remoteConfigurationManager = new ConfigurationManagerClient();
                string serverConfigurationSerialise = remoteConfigurationManager.IsConfigurationValid(serverConfig);
                remoteConfigurationManager.Close();

                // The reply must be a serialised Configuration; ConfigurationBinder rejects any
                // other type, and that failure lands in the catch below.
                IConfiguration serverConfig2 = Deserialise(serverConfigurationSerialise);
                // Only a reply with IsCurrent false overrides anything; a true reply leaves conf
                // untouched.
                if (serverConfig2.IsCurrent == false)
                {
                    LogWriter.Log("The Server has a different configuration - this will override the local configuration.", this.Name, EventLogEntryType.Warning);
                    System.Reflection.PropertyInfo[] properties;
                    properties = serverConfig2.GetType().GetProperties();

                    // Every public property with a non-null value is copied by name, e.g. property
                    // RunInHour becomes key "RUNINHOUR", which sets conf.RunInHour. IsCurrent is
                    // copied too, so conf.IsCurrent becomes false and
                    // SaveServerConfigurationUpdate later writes the values to the database.
                    // SourceID has no case in SetConfiguration and is ignored.
                    foreach (PropertyInfo info in properties)
                    {
                        if (info.GetValue(serverConfig2, null) != null)
                        {
                            string config = info.GetValue(serverConfig2, null).ToString();
                            string switchKey = info.Name.ToUpper();
                            this.SetConfiguration(conf, switchKey, config);
                        }
                    }
                }
                else
                {
                    LogWriter.LogInfomationMsg("Local configuration matches server configuration.", this.Name);
                }
            }
            catch (Exception ex)
            {
                // Any failure leaves conf as the database rows set it: an unreachable service, a
                // bad reply or a refused type. The run then continues with local values, and
                // nothing is saved back unless a row set ISCURRENT to false.
                LogWriter.Log(string.Format("There was a problem checking the config against the remote server.  Running with local configuration.  Error follows: {0}", ex.ToString()), this.Name, EventLogEntryType.Warning);
            }

        }
        

        /// <summary>
        /// Writes the object with its type information to a memory stream and reads it back as
        /// text. The stream is rewound to 0 first, because ReadToEnd would otherwise start at the
        /// end and return an empty string.
        /// </summary>
        protected string Serialise(object deserialisedConfigObject)
        {
            string serialisedConfigObject = null;

            MemoryStream m = new MemoryStream();
            NetDataContractSerializer serializer = new NetDataContractSerializer();
            serializer.WriteObject(m, deserialisedConfigObject);
            using (m)
            {
                m.Position = 0;
                StreamReader reader = new StreamReader(m);
                serialisedConfigObject = reader.ReadToEnd();
            }
            return serialisedConfigObject;
        }
        protected IConfiguration Deserialise(string serialisedConfigObject)
        {
            // The text is turned into UTF-8 bytes before reading, matching Serialise, which reads
            // the stream with StreamReader's default UTF-8 decoding.
            Byte[] data = System.Text.Encoding.UTF8.GetBytes(serialisedConfigObject);
            MemoryStream m = new MemoryStream(data);
            NetDataContractSerializer serializer = new NetDataContractSerializer();
            serializer.Binder = new ConfigurationBinder();
            return (IConfiguration)serializer.ReadObject(m);
        }
        /// <summary>
        /// The configuration service's answer may name only the Configuration type; any other type
        /// it names is refused before it is created.
        /// </summary>
        private class ConfigurationBinder : SerializationBinder
        {
            /// <summary>
            /// Only the full type name is compared and the assembly name is ignored, so a matching
            /// name from any assembly maps to the local Configuration.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                if (typeName == typeof(Configuration).FullName)
                    return typeof(Configuration);
                throw new SerializationException(string.Format("The configuration may not hold the type {0}.", typeName));
            }
        }
        internal void SaveServerConfigurationUpdate(Configuration conf)
        {
            // True here only after CheckConfigurationIsCurrent copied a false IsCurrent from the
            // service, or after a database row set ISCURRENT to false.
            if (conf.IsCurrent == false)
            {
                LogWriter.Log("The server had a more up-to-date configuration.  Attempting to save locally.", this.Name, EventLogEntryType.Information);
                System.Reflection.PropertyInfo[] properties;
                properties = conf.GetType().GetProperties();

                // Writes each non-null property as an upper-cased key with its ToString value, one
                // UpdateConfiguration call per property. SourceID is an int, so it is always
                // written, e.g. key "SOURCEID" with "-1" if it was never set. IsCurrent is written
                // as "False", and null settings are not written.
                foreach (PropertyInfo info in properties)
                {
                    if (info.GetValue(conf, null) != null)
                    {
                        string config = info.GetValue(conf, null).ToString();
                        string switchKey = info.Name.ToUpper();
                        LogWriter.Log(string.Format("SaveServerConfigurationUpdate about to execute for key: {0} and Value {1}", switchKey, config), this.Name, EventLogEntryType.FailureAudit);
                        CommonAccess ca = new CommonAccess();
                        ca.UpdateConfiguration(switchKey, config, sourceIdentifier);
                        LogWriter.Log("New configuration saved without error.", this.Name, EventLogEntryType.FailureAudit);
                    }
                }
            }
            else
            {
                LogWriter.Log("No server configuration updates detected.", 

                    this.Name, EventLogEntryType.Information);
            }
            
        }
        private void SetConfiguration(Configuration conf, string switchKey, string switchValue)

        {
            
            // Keys must already be upper case. Unknown keys, including SOURCEID, match no case and
            // change nothing.
            switch (switchKey)
            {
                case "DRIVE":
                    conf.Drive = switchValue;
                    break;
               case "ACCEPTABLEFREESPACEPERCENTAGE":
                    conf.AcceptableFreeSpacePercentage = switchValue;
                    break;
                case "RUNINHOUR":
                    conf.RunInHour = switchValue;
                    break;
                case "DIRECTORY":
                    conf.Directory = switchValue;
                    break;
                case "URLTOIPPAGE":
                    conf.URLToIPPage = switchValue;
                    break;
                case "SFTPTESTIPADDRESS":
                    conf.SFTPTestIPAddress = switchValue;
                    break;
                case "SFTPTESTPORT":
                    conf.SFTPTestPort = switchValue;
                    break;
                case "ISCURRENT":
                    // bool.Parse accepts "True" or "False" in any letter case and throws
                    // FormatException for anything else, such as "1".
                    conf.IsCurrent = bool.Parse(switchValue);
                    break;
            }
        }
        
        #endregion
        public override void StartController()
        {
            // Configuration is refreshed on every start, before the hour check, so a changed
            // RunInHour takes effect on the same run.
            GetConfiguration();
            // control the run time
            string currentTimeHour = System.DateTime.Now.Hour.ToString().Trim();
            // Pads single-digit hours to two characters so they compare as text against RunInHour,
            // e.g. 9 becomes "9" and then "09"; a RunInHour of "9" would therefore never match.
            if (currentTimeHour.Length == 1)
            {
                currentTimeHour = string.Format("0{0}", currentTimeHour);
            }

            // A RunInHour of "-1" runs the jobs on every start; a null RunInHour never matches, so
            // nothing runs.
            if (currentTimeHour == conf.RunInHour || conf.RunInHour == "-1")
            {
                //run the jobs
                LogDriveMetrics();
                LogVersioning();
                LogEnvironmentMetrics();
                LogDirectoryMetrics(conf.Directory);
                // This directory comes from the RegulatorRecycleBin app setting rather than from
                // conf; a missing key gives null, and LogDirectoryMetrics then logs a warning.
                LogDirectoryMetrics(ConfigurationManager.AppSettings["RegulatorRecycleBin"]);
                LogNetworkmetrics();
                LogDatabaseSize();
            }
        }
        /// <summary>
        /// Logs the current free space on the configured target drive.
        /// </summary>
        internal void LogDriveMetrics()
        {
            
            if (conf.Drive != null)
            {
                // There is no try here: an invalid or unready drive throws from DriveInfo, and the
                // exception leaves StartController before the remaining jobs run.
                DriveInfo driveInfo = new DriveInfo(conf.Drive);
                long freeSpace = driveInfo.AvailableFreeSpace;
                long totalSize = driveInfo.TotalSize;
                double percentageRemaining = ((double)freeSpace / totalSize) * 100;
                // The comparison is strict: with 50 GB free of 200 GB, 25% against "20" logs
                // SuccessAudit, but exactly 20% logs Error. long.Parse throws if
                // AcceptableFreeSpacePercentage is null or not a whole number.
                if (percentageRemaining > long.Parse(conf.AcceptableFreeSpacePercentage))
                {
                    LogWriter.Log(string.Format("** There is {0}% ({1} bytes) free on the TARGET {2} drive.", Math.Round(percentageRemaining,2).ToString(), freeSpace, driveInfo.Name), this.Name, EventLogEntryType.SuccessAudit);
                }
                else
                {
                    LogWriter.Log(string.Format("** There is {0}% ({1} bytes) free on the TARGET {2} drive.", Math.Round(percentageRemaining, 2).ToString(), freeSpace, driveInfo.Name), this.Name, EventLogEntryType.Error);
                }
            }
            else
            {
                LogWriter.Log("Target Drive is null", this.Name, EventLogEntryType.Error);
            }
        }

        internal void LogEnvironmentMetrics()
        {
            LogWriter.Log(string.Format("Machine Name: {0}.", Environment.MachineName), this.Name, EventLogEntryType.SuccessAudit);
            LogWriter.Log(string.Format("Processors: {0}.", Environment.ProcessorCount.ToString()), this.Name, EventLogEntryType.SuccessAudit);
            LogWriter.Log(string.Format("OS Version: {0}.", Environment.OSVersion.ToString()), this.Name, EventLogEntryType.SuccessAudit);
            LogWriter.Log(string.Format("Installed Directory: {0}.", Environment.CurrentDirectory), this.Name, EventLogEntryType.SuccessAudit);
            // Converts the high-resolution timestamp counter into seconds, then splits it into
            // days, hours, minutes, seconds and milliseconds, e.g. 90061.5 seconds gives
            // "0001d:01h:01m:01s:500ms".
            TimeSpan the_uptime = TimeSpan.FromSeconds((double)Stopwatch.GetTimestamp() / Stopwatch.Frequency);
            string displayable_uptime = string.Format("{0:D4}d:{1:D2}h:{2:D2}m:{3:D2}s:{4:D3}ms",
                the_uptime.Days, the_uptime.Hours, the_uptime.Minutes, the_uptime.Seconds, the_uptime.Milliseconds);
            LogWriter.Log(string.Format("The OS was last started: {0} ms ago.", displayable_uptime), this.Name, EventLogEntryType.SuccessAudit);
            LogWriter.Log(string.Format("The user who started the current thread is: {0}.", Environment.UserName), this.Name, EventLogEntryType.SuccessAudit);
            LogWriter.Log(string.Format("The current user is part of the: {0} Domain.", Environment.UserDomainName), this.Name, EventLogEntryType.SuccessAudit);
            LogWriter.Log(string.Format("CLR version: {0}.", Environment.Version.ToString()), this.Name, EventLogEntryType.SuccessAudit);
            string[] drives = Environment.GetLogicalDrives();
            foreach (var drive in drives)
            {
                DriveInfo driveInfo = new DriveInfo(drive);

                // Skips the target drive already reported by LogDriveMetrics, using a prefix match
                // (Drive "C" matches "C:\"). With no Drive configured, every drive is reported.
                // Not-ready drives throw IOException, which is logged as a warning while the loop
                // continues.
                if (conf.Drive == null || driveInfo.Name.StartsWith(conf.Drive) == false)
                {
                    try
                    {
                        long freeSpace = driveInfo.AvailableFreeSpace;
                        long totalSize = driveInfo.TotalSize;
                        double percentageRemaining = ((double)freeSpace / totalSize) * 100;
                        // Uses the same strict threshold as the target drive, but a low non-target
                        // drive is only a Warning.
                        if (percentageRemaining > long.Parse(conf.AcceptableFreeSpacePercentage))
                        {
                            LogWriter.Log(string.Format("There is {0}% free on the {1} drive.", Math.Round(percentageRemaining, 2).ToString(), driveInfo.Name), this.Name, EventLogEntryType.SuccessAudit);
                        }
                        else
                        {
                            LogWriter.Log(string.Format("There is {0}% free on the {1} drive.", Math.Round(percentageRemaining, 2).ToString(), driveInfo.Name), this.Name, EventLogEntryType.Warning);
                        }
						
                    }
                    catch (IOException ex)
                    {
                        LogWriter.Log(string.Format("Drive {0}: {1}", driveInfo.Name, ex.Message), this.Name, EventLogEntryType.Warning);
                    }
                }
            }
            Process cur_process = Process.GetCurrentProcess();
            LogWriter.Log(string.Format("Private Memory Allocated To This Process: {0} bytes.", cur_process.PrivateMemorySize64.ToString()), this.Name, EventLogEntryType.SuccessAudit);
            LogWriter.Log(string.Format("Max Memory Used By This Process: {0} bytes.", cur_process.PeakWorkingSet64.ToString()), this.Name, EventLogEntryType.SuccessAudit);
            if (Environment.Is64BitOperatingSystem)
            {
                LogWriter.Log("OS is 64bit", this.Name, EventLogEntryType.SuccessAudit);
            }
            else
            {
                LogWriter.Log("OS is 32bit", this.Name, EventLogEntryType.SuccessAudit);
            }
        }
        internal void LogVersioning()
        {
            try
            {
                StringBuilder VersioningMetrics = new StringBuilder();

                // Lists every file beside the running assembly; only names ending in ".dll" or
                // ".exe" (case-sensitive) are inspected.
                string assemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string[] filesToProcess = Directory.GetFiles(assemblyFolder);

                foreach (string fileName in filesToProcess)
                {
                    try
                    {
                        String ff = fileName.Replace(assemblyFolder + "\\", "");
                        ff.Trim();

                        if (ff.EndsWith(".dll") || ff.EndsWith(".exe"))
                        {
                            

                            LogWriter.Log("About to load meta data for comparison at the following location: \r\n" + fileName, this.Name, EventLogEntryType.FailureAudit);
                            // Removing the handler before adding it keeps exactly one
                            // subscription, even though this line runs once per file.
                            AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve -= new ResolveEventHandler(CurrentDomain_ReflectionOnlyAssemblyResolve);
                            AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve += new ResolveEventHandler(CurrentDomain_ReflectionOnlyAssemblyResolve);

                            try
                            {
                                // A reflection-only load reads the assembly's identity without
                                // running its code, and its dependencies are resolved through
                                // CurrentDomain_ReflectionOnlyAssemblyResolve. A file that fails
                                // to load adds a line to the summary, and the loop moves on.
                                var thisOne = Assembly.ReflectionOnlyLoadFrom(fileName);
                                VersioningMetrics.Append(string.Format("Assembly: {0}\r\n\r\n", thisOne.ManifestModule.Assembly.ToString()));
                                LogWriter.Log(string.Format("Assembly: {0}\r\n\r\n", thisOne.ManifestModule.Assembly.ToString()), this.Name, EventLogEntryType.Information);
                            }
                            catch (Exception ex)
                            {
                                LogWriter.Log(ex.ToString(), this.Name, EventLogEntryType.Warning);
                                VersioningMetrics.Append("Could not load file or assembly '" + fileName);
                            }
                            
                        }

                    }
                    catch (TypeLoadException ex)
                    {
                        LogWriter.Log(string.Format("Type Load Exception:   {0}", ex.ToString()), this.Name, EventLogEntryType.Warning);
                    }
                }
                LogWriter.Log(string.Format("Full excecutable list follows: {0}", VersioningMetrics.ToString()), this.Name, EventLogEntryType.SuccessAudit);
            }
            catch (Exception ex)
            {
                LogWriter.Log(ex.ToString(), this.Name, EventLogEntryType.Warning);
                // Errors outside the per-file handling, such as failing to list the folder, are
                // logged and rethrown, which ends StartController before the remaining jobs.
                throw;
            }
        }
        internal void LogDirectoryMetrics(string directory)
        {
            try
            {
                if (directory != null)
                {
                    DirectoryInfo dirInfo = new DirectoryInfo(directory);
                    // The logged size from GetDirSize includes all subdirectories, while the file
                    // list below covers only this directory's own files. An access error anywhere
                    // in the tree is caught below and logged as Error.
                    LogWriter.Log(string.Format("Directory: {0}, Size: {1}, LastAccessTime: {2}, LastWriteTime: {3}", dirInfo.Name, GetDirSize(dirInfo), dirInfo.LastAccessTime, dirInfo.LastWriteTime), this.Name, EventLogEntryType.SuccessAudit);
                    FileInfo[] fileNames = dirInfo.GetFiles();
                    LogWriter.Log(string.Format("Directory: {0} has the following number of files: {1}", dirInfo.Name, fileNames.Length.ToString()), this.Name, EventLogEntryType.SuccessAudit);
                    StringBuilder strList = new StringBuilder();
                    foreach (FileInfo file in fileNames)
                    {
                        strList.Append(string.Format("FileName: {0}, FileLength: {1}, LastAccessTime: {2}, LastWriteTime: {3}\r\n", file.Name, file.Length.ToString(), file.LastAccessTime, file.LastWriteTime));
                    }
                    LogWriter.Log(string.Format("File Information for the files in Directory: {0} Follows: \r\n {1}", dirInfo.Name, strList.ToString()), this.Name, EventLogEntryType.SuccessAudit);
                }
                else
                {
                    LogWriter.Log("DIRECTORY configuration was not set in the database.", this.Name, EventLogEntryType.Warning);
                }
            }
            catch (Exception ex)
            {
                LogWriter.Log(ex.ToString(), this.Name, EventLogEntryType.Error);
            }
        }
        internal void LogNetworkmetrics()
        {
            try
            {
                using (WebClient wc = new WebClient())
                {
                    // The first text shaped like an IPv4 address in the page body is logged as the
                    // external address; otherwise the whole body is logged. A null URLToIPPage
                    // makes DownloadString throw, and the catch then skips the remaining network
                    // checks.
                    string external_ip = wc.DownloadString(conf.URLToIPPage);
                    Regex regEx = new Regex("[0-9]{1,3}\\.[0-9]{1,3}\\.[0-9]{1,3}\\.[0-9]{1,3}", RegexOptions.IgnoreCase);
                    Match hasMatch = regEx.Match(external_ip);
                    if (hasMatch.Success)
                    {
                        LogWriter.Log(string.Format("The response from the URL {0} is: {1}", conf.URLToIPPage, hasMatch.Value), this.Name, EventLogEntryType.SuccessAudit);
                    }
                    else
                    {
                        LogWriter.Log(string.Format("No IP forund in from URL {0}. Payload is: {1}", conf.URLToIPPage, external_ip), this.Name, EventLogEntryType.Warning);
                    }
                }
                IPHostEntry host;
                host = Dns.GetHostEntry(Dns.GetHostName());
                foreach (IPAddress ip in host.AddressList)
                {
                    // Link-local IPv6 addresses are skipped; all IPv4 and other IPv6 addresses are
                    // logged.
                    if (ip.IsIPv6LinkLocal==false)
                    {
                        LogWriter.Log(string.Format("IpAddress Associated with the Host: {0}.", ip.ToString()), this.Name, EventLogEntryType.SuccessAudit);
                    }
                }
                // The SFTP test runs only when an address is configured. The port must then parse
                // as an int, or int.Parse throws into the catch below.
                if (conf.SFTPTestIPAddress != null)
                {
                    if (TestSFTPConnectivity())
                    {
                        LogWriter.Log("THERE IS SFTP CONNECTIVITY at this site", this.Name, EventLogEntryType.SuccessAudit);
                    }
                    else
                    {
                        LogWriter.Log("THERE MAY BE PROBLEMS WITH THE SFTP CONNECTIVITY at this site", this.Name, EventLogEntryType.Warning);
                    }
                }
                else
                {
                    LogWriter.Log("No configuration found for SFTP Test - Bypassing the test.", this.Name, EventLogEntryType.Warning);
                }
            }
            catch (Exception ex)
            {
                LogWriter.Log(ex.ToString(), this.Name, EventLogEntryType.Error);
            }
        }
        private bool TestSFTPConnectivity()
        {
            SFTP sftp = new SFTP();
            LogWriter.Log(string.Format("Testing SFTP Connectivity with IPAddress: {0} and Port: {1}", conf.SFTPTestIPAddress, conf.SFTPTestPort), this.Name, EventLogEntryType.Information);
            return sftp.ConnectToServer(conf.SFTPTestIPAddress, int.Parse(conf.SFTPTestPort), this.Name);

        }
        private static Assembly CurrentDomain_ReflectionOnlyAssemblyResolve(object sender, ResolveEventArgs args)
        {
            // Resolves each dependency a reflection-only load asks for by its display name,
            // loading it into the reflection-only context as well.
            return System.Reflection.Assembly.ReflectionOnlyLoad(args.Name);
        }
        
        protected long GetDirSize(DirectoryInfo dir)
        {
            // Sums recursively: the file lengths in this directory plus the total of each
            // subdirectory, e.g. 10 bytes here and a subfolder holding 5 bytes gives 15.
            return dir.GetFiles().Sum(fi => fi.Length) + dir.GetDirectories().Sum(di => GetDirSize(di));
        }

        internal void LogDatabaseSize()
        {
            try
            {
                StringBuilder databaseSize = new StringBuilder();
                databaseSize.Append("FILE_ID, DATABASE NAME, TYPE_DESC, PHYSICAL_NAME, SIZE (MB), MAX_SIZE (MB) \r\n");
                CommonAccess ca = new CommonAccess();
                using (SqlDataReader dr = ca.GetDatabaseSize())
                while (dr.Read())
                {
                    // The header labels these in MB and the raw units are divided by 128, so each
                    // unit is 8 KB and the result is truncated to whole megabytes, e.g. 2560
                    // becomes 20 MB. A max_size of -1 is printed as "Unlimited".
                    databaseSize.Append(string.Format("{0}, {1}, {2}, {3}, {4}, {5} \r\n", dr.GetValue(dr.GetOrdinal("file_id")), dr.GetValue(dr.GetOrdinal("name")), dr.GetValue(dr.GetOrdinal("type_desc")), dr.GetValue(dr.GetOrdinal("physical_name")), (dr.GetInt32(dr.GetOrdinal("size")) / 128).ToString(), dr.GetInt32(dr.GetOrdinal("max_size")) == -1 ? "Unlimited" : (dr.GetInt32(dr.GetOrdinal("max_size")) / 128).ToString()));
                }
                LogWriter.Log(databaseSize.ToString(), this.Name, EventLogEntryType.SuccessAudit);
            }
            catch (Exception ex)
            {
                LogWriter.Log(ex.ToString(), this.Name, EventLogEntryType.Error);
            }

        }

        #endregion
        


       
    }
}
