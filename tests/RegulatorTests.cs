/*
 * Drives the regulator service as its host would: each test starts, ticks or stops an AS2Regulator
 * inside a domain built from a copy of the test configuration, then reads the shared log to see
 * what happened. StoppableRegulator and CallPrivate reach the protected and private members. The
 * running regulator is kept in the domain data slot "regulator", so StopRegulator and MasterTick
 * called later in the same domain find it. "Finished" counts are taken before a run so that only
 * new runs count, and tests that start controllers wait until every started controller has
 * finished.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using Evmeria.Lornelin.Service.Regulator;
using Xunit;

namespace Evmeria.Lornelin.Tests
{
    public class RegulatorTests
    {
        public RegulatorTests() { StandIns.Start(); }

        /// <summary>OnStop is protected; mono-service calls it on SIGTERM.</summary>
        private class StoppableRegulator : AS2Regulator
        {
            public void CallOnStop() { OnStop(); }
        }

        private static void CallPrivate(AS2Regulator regulator, string method, params object[] args)
        {
            // The method is looked up on AS2Regulator itself, so this also works on a
            // StoppableRegulator; a name that does not exist makes GetMethod return null, and the
            // Invoke then throws.
            typeof(AS2Regulator).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(regulator, args);
        }

        private static int Count(string text)
        {
            // Escaping makes the text match literally, so dots and parentheses in a log line match
            // only themselves.
            return Regex.Matches(StandIns.ReadLog(), Regex.Escape(text)).Count;
        }

        private static int Finished(string source)
        {
            // Counts the records that mark the end of a run for the named source, one per finished
            // run.
            return Regex.Matches(StandIns.ReadLog(), "Control Source: " + source + "\r\nSourceID: [0-9]+ \r\nFinished").Count;
        }

        /// <summary>
        /// Controllers run on after OnStop; the tests wait for every one that started to finish, so
        /// that none writes while a later test reads the logs.
        /// </summary>
        private static bool ControllersFinished()
        {
            string log = StandIns.ReadLog();
            // Compares start records with finish records across the whole log, earlier tests
            // included, so the result is true only when no controller is still running.
            return Regex.Matches(log, "Starting Controller : ").Count == Regex.Matches(log, "SourceID: [0-9]+ \r\nFinished").Count;
        }

        /// <summary>
        /// A domain for a running regulator, with an event log of its own: its controllers write
        /// side by side from their own domains, and Mono's local event log then loses entries.
        /// </summary>
        private static AppDomain RegulatorDomain(string recycleInHour)
        {
            // Each domain gets a uniquely named copy of the configuration, with the event log name
            // changed to RegulatorTests and the RecycleInHour list replaced by the given hours,
            // for example "5,14".
            return StandIns.Domain(StandIns.ConfigWith("regulator-" + Guid.NewGuid().ToString("N") + ".config", c => Regex.Replace(
                c.Replace("value=\"EvmeriaTests\"", "value=\"RegulatorTests\""), "key=\"RecycleInHour\" value=\"[0-9,]*\"", "key=\"RecycleInHour\" value=\"" + recycleInHour + "\"")));
        }

        private static void StartRegulator()
        {
            StoppableRegulator regulator = new StoppableRegulator();
            // After OnStartWithoutArgs the regulator is kept in the domain data, so a later
            // callback in the same domain can stop it.
            regulator.OnStartWithoutArgs();
            AppDomain.CurrentDomain.SetData("regulator", regulator);
        }

        private static void StopRegulator()
        {
            ((StoppableRegulator)AppDomain.CurrentDomain.GetData("regulator")).CallOnStop();
        }

        /// <summary>Calls the handler that the master Ticker calls, on the running regulator or a new one.</summary>
        private static void MasterTick()
        {
            // Without a running regulator a new one takes the tick, which is enough to reach the
            // hour check.
            AS2Regulator regulator = (AS2Regulator)AppDomain.CurrentDomain.GetData("regulator") ?? new AS2Regulator();
            // The Ticker is only the sender argument, with identifier -1 and a one-hour period; it
            // is never started.
            CallPrivate(regulator, "masterTicker_eTick", new Ticker(-1, 3600000, "RecycleTest"));
        }

        /// <summary>A loader type that ticks every three seconds, with one plug-in source that runs no metrics.</summary>
        private static void AddTickingType()
        {
            // RunDuration is in milliseconds, matching the "Duration 3000" that the log line
            // reports. RunInHour 99 matches no hour, so the plug-in source runs no metrics.
            StandIns.Query("INSERT INTO LoaderType (Name, RunDuration) VALUES ('Ticking', 3000)");
            StandIns.Query("INSERT INTO Loader (LoaderTypeID, Name, LoaderAssembly, LoaderEntryClass) SELECT LoaderTypeID, 'Ticking', 'Evmeria.Lornelin.IM1.SystemMonitor.Control', 'Controller' FROM LoaderType WHERE Name = 'Ticking'");
            StandIns.Query("INSERT INTO Source (LoadID, Name) SELECT LoadID, 'Ticked' FROM Loader WHERE Name = 'Ticking'");
            StandIns.Query("INSERT INTO SourceConfiguration VALUES ('RunInHour', '99', (SELECT SourceID FROM Source WHERE Name = 'Ticked'))");
        }

        [Fact]
        public void StartTickAndStop()
        {
            AddTickingType();
            // Taken before the start, so only runs made during this test are counted.
            int finished = Finished("North");
            AppDomain domain = RegulatorDomain("2");
            domain.DoCallBack(StartRegulator);

            Assert.Contains("Regulator Service V1.0.0.0 Starting.", StandIns.ReadLog());
            Assert.Contains("Constructing Ticker 'SystemMonitor' (LoaderTypeID = 1; Run Duration = 60000)", StandIns.ReadLog());
            // Waits for one more run of each sample source and two runs of the ticking source
            // before stopping.
            Assert.True(StandIns.WaitFor(() => SampleSourcesFinished(finished + 1)));
            Assert.True(StandIns.WaitFor(() => Finished("Ticked") >= 2 && Count("Ticking Ticking; Duration 3000") >= 1));

            domain.DoCallBack(StopRegulator);
            Assert.Contains("Regulator Service V1.0.0.0 Stopping.", StandIns.ReadLog());
            // The first wait lets a tick already under way finish. The count must then stay the
            // same across more than one three-second period, proving the ticker stopped.
            Thread.Sleep(1500);
            int ticks = Count("Ticking Ticking; Duration 3000");
            Thread.Sleep(3500);
            Assert.Equal(ticks, Count("Ticking Ticking; Duration 3000"));
            // The plug-in for source Ticked runs from a shadow copy in this folder, which must be
            // gone once its controller finishes.
            string shadowCache = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "__shadowCacheTicked");
            Assert.Contains("CachePath: " + shadowCache, StandIns.ReadLog());
            Assert.True(StandIns.WaitFor(() => !Directory.Exists(shadowCache)));
            Assert.True(StandIns.WaitFor(ControllersFinished));
        }

        private static bool SampleSourcesFinished(int times)
        {
            return Finished("North") >= times && Finished("South") >= times;
        }

        [Fact]
        public void MasterTickRecyclesOnlyInTheListedHours()
        {
            // The next hour, wrapped at 24 so that 23 gives 0, never equals the current one, so
            // this tick must not recycle.
            int hour = DateTime.Now.Hour, finished = Finished("North");
            RegulatorDomain(((hour + 1) % 24).ToString()).DoCallBack(MasterTick);
            Assert.Contains(string.Format("RecycleTimer : recycleInHour '{0}' not equal to current hour '{1}'", (hour + 1) % 24, hour), StandIns.ReadLog());

            // A list of hours recycles when any entry equals the current hour, as the log line
            // quoting "5,<hour>" shows.
            AppDomain domain = RegulatorDomain("5," + hour);
            domain.DoCallBack(StartRegulator);
            // Only the log written after this point is searched, so the order checks see the
            // recycle alone.
            int start = StandIns.ReadLog().Length;
            domain.DoCallBack(MasterTick);
            string recycled = StandIns.ReadLog().Substring(start);
            Assert.Contains(string.Format("RecycleTimer : recycleInHour '5,{0}' == current hour '{0}'", hour), recycled);
            // A recycle unloads the timers, then handles the recycle bin path, then builds the
            // tickers again, in that order.
            Assert.True(recycled.IndexOf("Unloading Timers, complete.") < recycled.IndexOf("'RegulatorRecycleBin' path"));
            Assert.True(recycled.IndexOf("'RegulatorRecycleBin' path") < recycled.IndexOf("Constructing Ticker 'SystemMonitor'"));
            // Two more finishes are awaited: one from the first start and one from the rebuilt
            // tickers.
            Assert.True(StandIns.WaitFor(() => SampleSourcesFinished(finished + 2)));
            domain.DoCallBack(StopRegulator);
            Assert.True(StandIns.WaitFor(ControllersFinished));
        }

        [Fact]
        public void HousekeepingDeletesReadyFilesThenTheFolder()
        {
            string bin = StandIns.Work + "/recyclebin/";
            Directory.CreateDirectory(bin);
            File.WriteAllText(bin + "full.txt", "data");
            // An empty file survives the first pass, so only files with content count as ready to
            // delete.
            File.WriteAllText(bin + "empty.txt", "");
            AS2Regulator regulator = new AS2Regulator();
            CallPrivate(regulator, "Housekeeping");
            Assert.False(File.Exists(bin + "full.txt"));
            Assert.True(File.Exists(bin + "empty.txt"));

            // Once the last file has content it is removed, and the emptied folder goes with it.
            File.WriteAllText(bin + "empty.txt", "now full");
            CallPrivate(regulator, "Housekeeping");
            Assert.False(Directory.Exists(bin));
            Assert.Contains("Successfully removed 1 of 1 files from Regulator Recycle Bin Path", StandIns.ReadLog());

            // A third pass finds no folder and logs a warning naming the path with a backslash
            // appended.
            CallPrivate(regulator, "Housekeeping");
            Assert.Contains("SEVERITY:\r\n\tWarning\r\nSOURCE: \r\n\tEvmeria.Lornelin.Service.Regulator.AS2Regulator\r\nMESSAGE:\r\n\tRegulatorRecycleBin path '" + bin + "\\' NOT found!", StandIns.ReadLog());
        }

        [Fact]
        public void ProjectInstallerRegistersEvmeriaRegulatorAsAnAutomaticLocalSystemService()
        {
            // Finds the installer by its RunInstaller(true) attribute rather than by name; Single
            // fails if there is none or more than one.
            Type type = typeof(AS2Regulator).Assembly.GetTypes().Single(t => t.GetCustomAttributes(typeof(RunInstallerAttribute), false).Cast<RunInstallerAttribute>().Any(a => a.RunInstaller));
            System.Configuration.Install.Installer installer = (System.Configuration.Install.Installer)Activator.CreateInstance(type);
            ServiceProcessInstaller process = installer.Installers.OfType<ServiceProcessInstaller>().Single();
            ServiceInstaller service = installer.Installers.OfType<ServiceInstaller>().Single();
            Assert.Equal(ServiceAccount.LocalSystem, process.Account);
            Assert.Equal("EvmeriaRegulator", service.ServiceName);
            Assert.Equal(ServiceStartMode.Automatic, service.StartType);
        }

        [Fact]
        public void RegulatorRecycleBinAddsOneTrailingSeparatorAndIgnoresBlanks()
        {
            AS2Regulator regulator = new AS2Regulator();
            // A path without a trailing backslash gets one, a path that already ends in one is
            // kept as is, and a blank value leaves the previous path in place.
            regulator.RegulatorRecycleBin = @"D:\Temp";
            Assert.Equal(@"D:\Temp\", regulator.RegulatorRecycleBin);
            regulator.RegulatorRecycleBin = @"E:\Bin\";
            Assert.Equal(@"E:\Bin\", regulator.RegulatorRecycleBin);
            regulator.RegulatorRecycleBin = "  ";
            Assert.Equal(@"E:\Bin\", regulator.RegulatorRecycleBin);
        }

        [Fact]
        public void TickerRaisesETickWithItselfAsSender()
        {
            Ticker ticker = new Ticker(7, 50, "TickTest");
            object sender = null;
            ManualResetEvent ticked = new ManualResetEvent(false);
            // The handler records the sender and signals, so the test can wait up to ten seconds
            // for the first 50 ms tick.
            ticker.eTick += s => { sender = s; ticked.Set(); };
            ticker.Start();
            Assert.True(ticked.WaitOne(10000));
            ticker.Stop();
            Assert.Same(ticker, sender);
            Assert.Equal(7, ((Ticker)sender).Identifier);
        }
    }
}
