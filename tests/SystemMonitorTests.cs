/*
 * Tests the SystemMonitor plug-in Controller one method at a time against the shared database and
 * local services. Source creates a source with name and value configuration rows, and Conf exposes
 * the controller's configuration so tests can set its fields directly. HoldConfiguration writes a
 * name=value file for a source under the services folder; the tests treat it as the server's
 * configuration. Results are read back from StandIns.Entries, where each entry is a severity and a
 * message joined by a bar, and from SourceConfiguration rows for values the controller writes
 * back.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Evmeria.Lornelin.IM1.SystemMonitor.Control;
using Evmeria.Lornelin.Service.Regulator;
using Xunit;

namespace Evmeria.Lornelin.Tests
{
    public class SystemMonitorTests
    {
        public SystemMonitorTests() { StandIns.Start(); }

        /// <summary>A source under the sample loader with the given configuration rows.</summary>
        private static int Source(string name, params string[] rows)
        {
            int source = DataTests.NewSource(name);
            // Rows come in name and value pairs, so the loop steps by two; ("Drive", "/",
            // "Directory", "/tmp") gives two rows.
            for (int i = 0; i < rows.Length; i += 2)
                StandIns.Query("INSERT INTO SourceConfiguration VALUES (@n, @v, @s)", new SqlParameter("@n", rows[i]), new SqlParameter("@v", rows[i + 1]), new SqlParameter("@s", source));
            return source;
        }

        private static Configuration Conf(Controller controller)
        {
            // The cast gives the tests typed access to the fields of the controller's
            // configuration.
            return (Configuration)controller.conf;
        }

        private static string Value(int source, string name)
        {
            // Single throws if the source has no row with that name, or more than one.
            return (string)StandIns.Query("SELECT Value FROM SourceConfiguration WHERE SourceID = @s AND Name = @n", new SqlParameter("@s", source), new SqlParameter("@n", name)).Single();
        }

        private static void HoldConfiguration(string sourceName, string text)
        {
            string folder = Path.Combine(StandIns.Services, "configuration", "EDTV2");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, sourceName + ".txt"), text);
        }

        [Fact]
        public void GetConfigurationTakesAndStoresTheServersValues()
        {
            int source = Source("ServerConfigured", "Drive", "/", "Directory", "/tmp", "RunInHour", "-1");
            // The server disagrees on Directory and RunInHour and says nothing about Drive.
            HoldConfiguration("ServerConfigured", "Directory=/var\nRunInHour=07\n");
            Controller controller = new Controller("ServerConfigured", source);
            controller.GetConfiguration();

            // The server's values win and are written back to the database, while Drive, which the
            // server does not name, keeps its local value.
            Assert.Equal("/var", Conf(controller).Directory);
            Assert.Equal("/", Conf(controller).Drive);
            Assert.Equal("/var", Value(source, "Directory"));
            Assert.Equal("07", Value(source, "RunInHour"));
            Assert.Contains("Warning|The Server has a different configuration - this will override the local configuration.", StandIns.Entries("ServerConfigured"));
        }

        private static void GetConfigurationOffline()
        {
            // Runs in a domain whose service address has no listener, so the server check fails;
            // the Directory read is returned through "result".
            Controller controller = new Controller("Offline", (int)AppDomain.CurrentDomain.GetData("input"));
            controller.GetConfiguration();
            AppDomain.CurrentDomain.SetData("result", Conf(controller).Directory);
        }

        [Fact]
        public void GetConfigurationKeepsTheLocalValuesWhenTheServiceAgreesOrIsDown()
        {
            int source = Source("Agreeing", "Directory", "/tmp", "RunInHour", "-1");
            HoldConfiguration("Agreeing", "Directory=/tmp\n");
            Controller controller = new Controller("Agreeing", source);
            controller.GetConfiguration();
            Assert.Equal("/tmp", Conf(controller).Directory);
            // Still two rows, because agreeing values add nothing to the database.
            Assert.Equal(2, StandIns.Query("SELECT Name FROM SourceConfiguration WHERE SourceID = @s", new SqlParameter("@s", source)).Count);
            Assert.Contains("Information|Local configuration matches server configuration.", StandIns.Entries("Agreeing"));
            Assert.Contains("Information|No server configuration updates detected.", StandIns.Entries("Agreeing"));

            int offline = Source("Offline", "Directory", "/srv");
            HoldConfiguration("Offline", "Directory=/var\n");
            // Only the service address changes, to a port where nothing listens.
            string config = StandIns.ConfigWith("configuration-down.config", c => c.Replace("http://127.0.0.1:8742/", "http://127.0.0.1:8749/"));
            Assert.Equal("/srv", StandIns.RunIsolated(config, GetConfigurationOffline, offline));
            Assert.Contains(StandIns.Entries("Offline"), e => e.StartsWith("Warning|There was a problem checking the config against the remote server.  Running with local configuration."));
            // The held file says /var, yet neither the controller nor the database takes it,
            // because the server could not be reached.
            Assert.Equal("/srv", Value(offline, "Directory"));
        }

        /// <summary>Reads the configuration and logs the database size twice each.</summary>
        private static void TwiceOnOneConnection()
        {
            Controller controller = new Controller("OneConnection", (int)AppDomain.CurrentDomain.GetData("input"));
            for (int i = 0; i < 2; i++)
            {
                // Each round opens the database through both methods, so the second round depends
                // on the first one's connections being released.
                controller.GetConfiguration();
                controller.LogDatabaseSize();
            }
        }

        [Fact]
        public void GetConfigurationAndLogDatabaseSizeGiveTheirConnectionBack()
        {
            int source = Source("OneConnection", "Directory", "/tmp");
            // The copied configuration allows a pool of one connection; the run completes only if
            // each call gives its connection back.
            string config = StandIns.ConfigWith("one-connection.config", c => StandIns.Pooled(c, 1));
            StandIns.RunIsolated(config, TwiceOnOneConnection, source);
            // Two size entries show that both rounds ran to the end.
            Assert.Equal(2, StandIns.Entries("OneConnection").Count(e => e.StartsWith("SuccessAudit|FILE_ID, DATABASE NAME")));
        }

        [Fact]
        public void StartControllerRunsTheMetricsOnlyInItsHour()
        {
            // The hour is formatted as HH, and the next hour is taken so that one controller
            // matches and one does not. An AcceptableFreeSpacePercentage of 0 makes any free space
            // acceptable.
            string hour = DateTime.Now.ToString("HH"), other = DateTime.Now.AddHours(1).ToString("HH");
            new Controller("OtherHour", Source("OtherHour", "RunInHour", other, "Drive", "/", "AcceptableFreeSpacePercentage", "0")).StartController();
            new Controller("ThisHour", Source("ThisHour", "RunInHour", hour, "Drive", "/", "AcceptableFreeSpacePercentage", "0")).StartController();
            Assert.DoesNotContain(StandIns.Entries("OtherHour"), e => e.Contains("free on the TARGET"));
            Assert.Contains(StandIns.Entries("ThisHour"), e => e.Contains("free on the TARGET"));
            Assert.Contains(StandIns.Entries("ThisHour"), e => e.StartsWith("SuccessAudit|FILE_ID, DATABASE NAME"));
        }

        [Fact]
        public void LogDriveMetricsComparesFreeSpaceWithTheThreshold()
        {
            // Source id 0 is enough here, because this method works from the configuration fields
            // the test sets below.
            Controller controller = new Controller("DriveMetrics", 0);
            // The first call runs with no Drive set and logs an error.
            controller.LogDriveMetrics();
            Conf(controller).Drive = "/";
            Conf(controller).AcceptableFreeSpacePercentage = "0";
            controller.LogDriveMetrics();
            Conf(controller).AcceptableFreeSpacePercentage = "100";
            controller.LogDriveMetrics();
            // Percentages and byte counts vary by machine, so they are replaced with N. With a
            // threshold of 100 the same free space is reported as an Error instead of a
            // SuccessAudit.
            string[] entries = StandIns.Entries("DriveMetrics").Select(e => Regex.Replace(e, "[0-9.]+% \\([0-9]+", "N% (N")).ToArray();
            Assert.Equal(new[] { "Error|Target Drive is null", "SuccessAudit|** There is N% (N bytes) free on the TARGET / drive.", "Error|** There is N% (N bytes) free on the TARGET / drive." }, entries);
        }

        [Fact]
        public void LogVersioningListsTheAssembliesInThePluginsFolder()
        {
            new Controller("Versioning", 0).LogVersioning();
            // The versioning list is one entry, and it names both the plug-in and the regulator
            // assemblies with their versions.
            string list = StandIns.Entries("Versioning").Single(e => e.StartsWith("SuccessAudit|Full excecutable list follows: "));
            Assert.Contains("Assembly: Evmeria.Lornelin.IM1.SystemMonitor.Control, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null", list);
            Assert.Contains("Assembly: Evmeria.Lornelin.Service.Regulator, Version=1.0.0.0", list);
        }

        [Fact]
        public void LogEnvironmentMetricsLogsTheMachine()
        {
            Controller controller = new Controller("Environment", 0);
            Conf(controller).Drive = "/none";
            Conf(controller).AcceptableFreeSpacePercentage = "0";
            controller.LogEnvironmentMetrics();
            var entries = StandIns.Entries("Environment");
            Assert.Contains("SuccessAudit|Machine Name: " + Environment.MachineName + ".", entries);
            Assert.Contains("SuccessAudit|Processors: " + Environment.ProcessorCount + ".", entries);
            Assert.Contains("SuccessAudit|The user who started the current thread is: " + Environment.UserName + ".", entries);
            Assert.Contains(entries, e => e.StartsWith("SuccessAudit|The OS was last started: "));
            Assert.Contains(entries, e => e.StartsWith("SuccessAudit|There is ") && e.EndsWith("% free on the / drive."));
            Assert.Contains(entries, e => e.StartsWith("SuccessAudit|Private Memory Allocated To This Process: "));
        }

        [Fact]
        public void LogDirectoryMetricsLogsSizeAndFilesOrWarnsWhenUnset()
        {
            string folder = Path.Combine(StandIns.Work, "metrics");
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            // Three bytes at the top and five in a subfolder. The size of 8 includes files in
            // subfolders, while the file count of 1 and the file listing cover only the top level.
            File.WriteAllText(Path.Combine(folder, "a.txt"), "abc");
            File.WriteAllText(Path.Combine(folder, "sub", "b.txt"), "defgh");
            Controller controller = new Controller("DirectoryMetrics", 0);
            controller.LogDirectoryMetrics(folder);
            // A null directory produces the warning that ends the entries.
            controller.LogDirectoryMetrics(null);
            var entries = StandIns.Entries("DirectoryMetrics");
            Assert.Contains(entries, e => e.StartsWith("SuccessAudit|Directory: metrics, Size: 8, "));
            Assert.Contains("SuccessAudit|Directory: metrics has the following number of files: 1", entries);
            Assert.Contains(entries, e => e.Contains("FileName: a.txt, FileLength: 3, "));
            Assert.Equal("Warning|DIRECTORY configuration was not set in the database.", entries.Last());
        }

        [Fact]
        public void LogNetworkmetricsReadsTheIpPageAndTestsSftp()
        {
            Controller controller = new Controller("Network", 0);
            // The IP page and the SFTP test point at local listeners on ports 8743 and 8744.
            Conf(controller).URLToIPPage = "http://127.0.0.1:8743/";
            Conf(controller).SFTPTestIPAddress = "127.0.0.1";
            Conf(controller).SFTPTestPort = "8744";
            controller.LogNetworkmetrics();
            var entries = StandIns.Entries("Network");
            Assert.Contains("SuccessAudit|The response from the URL http://127.0.0.1:8743/ is: 127.0.0.1", entries);
            Assert.Contains(entries, e => e.StartsWith("SuccessAudit|IpAddress Associated with the Host: "));
            Assert.Contains("SuccessAudit|THERE IS SFTP CONNECTIVITY at this site", entries);
            string received = Path.Combine(StandIns.Services, "sftp", "received.txt");
            // The listener records what it received, and the wait ends once the session has sent
            // QUIT.
            Assert.True(StandIns.WaitFor(() => File.Exists(received) && File.ReadAllText(received).Contains("QUIT")));

            string page = Path.Combine(StandIns.Work, "no-address.html");
            File.WriteAllText(page, "no address here");
            Controller unset = new Controller("NetworkUnset", 0);
            // A file URL to a page with no address gives the no-IP warning; this controller has no
            // SFTP settings, so the SFTP test is bypassed last.
            Conf(unset).URLToIPPage = "file://" + page;
            unset.LogNetworkmetrics();
            entries = StandIns.Entries("NetworkUnset");
            Assert.Contains("Warning|No IP forund in from URL file://" + page + ". Payload is: no address here", entries);
            Assert.Equal("Warning|No configuration found for SFTP Test - Bypassing the test.", entries.Last());
        }

        [Fact]
        public void LogDatabaseSizeLogsTheDatabaseFileInMegabytes()
        {
            new Controller("DatabaseSize", 0).LogDatabaseSize();
            // Expected megabytes: the file length is rounded up to 8192-byte pages and divided by
            // 128 pages per megabyte with integer division; 1,100,000 bytes gives 135 pages, which
            // is 1.
            int size = (int)((new FileInfo(StandIns.Work + "/EDTV2.sqlite").Length + 8191) / 8192);
            Assert.Contains("SuccessAudit|FILE_ID, DATABASE NAME, TYPE_DESC, PHYSICAL_NAME, SIZE (MB), MAX_SIZE (MB) \r\n1, EDTV2, ROWS, " + StandIns.Work + "/EDTV2.sqlite, " + size / 128 + ", Unlimited \r\n", StandIns.Entries("DatabaseSize"));
        }

        [Fact]
        public void AssManagerLoadsThePluginInItsOwnDomainAndRemovesTheShadowCopy()
        {
            int source = Source("Loaded", "RunInHour", "99");
            // Loads and starts the plug-in for the new source; RunInHour 99 keeps its metrics from
            // running.
            new AssManager().Load(new LoaderMetadata(source, "Loaded", "Evmeria.Lornelin.IM1.SystemMonitor.Control", "Controller", 1));
            Assert.Contains(StandIns.Entries("Evmeria.Lornelin.Service.Regulator.AssManager"), e => e.StartsWith("Information|StartController() called for 'Evmeria.Lornelin.IM1.SystemMonitor.Control.dll' Controller for Control Source: Loaded"));
            Assert.Contains("Information|Getting configuration details:\r\n.Control.Controller: Loaded \r\nSourceID: " + source, StandIns.Entries("Loaded"));
            // The shadow copy folder for the source is already gone when Load returns.
            Assert.False(Directory.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "__shadowCacheLoaded")));
        }
    }
}
