using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace Evmeria.Lornelin.Tests
{
    /// <summary>
    /// Starts the stand-ins of stubs/ once for the whole run, on the ports that App.config names,
    /// with fresh data under Work.
    /// </summary>
    internal static class StandIns
    {
        public const string Work = "/tmp/evmeria-tests";
        public const string LogFile = Work + "/tests.log";
        public const string Services = Work + "/services";
        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
        private static readonly List<Process> processes = new List<Process>();

        static StandIns()
        {
            if (Directory.Exists(Work)) Directory.Delete(Work, true);
            Directory.CreateDirectory(Work);
            string sql = Path.Combine(Root, "Evmeria.Lornelin.Service.CommonData", "sql");
            Launch("SqlServer/bin/Debug/net10.0/SqlServerStandIn.dll", string.Format("14331 {0}/EDTV2.sqlite {1}/EDTV2.sql {1}/SampleData.sql", Work, sql));
            Launch("Services/bin/Debug/net10.0/ServicesStandIn.dll", Services + " 8741 8742 8743 8744");
            AppDomain.CurrentDomain.DomainUnload += (s, e) => Stop();
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Stop();
        }

        /// <summary>Called by every test class; the static constructor does the work once.</summary>
        public static void Start() { }

        private static string FindRoot(string dir)
        {
            while (!File.Exists(Path.Combine(dir, "Evmeria.Lornelin.sln"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        private static void Launch(string dll, string args)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet", Path.Combine(Root, "stubs", dll) + " " + args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true
            };
            Process p = Process.Start(info);
            processes.Add(p);
            string line;
            while ((line = p.StandardOutput.ReadLine()) != null && !line.StartsWith("listening")) { }
            if (line == null) throw new InvalidOperationException(dll + " did not start: " + p.StandardError.ReadToEnd());
        }

        private static void Stop()
        {
            foreach (Process p in processes) { try { p.Kill(); } catch (Exception) { } }
            processes.Clear();
        }

        /// <summary>Runs SQL against the SQL Server stand-in and returns the first column of every row.</summary>
        public static List<object> Query(string sql, params SqlParameter[] parameters)
        {
            List<object> values = new List<object>();
            using (SqlConnection conn = new SqlConnection(System.Configuration.ConfigurationManager.AppSettings["DBConnection"]))
            using (SqlCommand cmd = new SqlCommand(sql, conn))
            {
                cmd.Parameters.AddRange(parameters);
                conn.Open();
                using (SqlDataReader r = cmd.ExecuteReader())
                    while (r.Read()) values.Add(r.IsDBNull(0) ? null : r.GetValue(0));
            }
            return values;
        }

        public static string ReadLog()
        {
            if (!File.Exists(LogFile)) return string.Empty;
            // Shares writing, so the writers can go on appending while a test reads.
            using (StreamReader reader = new StreamReader(new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd();
        }

        /// <summary>The log file's entries from one source, each as "Severity|message".</summary>
        public static List<string> Entries(string source)
        {
            string pattern = "SEVERITY:\r\n\t(\\w+)\r\nSOURCE: \r\n\t" + Regex.Escape(source) + "\r\nMESSAGE:\r\n\t(.*?)\r\n<-------------------------->";
            return Regex.Matches(ReadLog(), pattern, RegexOptions.Singleline)
                .Cast<Match>().Select(m => m.Groups[1].Value + "|" + m.Groups[2].Value).ToList();
        }

        /// <summary>The entries the logging stand-in stored for EDTV2, by number.</summary>
        public static XElement RemoteEntry(int? id)
        {
            return XElement.Load(Path.Combine(Services, "logging", "EDTV2", id + ".xml"));
        }

        public static List<XElement> RemoteEntries()
        {
            string dir = Path.Combine(Services, "logging", "EDTV2");
            if (!Directory.Exists(dir)) return new List<XElement>();
            return Directory.GetFiles(dir, "*.xml").Select(f => XElement.Load(f)).ToList();
        }

        /// <summary>Writes this run's configuration, changed by change, to Work/name and returns its path.</summary>
        public static string ConfigWith(string name, Func<string, string> change)
        {
            string file = Path.Combine(Work, name);
            File.WriteAllText(file, change(File.ReadAllText(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile)));
            return file;
        }

        /// <summary>
        /// A configuration's text with at most size pooled database connections, each waited for two
        /// seconds, and no database logging, which would take connections from the same pool.
        /// </summary>
        public static string Pooled(string config, int size)
        {
            return config.Replace("Encrypt=false;\"", "Encrypt=false;Max Pool Size=" + size + ";Connect Timeout=2;\"")
                .Replace("key=\"AllowDatabaseTracking\" value=\"true\"", "key=\"AllowDatabaseTracking\" value=\"false\"");
        }

        /// <summary>
        /// Runs body (a static method) in a new domain that reads configFile, with input under
        /// "input"; returns what body stored under "result". Bodies must not touch StandIns' statics.
        /// </summary>
        public static object RunIsolated(string configFile, CrossAppDomainDelegate body, object input = null)
        {
            AppDomain domain = Domain(configFile);
            domain.SetData("input", input);
            domain.DoCallBack(body);
            return domain.GetData("result");
        }

        /// <summary>
        /// A domain that reads configFile. It is left loaded: Mono 6.8 can abort the whole process
        /// when a domain is unloaded while socket callbacks of its own are still being dispatched.
        /// </summary>
        public static AppDomain Domain(string configFile)
        {
            AppDomainSetup setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = configFile };
            return AppDomain.CreateDomain(Path.GetFileNameWithoutExtension(configFile), null, setup);
        }

        /// <summary>Waits up to ninety seconds for a condition that another thread or process makes true.</summary>
        public static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 900 && !condition(); i++) Thread.Sleep(100);
            return condition();
        }
    }
}
