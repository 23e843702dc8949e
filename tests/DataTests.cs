using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Evmeria.Lornelin.Service.CommonData;
using Evmeria.Lornelin.Service.Regulator;
using Xunit;

namespace Evmeria.Lornelin.Tests
{
    public class DataTests
    {
        /// <summary>
        /// xUnit creates a new DataTests for every test, so StandIns.Start runs before each one.
        /// </summary>
        public DataTests() { StandIns.Start(); }

        /// <summary>
        /// Adds a source and returns its id. Its loader names no assembly, so a regulator started by
        /// another test passes over it quickly.
        /// </summary>
        internal static int NewSource(string name)
        {
            // The shared loader type and loader are added only when no loader of that name exists
            // yet. The Loader insert takes its LoaderTypeID by selecting the type row added just
            // before it.
            if (StandIns.Query("SELECT LoadID FROM Loader WHERE Name = 'Unscheduled'").Count == 0)
            {
                StandIns.Query("INSERT INTO LoaderType (Name, RunDuration) VALUES ('Unscheduled', 3600000)");
                StandIns.Query("INSERT INTO Loader (LoaderTypeID, Name, LoaderAssembly, LoaderEntryClass) SELECT LoaderTypeID, 'Unscheduled', 'Evmeria.Lornelin.Tests.None', 'None' FROM LoaderType WHERE Name = 'Unscheduled'");
            }
            StandIns.Query("INSERT INTO Source (LoadID, Name) SELECT LoadID, @n FROM Loader WHERE Name = 'Unscheduled'", new SqlParameter("@n", name));
            // The same name can be added more than once, so the highest SourceID for the name is
            // taken as the row just inserted.
            return Convert.ToInt32(StandIns.Query("SELECT MAX(SourceID) FROM Source WHERE Name = @n", new SqlParameter("@n", name))[0]);
        }

        private static Dictionary<string, string> Rows(SqlDataReader reader)
        {
            Dictionary<string, string> rows = new Dictionary<string, string>();
            // Each Name maps to its Value, and a database NULL stays a null entry, so a test can
            // tell a stored null from a missing name. When a name repeats, the last value read
            // wins.
            using (reader)
                while (reader.Read()) rows[reader.GetString(reader.GetOrdinal("Name"))] = reader.IsDBNull(reader.GetOrdinal("Value")) ? null : reader.GetString(reader.GetOrdinal("Value"));
            return rows;
        }

        /// <summary>Loader.Create twice, where one loader's reader and its sources' reader take both connections.</summary>
        private static void CreateTwiceOnTwoConnections()
        {
            // The method takes no parameters and returns nothing, so it reads the loader type id
            // from the AppDomain data slot 'input' and leaves the second call's count in 'result'.
            new Loader().Create((int)AppDomain.CurrentDomain.GetData("input"));
            AppDomain.CurrentDomain.SetData("result", new Loader().Create((int)AppDomain.CurrentDomain.GetData("input")).Count);
        }

        [Fact]
        public void LoaderCreateGivesOneLoaderMetadataForEverySourceOfTheType()
        {
            int typeId = -1;
            using (SqlDataReader types = new CommonAccess().GetLoaderTypes())
                while (types.Read())
                    if (types.GetString(types.GetOrdinal("Name")) == "SystemMonitor")
                    {
                        typeId = types.GetInt32(types.GetOrdinal("LoaderTypeID"));
                        Assert.Equal(60000, types.GetInt32(types.GetOrdinal("RunDuration")));
                    }

            List<LoaderMetadata> loaders = new Loader().Create(typeId);
            // Only the first two loaders are fixed, North then South; any further sources of the
            // type may follow them.
            Assert.Equal(new[] { "North", "South" }, loaders.Select(l => l.SourceName).Take(2));
            Assert.All(loaders, l => Assert.Equal("Evmeria.Lornelin.IM1.SystemMonitor.Control.Controller", l.LoaderEntryPoint));
            // The count must equal the number of sources joined to loaders of this type, which
            // means one entry per source.
            Assert.Equal(loaders.Count, StandIns.Query("SELECT SourceID FROM Source s JOIN Loader l ON l.LoadID = s.LoadID WHERE l.LoaderTypeID = @t", new SqlParameter("@t", typeId)).Count);
            // RunIsolated runs CreateTwiceOnTwoConnections with typeId as input, under the config
            // built by StandIns.Pooled(c, 2). The second call must still return the full count.
            Assert.Equal(loaders.Count, StandIns.RunIsolated(StandIns.ConfigWith("two-connections.config", c => StandIns.Pooled(c, 2)), CreateTwiceOnTwoConnections, typeId));
        }

