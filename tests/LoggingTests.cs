/*
 * Checks the logging service end to end: each test writes through LogWriter, LogWriterV1_1 or a
 * writer class, then looks for the entry in the log file, the Log table, the event log and the
 * remote service. The helpers in the middle of the class turn each of those four sinks into a list
 * of messages filtered by a fresh GUID marker. Entries left by earlier tests or runs therefore
 * never match. Code that needs another configuration runs in an isolated domain through
 * StandIns.RunIsolated, which passes values in through the domain data slot "input" and back
 * through "result".
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Evmeria.Lornelin.Service.Logging;
using Evmeria.Lornelin.Service.Logging.ServiceReference1;
using EventLogEntryType = Evmeria.Lornelin.Service.Logging.EventLogEntryType;
using Xunit;

namespace Evmeria.Lornelin.Tests
{
    public class LoggingTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test method, so StandIns.Start runs before each
        /// test.
        /// </summary>
        public LoggingTests() { StandIns.Start(); }

        /// <summary>
        /// The order here is the order the expected strings list the names in, because the Where in
        /// PassingTypes keeps it; reordering the array changes every joined result.
        /// </summary>
        private static readonly EventLogEntryType[] Types =
            { EventLogEntryType.Error, EventLogEntryType.SuccessAudit, EventLogEntryType.Warning, EventLogEntryType.Information, EventLogEntryType.Result };

        /// <summary>
        /// Exposes the protected WriteLevelCheck of BaseLogWriter to the tests; Write is left empty
        /// because only the level check is probed.
        /// </summary>
        private class ProbeWriter : BaseLogWriter
        {
            public override void Write() { }
            public bool Passes(EventLogEntryType type) { return WriteLevelCheck(type); }
        }

        /// <summary>
        /// Runs inside the isolated domain and sends back the names of the passing types, joined by
        /// commas, through the "result" slot, since only data crosses the domain boundary; when
        /// nothing passes the string is empty.
        /// </summary>
        private static void PassingTypes()
        {
            ProbeWriter writer = new ProbeWriter();
            AppDomain.CurrentDomain.SetData("result", string.Join(",", Types.Where(writer.Passes)));
        }

        [Fact]
        public void WriteLevelCheckLetsThroughMoreTypesAtEachLogSwitchLevel()
        {
            // The index is the LogSwitch value. Error and SuccessAudit pass together from level 1,
            // and each higher level adds one more type in the order of Types, so at level 4 all
            // five pass.
            string[] expected = { "", "Error,SuccessAudit", "Error,SuccessAudit,Warning", "Error,SuccessAudit,Warning,Information", "Error,SuccessAudit,Warning,Information,Result" };
            for (int level = 0; level <= 4; level++)
            {
                // Each level gets its own configuration file, because the switch value is read
                // from the configuration of the domain where the check runs.
                string config = Path.Combine(StandIns.Work, "level" + level + ".config");
                File.WriteAllText(config, "<configuration><system.diagnostics><switches><add name=\"LogSwitch\" value=\"" + level + "\"/></switches></system.diagnostics></configuration>");
                Assert.Equal(expected[level], StandIns.RunIsolated(config, PassingTypes));
            }
        }

        [Fact]
        public void FileLogWriterCreatesTheFolderAndWritesNothingWhenOff()
        {
            // A fresh folder name proves that the writer creates missing folders, rather than
            // finding one left by an earlier run.
            string folder = Path.Combine(StandIns.Work, "new-" + Guid.NewGuid().ToString("N"));
            LoggingConfig config = new LoggingConfig { EnableFileLogging = true, LogFile = Path.Combine(folder, "file.log") };
            new FileLogWriter("disk is full", "FileTest", EventLogEntryType.Error, config).Write();
            string text = File.ReadAllText(config.LogFile);
            // The record puts each heading on its own line and a tab before each value, and a line
            // of dashes closes it.
            Assert.Contains("SEVERITY:\r\n\tError\r\nSOURCE: \r\n\tFileTest\r\nMESSAGE:\r\n\tdisk is full\r\n<-------------------------->", text);

            // With file logging off the writer must not even create the folder, so the check is on
            // the folder and not on the file.
            config.EnableFileLogging = false;
            config.LogFile = Path.Combine(folder, "off", "file.log");
            new FileLogWriter("not written", "FileTest", EventLogEntryType.Error, config).Write();
            Assert.False(Directory.Exists(Path.Combine(folder, "off")));

            // A bare file name is made in the current folder.
            config.EnableFileLogging = true;
            config.LogFile = "bare-" + Guid.NewGuid().ToString("N") + ".log";
            new FileLogWriter("bare name", "FileTest", EventLogEntryType.Error, config).Write();
            Assert.Contains("MESSAGE:\r\n\tbare name", File.ReadAllText(config.LogFile));
            // The bare file lands outside the work folder, so the test removes it itself.
            File.Delete(config.LogFile);
        }

        /// <summary>
        /// Undoes the payload encoding that the result test expects: Base64 text becomes bytes,
        /// which are gunzipped and read as UTF-8 so non-ASCII characters come back intact.
        /// </summary>
        private static string Decompress(string payload)
        {
            using (GZipStream gz = new GZipStream(new MemoryStream(Convert.FromBase64String(payload)), CompressionMode.Decompress))
            using (StreamReader reader = new StreamReader(gz, Encoding.UTF8))
                return reader.ReadToEnd();
        }

        [Fact]
        public void LogResultStoresACompressedPayloadThatDecompressesToTheText()
        {
            string guid = Guid.NewGuid().ToString();
            // Five hundred repeated characters plus accented letters give compressible text and
            // check that the round trip keeps UTF-8 characters.
            string text = "<result>" + new string('x', 500) + " ünïcode</result>";
            int? id = null;
            // id starts null, so a value afterwards shows that the remote service returned an
            // entry id.
            LogWriterV1_1.LogResult(text, "ResultController", guid, "ResultTest", ref id);

            // The file record for a result holds the encoded payload rather than the text, so the
            // group captures the one run of non-space characters after MESSAGE. This writer puts a
            // space after each tab.
            Match file = Regex.Match(StandIns.ReadLog(), "TRANSACTIONGUID: " + guid + "\r\nSOURCE: \r\n\t ResultTest\r\nMESSAGE:\r\n\t (\\S+)\r\n");
            Assert.True(file.Success);
            Assert.Equal(text, Decompress(file.Groups[1].Value));
            Assert.NotNull(id);
            // The remote entry stores the same encoded payload as the file, and its MsgTpe field
            // reads Result.
            Assert.Equal(file.Groups[1].Value, Remote(id, "Message"));
            Assert.Equal("Result", Remote(id, "MsgTpe"));
        }
        private const string EventLogName = "EvmeriaTests";

        /// <summary>
        /// Mono's local event log cannot set an overflow policy, so the write that creates the log
        /// ends in EventLogWriter's catch; this first write makes the log for the later ones.
        /// </summary>
        private static void CreateEventLog()
        {
            LogWriter.LogLocal("creates the event log", "LoggingTests", EventLogEntryType.Information);
        }

        private static List<string> DatabaseRows(string marker)
        {
            // Wrapping the marker in percent signs makes LIKE match it anywhere in the message, as
            // in "args <guid> 42".
            return StandIns.Query("SELECT Message FROM Log WHERE Message LIKE @m", new SqlParameter("@m", "%" + marker + "%")).Cast<string>().ToList();
        }

        private static List<string> RemoteWith(string marker)
        {
            // An entry without a Message element becomes an empty string, so Contains never runs
            // on null.
            return StandIns.RemoteEntries().Select(e => (string)e.Element("Message") ?? "").Where(m => m.Contains(marker)).ToList();
        }

        private static string Remote(int? id, string field)
        {
            // The explicit string conversion of XElement yields null when the entry has no element
            // of that name.
            return (string)StandIns.RemoteEntry(id).Element(field);
        }

        private static List<string> EventMessages(string source, string marker)
        {
            // EventLogReader applies the source filter itself; the reader test shows that it
            // ignores case.
            return new EventLogReader(source, ".", EventLogName).Read().Select(e => e.Message).Where(m => m.Contains(marker)).ToList();
        }

        [Fact]
        public void LogWriterLogReachesFileEventLogDatabaseAndRemoteService()
        {
            // Ensures the event log exists before the writes below, so none of them is the write
            // that creates it.
            CreateEventLog();
            string m = Guid.NewGuid().ToString();
            int? id = null;
            LogWriter.Log("plain " + m, "AllWriters", EventLogEntryType.Warning);
            LogWriter.Log("ref " + m, "AllWriters", EventLogEntryType.Warning, ref id);
            // The format overload fills the placeholders from the trailing arguments, so the
            // stored text is "args <guid> 42".
            LogWriter.Log("args {0} {1}", "AllWriters", EventLogEntryType.Warning, m, 42);
            LogWriter.LogInfomationMsg("info " + m, "AllWriters");

            string[] expected = { "plain " + m, "ref " + m, "args " + m + " 42", "info " + m };
            // ReadLog is read once per expected text; each of the four messages must appear as a
            // record of its own.
            foreach (string text in expected) Assert.Contains("MESSAGE:\r\n\t" + text + "\r\n", StandIns.ReadLog());
            // Both sides are sorted because the order in which entries arrive is not checked;
            // equality also proves that no extra entry carries the marker.
            Assert.Equal(expected.OrderBy(t => t), DatabaseRows(m).OrderBy(t => t));
            Assert.Equal(expected.OrderBy(t => t), EventMessages("AllWriters", m).OrderBy(t => t));
            Assert.Equal(expected.OrderBy(t => t), RemoteWith(m).OrderBy(t => t));
            Assert.Equal("ref " + m, Remote(id, "Message"));
            // No application code is passed to this overload, so the value on the remote entry
            // comes from the domain's configuration.
            Assert.Equal("Tests", Remote(id, "ApplicationCode"));
        }

        /// <summary>Logs through a LoggingConfig in a domain whose configuration has no app settings.</summary>
        private static void LogWithLoggingConfig()
        {
            // The marker arrives through the "input" slot that RunIsolated sets.
            string m = (string)AppDomain.CurrentDomain.GetData("input");
            LoggingConfig config = new LoggingConfig
            {
                EnableFileLogging = true, LogFile = StandIns.Work + "/logconfig.log",
                EnableEventLogging = true, EventLogName = EventLogName,
                AllowDatabaseTracking = true, DBConnection = "Server=127.0.0.1,14331;Database=EDTV2;User ID=sa;Password=StandIn1;Encrypt=false;",
                EnableRemoteLogging = true, DatabaseName = "EDTV2", ApplicationCode = "ConfigApp"
            };
            int? id = null;
            // Both overloads take a LoggingConfig, and the domain has no app settings, so all four
            // writers must work from the config object alone.
            LogWriter.Log("config {0}", "ConfigWriters", EventLogEntryType.Error, config, ref id, m);
            LogWriterV1_1.Log("v1_1 {0}", "ConfigController", "config-guid", "ConfigWriters", EventLogEntryType.Error, config, m);
            // The remote id goes back through "result" as a boxed int or null.
            AppDomain.CurrentDomain.SetData("result", id);
        }

        /// <summary>Logs through a LoggingConfig with remote logging off, in a domain with no service endpoints either.</summary>
        private static void LogWithRemoteLoggingOff()
        {
            LoggingConfig config = new LoggingConfig { EnableFileLogging = true, LogFile = StandIns.Work + "/remote-off.log" };
            // Remote logging is off, so this write needs no service endpoint, and this domain has
            // none.
            LogWriter.Log("remote off {0}", "RemoteOff", EventLogEntryType.Error, config, AppDomain.CurrentDomain.GetData("input"));
        }

        [Fact]
        public void LoggingConfigReplacesTheAppSettingsForAllFourWriters()
        {
            CreateEventLog();
            string m = Guid.NewGuid().ToString();
            // The non-greedy Singleline pattern removes the whole appSettings block, line breaks
            // included, so only the LoggingConfig values remain.
            string config = StandIns.ConfigWith("no-app-settings.config", c => Regex.Replace(c, "<appSettings>.*?</appSettings>", "", RegexOptions.Singleline));
            int? id = (int?)StandIns.RunIsolated(config, LogWithLoggingConfig, m);

            string[] expected = { "config " + m, "v1_1 " + m };
            string file = File.ReadAllText(StandIns.Work + "/logconfig.log");
            Assert.Contains("MESSAGE:\r\n\tconfig " + m, file);
            // The V1_1 writer puts a space after the tab, which is why this check differs from the
            // one above.
            Assert.Contains("MESSAGE:\r\n\t v1_1 " + m, file);
            Assert.Equal(expected, DatabaseRows(m).OrderBy(t => t));
            // One event entry from each of the two calls reaches the event log under the source
            // they pass.
            Assert.Equal(2, EventMessages("ConfigWriters", m).Count);
            Assert.Equal(expected, RemoteWith(m).OrderBy(t => t));
            Assert.Equal("config " + m, Remote(id, "Message"));
            Assert.Equal("ConfigApp", Remote(id, "ApplicationCode"));

            // Also strips the service model block, leaving the domain with no endpoints at all.
            config = StandIns.ConfigWith("no-settings.config", c => Regex.Replace(c, "<appSettings>.*?</appSettings>|<system.serviceModel>.*?</system.serviceModel>", "", RegexOptions.Singleline));
            StandIns.RunIsolated(config, LogWithRemoteLoggingOff, m);
            Assert.Contains("MESSAGE:\r\n\tremote off " + m, File.ReadAllText(StandIns.Work + "/remote-off.log"));
        }

        [Fact]
        public void LogLocalReachesAllButTheRemoteService()
        {
            CreateEventLog();
            string m = Guid.NewGuid().ToString();
            LogWriter.LogLocal("local " + m, "LocalWriters", EventLogEntryType.Error);
            Assert.Contains("MESSAGE:\r\n\tlocal " + m, StandIns.ReadLog());
            // LogLocal reaches the file, the database and the event log once each, and never the
            // remote service.
            Assert.Single(DatabaseRows(m));
            Assert.Single(EventMessages("LocalWriters", m));
            Assert.Empty(RemoteWith(m));
        }

        [Fact]
        public void LogRemoteAndLogRemoteMessageReachOnlyTheRemoteService()
        {
            string m = Guid.NewGuid().ToString();
            int? id = null, messageId = null;
            // Both calls fill their ref ids. LogRemoteMessage names its own database, application
            // code and message type, which show up on the remote entry.
            LogWriter.LogRemote("remote " + m, "RemoteOnly", EventLogEntryType.Error, ref id);
            LogWriter.LogRemoteMessage("EDTV2", "OtherApp", "message " + m, "RemoteOnly", MessageType.Started, ref messageId);

            Assert.Equal("remote " + m, Remote(id, "Message"));
            Assert.Equal("Error", Remote(id, "MsgTpe"));
            Assert.Equal("message " + m, Remote(messageId, "Message"));
            Assert.Equal("OtherApp", Remote(messageId, "ApplicationCode"));
            Assert.Equal("Started", Remote(messageId, "MsgTpe"));
            // Neither remote-only call touches the log file or the database.
            Assert.DoesNotContain(m, StandIns.ReadLog());
            Assert.Empty(DatabaseRows(m));
        }

        [Fact]
        public void LogWriterV1_1CarriesControllerAndTransactionToEachWriter()
        {
            CreateEventLog();
            string m = Guid.NewGuid().ToString(), guid = Guid.NewGuid().ToString();
            int? id = null, remoteId = null, messageId = null;
            // All four calls share one controller name and transaction GUID, so every sink can be
            // searched by that GUID.
            LogWriterV1_1.Log("log " + m, "V11Controller", guid, "V11Source", EventLogEntryType.Warning, ref id);
            LogWriterV1_1.LogLocal("local " + m, "V11Controller", guid, "V11Source", EventLogEntryType.Warning);
            LogWriterV1_1.LogRemote("remote " + m, "V11Controller", guid, "V11Source", EventLogEntryType.Warning, ref remoteId);
            LogWriterV1_1.LogRemoteMessage("EDTV2", "V11App", "message " + m, "V11Controller", guid, "V11Source", MessageType.Completed, ref messageId);

            string file = StandIns.ReadLog();
            foreach (string text in new[] { "log ", "local " })
                Assert.Contains("CONTROLLER: \r\n\t V11Controller\r\nTRANSACTIONGUID: " + guid + "\r\nSOURCE: \r\n\t V11Source\r\nMESSAGE:\r\n\t " + text + m, file);
            // Only Log and LogLocal write to the database, so exactly two rows carry the GUID,
            // each with the controller name.
            Assert.Equal(new object[] { "V11Controller", "V11Controller" }, StandIns.Query("SELECT Controller FROM Log WHERE TransactionGuid = @g", new SqlParameter("@g", guid)));
            // The V1_1 event entries put the transaction GUID ahead of the message, and this
            // prefix matches both of them.
            Assert.Equal(2, EventMessages("V11Source", "TransactionGUID " + guid + ", Message: ").Count);
            foreach (int? entry in new[] { id, remoteId, messageId })
            {
                Assert.Equal("V11Controller", Remote(entry, "Controller"));
                Assert.Equal(guid, Remote(entry, "TransactionGUID"));
            }
            Assert.Equal("V11App", Remote(messageId, "ApplicationCode"));
            // Log, LogRemote and LogRemoteMessage reach the remote service and LogLocal does not,
            // which makes three.
            Assert.Equal(3, RemoteWith(m).Count);
        }

        [Fact]
        public void EventLogReaderReadsAllEntriesOrOneSourceAndEventLogRemoverDeletesTheLog()
        {
            CreateEventLog();
            string m = Guid.NewGuid().ToString();
            LogWriter.LogLocal("first " + m, "ReaderOne", EventLogEntryType.Error);
            LogWriter.LogLocal("second " + m, "ReaderTwo", EventLogEntryType.Error);
            // An empty source reads every entry in the log; the marker keeps only this test's two.
            List<EventLogEntry> all = new EventLogReader("", ".", EventLogName).Read().Where(e => e.Message.Contains(m)).ToList();
            Assert.Equal(new[] { "ReaderOne", "ReaderTwo" }, all.Select(e => e.Source).OrderBy(s => s));
            // The lower-case source still finds ReaderTwo's entry, showing that the source filter
            // ignores case.
            Assert.Equal(new[] { "second " + m }, EventMessages("readertwo", m));

            // A separate log is created and removed, so the shared test log stays in place.
            EventLog.CreateEventSource("RemoverTests", "RemovalTests");
            Assert.True(EventLog.Exists("RemovalTests"));
            new EventLogRemover("RemovalTests", ".").Remove();
            Assert.False(EventLog.Exists("RemovalTests"));
        }

        private static void LogToAServiceThatIsDown()
        {
            // Nothing answers at this endpoint, so the remote write fails; file logging is on so
            // the failure has somewhere to be recorded.
            LoggingConfig config = new LoggingConfig { EnableRemoteLogging = true, DatabaseName = "EDTV2", ApplicationCode = "Down", WebServiceEndpointUrl = "http://127.0.0.1:8749/", EnableFileLogging = true, LogFile = StandIns.Work + "/remote-down.log" };
            // id starts at 5, so a null result proves that the failed call reset it.
            int? id = 5;
            LogWriter.LogRemote("remote down {0}", "DownSource", EventLogEntryType.Error, config, ref id, AppDomain.CurrentDomain.GetData("input"));
            AppDomain.CurrentDomain.SetData("result", id);
        }

        [Fact]
        public void ErrorPathsARemoteServiceThatIsDownAndABadFormatString()
        {
            string m = Guid.NewGuid().ToString();
            // The domain reuses the current configuration file; only the LoggingConfig points at
            // the dead endpoint.
            Assert.Null(StandIns.RunIsolated(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, LogToAServiceThatIsDown, m));
            Assert.Contains("Unable to remote log: System.ServiceModel.EndpointNotFoundException", File.ReadAllText(StandIns.Work + "/remote-down.log"));
            Assert.Empty(RemoteWith(m));

            // Placeholder {2} with only two arguments throws FormatException, and the two checks
            // after it show that nothing was written before the throw.
            Assert.Throws<FormatException>(() => LogWriter.Log("bad {2} " + m, "BadFormat", EventLogEntryType.Error, 1, 2));
            Assert.DoesNotContain(m, StandIns.ReadLog());
            Assert.Empty(DatabaseRows(m));
        }
    }
}