        [Fact]
        public void UpdateConfigurationInsertsAMissingRowThenUpdatesIt()
        {
            int source = NewSource("UpdateConfiguration");
            CommonAccess access = new CommonAccess();
            access.UpdateConfiguration("Drive", "/first", source);
            Assert.Equal(new Dictionary<string, string> { { "Drive", "/first" } }, Rows(access.GetSourceConfiguration(source)));
            access.UpdateConfiguration("Drive", "/second", source);
            // A fresh CommonAccess reads the value back, so the check covers the stored row and
            // nothing held on the instance.
            Assert.Equal(new Dictionary<string, string> { { "Drive", "/second" } }, Rows(new CommonAccess().GetSourceConfiguration(source)));

            // A source that is not there fails the insert; the instance's connection is closed again.
            access.UpdateConfiguration("Drive", "/none", int.MaxValue);
            // The same instance still answers after the failed call, and the stored value is
            // unchanged.
            Assert.Equal("/second", Rows(access.GetSourceConfiguration(source))["Drive"]);
        }

        [Fact]
        public void UpdateSourceConfigurationReturnsTheRowsChangedAndStoresNull()
        {
            int source = NewSource("UpdateSourceConfiguration");
            CommonAccess access = new CommonAccess();
            // No row exists yet, so this call changes nothing and returns 0; it does not insert
            // one.
            Assert.Equal(0, access.UpdateSourceConfiguration("Directory", "/none", source));
            access.UpdateConfiguration("Directory", "/tmp", source);
            Assert.Equal(1, access.UpdateSourceConfiguration("Directory", "/var", source));
            Assert.Equal("/var", Rows(access.GetSourceConfiguration(source))["Directory"]);
            // Storing null still counts as one changed row.
            Assert.Equal(1, access.UpdateSourceConfiguration("Directory", null, source));
            Assert.Null(Rows(access.GetSourceConfiguration(source))["Directory"]);
        }

        [Fact]
        public void SearchSourceConfigurationValuesFindsAMatchAndNullFindsEveryRow()
        {
            int source = NewSource("Search");
            // The random GUID makes the value unique, so only this source can match. It is
            // searched as part of the longer URL value.
            string value = "needle-" + Guid.NewGuid();
            new CommonAccess().UpdateConfiguration("URLToIPPage", "http://" + value + "/", source);
            List<int> found = new List<int>();
            using (SqlDataReader reader = new CommonAccess().SearchSourceConfigurationValues(value))
                while (reader.Read()) found.Add(reader.GetInt32(reader.GetOrdinal("SourceID")));
            Assert.Equal(new[] { source }, found);

            int rows = 0;
            using (SqlDataReader reader = new CommonAccess().SearchSourceConfigurationValues(null))
                while (reader.Read()) rows++;
            // A null search should return as many rows as there are rows whose Value is not NULL.
            Assert.Equal(StandIns.Query("SELECT Name FROM SourceConfiguration WHERE Value IS NOT NULL").Count, rows);
        }

        [Fact]
        public void GetDatabaseSizeDescribesTheDatabaseFileInPages()
        {
            using (SqlDataReader reader = new CommonAccess().GetDatabaseSize())
            {
                Assert.True(reader.Read());
                string file = reader.GetString(reader.GetOrdinal("physical_name"));
                Assert.Equal(StandIns.Work + "/EDTV2.sqlite", file);
                // Size is the file length in 8 KB pages, rounded up: 20481 bytes gives (20481 +
                // 8191) / 8192 = 3.
                Assert.Equal((int)((new FileInfo(file).Length + 8191) / 8192), reader.GetInt32(reader.GetOrdinal("size")));
                Assert.Equal(-1, reader.GetInt32(reader.GetOrdinal("max_size")));
                Assert.Equal(1, reader.GetInt32(reader.GetOrdinal("file_id")));
            }
        }

        /// <summary>CommonAccess pointed at a port where no server listens, until Reach points it at the stand-in.</summary>
        private class UnreachableAccess : CommonAccess
        {
            public UnreachableAccess() { conn = new SqlConnection("Server=127.0.0.1,14339;Database=EDTV2;User ID=sa;Password=StandIn1;Encrypt=false;Connect Timeout=2"); }
            public void Reach() { conn = new SqlConnection(System.Configuration.ConfigurationManager.AppSettings["DBConnection"]); }
        }

        [Fact]
        public void GetLoaderTypesGivesNullAfterFourFailuresAndTriesAgainOnTheNextCall()
        {
            UnreachableAccess access = new UnreachableAccess();
            // Null means the call gave up. After Reach the same instance connects, so an earlier
            // failure does not block later calls.
            Assert.Null(access.GetLoaderTypes());
            access.Reach();
            using (SqlDataReader types = access.GetLoaderTypes())
                Assert.True(types.Read());
        }

        [Fact]
        public void AStoppedServerIsLoggedAndGivesNullOrZero()
        {
            Assert.Null(new UnreachableAccess().GetSourceConfiguration(1));
            Assert.Null(new UnreachableAccess().GetLoaders(1));
            Assert.Equal(0, new UnreachableAccess().UpdateSourceConfiguration("Drive", "/", 1));
            // The expected entry names the nested subclass, written with '+', as the source, and
            // its message begins with the exception's type name.
            Assert.Contains("SOURCE: \r\n\tEvmeria.Lornelin.Tests.DataTests+UnreachableAccess\r\nMESSAGE:\r\n\tSystem.Data.SqlClient.SqlException", StandIns.ReadLog());
        }
    }
}
