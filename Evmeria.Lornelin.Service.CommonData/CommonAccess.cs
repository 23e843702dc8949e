using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SqlClient;

using Evmeria.Lornelin.Service.DataAccess;
using Evmeria.Lornelin.Service.Logging;

namespace Evmeria.Lornelin.Service.CommonData
{
    /// <summary>
    /// Data access for loader types, loaders, their sources and per-source configuration. Every
    /// method shares the one inherited conn, so only one open reader or command can use it at a
    /// time.
    /// </summary>
    public class CommonAccess : BaseAccess
    {
        /// <summary>
        /// Failed attempts in a row for GetLoaderTypes. Reset at the start of each call and after a
        /// successful ExecuteReader in Load.
        /// </summary>
        private int connectionTries;

        /// <summary>
        /// Method of getting Loader Type List
        /// </summary>
        public SqlDataReader GetLoaderTypes()
        {
            SqlDataReader reader = null;
            connectionTries = 0;
            try
            {
                Exception exception = null;
                // Retries only on SqlException, sleeping 10 seconds each time. After the fourth
                // failure connectionTries is 4, Load returns null without throwing and the loop
                // ends, so the caller waits about 40 seconds and gets null.
                do
                {
                    exception = null;
                    try
                    {
                        reader = this.Load();
                    }
                    catch (SqlException sx)
                    {
                        //Logs the exceptions thrown.
                        LogWriter.Log(sx.ToString(), this.ToString(), EventLogEntryType.Error);
                        // Load may have opened conn before the failure; the next try opens it again.
                        conn.Close();

                        System.Threading.Thread.Sleep(10000);
                        exception = sx;
                        connectionTries++;
                    }
                } while (exception != null);
            }
            catch (Exception ex)
            {
                LogWriter.Log(ex.ToString(), this.ToString(), EventLogEntryType.Error);
                conn.Close();
            }
            // The caller owns a returned reader and must close it, since CloseConnection makes that
            // the only thing that closes conn. The next call on this instance needs conn closed before
            // it can open it.
            return reader;

        }

        private SqlDataReader Load()
        {
            SqlDataReader reader = null;
            // At 4 or more tries nothing is run and null is returned.
            if (connectionTries < 4)
            {
                //Query the Datatbase for the Data.
                SqlCommand cmd = new SqlCommand("Evmeria_LoaderTypeSelection", conn);
                cmd.CommandType = CommandType.StoredProcedure;

                //Open the Connection.
                conn.Open();

                // Disposing the command here leaves the returned reader and the connection open.
                using (cmd)
                {
                    //Execute the Command.
                    reader = cmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection);
                    connectionTries = 0;
                }
            }
            return reader;
        }

        /// <summary>
        /// Method of getting Loaders
        /// </summary>
        public SqlDataReader GetLoaders(int loaderTypeID)
        {
            SqlDataReader reader = null;

            try
            {
                //Query the Datatbase for the Data.
                SqlCommand cmd = new SqlCommand("Evmeria_LoaderSelection", conn);
                cmd.CommandType = CommandType.StoredProcedure;

                //Open the Connection.
                conn.Open();

                using (cmd)
                {
                    SqlParameter LoaderTypeID = new SqlParameter();
                    LoaderTypeID.ParameterName = "@LoaderTypeID";
                    LoaderTypeID.DbType = DbType.Int32;
                    LoaderTypeID.Value = loaderTypeID;
                    cmd.Parameters.Add(LoaderTypeID);
                    //Execute the Command.
                    reader = cmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection);
                }
            }

            catch (Exception ex)
            {
                LogWriter.Log(ex.ToString(),
                                this.ToString(), EventLogEntryType.Error);
                conn.Close();
            }


            // Null when anything failed, so callers must check before reading.
            return reader;

        }

        /// <summary>
        /// Method of getting Loader Sources
        /// </summary>
        public SqlDataReader GetLoaderSources(int LoadID)
        {
            SqlDataReader reader = null;

            try
            {
                //Query the Datatbase for the Data.
                SqlCommand cmd = new SqlCommand("Evmeria_SourceSelection", conn);
                cmd.CommandType = CommandType.StoredProcedure;

                //Open the Connection.
                conn.Open();

                using (cmd)
                {
                    SqlParameter LoadId = new SqlParameter();
                    LoadId.ParameterName = "@LoadID";
                    LoadId.DbType = DbType.Int32;
                    LoadId.Value = LoadID;
                    cmd.Parameters.Add(LoadId);
                    //Execute the Command.
                    reader = cmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection);
                }
            }

            catch (Exception ex)
            {
                LogWriter.Log(ex.ToString(),
                                this.ToString(), EventLogEntryType.Error);
                conn.Close();
            }

            return reader;

        }

        /// <summary>
        /// Method to Get Loader Source Configuration
        /// </summary>
        public SqlDataReader GetSourceConfiguration(int sourceID)
        {
            SqlDataReader reader = null;

            try
            {
                //Query the Datatbase for the Data.
                SqlCommand cmd = new SqlCommand("Evmeria_SourceConfigurationSelection", conn);
                cmd.CommandType = CommandType.StoredProcedure;

                //Open the Connection.
                conn.Open();

                using (cmd)
                {
                    SqlParameter sid = new SqlParameter();
                    sid.ParameterName = "@SourceID";
                    sid.DbType = DbType.Int32;
                    sid.Value = sourceID;
                    cmd.Parameters.Add(sid);

                    //Execute the Command.
                    reader = cmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection);
                }
            }

            catch (Exception ex)
            {
                LogWriter.Log(ex.ToString(),
                                this.ToString(), EventLogEntryType.Error);
                conn.Close();
            }

            return reader;

        }

        /// <summary>
        /// Method to Search Source Configuration table for matching Values
        /// </summary>
        public SqlDataReader SearchSourceConfigurationValues(String searchString)
        {
            SqlDataReader reader = null;

            try
            {

                //Query the Datatbase for the Data.
                SqlCommand cmd = new SqlCommand("Evmeria_SourceConfigurationSelection", conn);
                // The procedure name passed to the constructor is replaced by the text query
                // below.
                cmd.CommandType = CommandType.Text;

                cmd.CommandText = "Select * from EDTV2.dbo.SourceConfiguration where Value Like '%' + @Value + '%'";
                // A null search becomes empty, so the pattern is '%%' and every row with a
                // non-null Value matches. Any % or _ in the search string still acts as a
                // wildcard.
                cmd.Parameters.AddWithValue("@Value", searchString ?? string.Empty);

                //Open the Connection.
                conn.Open();

                using (cmd)
                {
                    //Execute the Command.
                    reader = cmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection);
                }
            }

            catch (Exception ex)
            {
                LogWriter.Log(ex.ToString(),
                                this.ToString(), EventLogEntryType.Error);
                conn.Close();
            }

            return reader;

        }


        /// <summary>
        /// Update a Configuration value of a Source.
        /// </summary>
        public int UpdateSourceConfiguration(string keyName, String val, int sourceID)
        {
            int rows = 0;
            try
            {
                Object value = val;
                // A parameter whose Value is null is treated as not supplied, so DBNull is used to
                // pass an SQL NULL. UpdateConfiguration stores an empty string instead.
                if (val == null)
                    value = DBNull.Value;
                //Query the Datatbase for the Data.
                SqlCommand cmd = new SqlCommand
                ("Evmeria_UpdateSourceConfiguration", conn);
                cmd.CommandType = CommandType.StoredProcedure;

                //Open the Connection.
                conn.Open();

                using (cmd)
                {
                    SqlParameter kn = new SqlParameter();
                    kn.ParameterName = "@Key";
                    kn.DbType = DbType.String;
                    kn.Value = keyName;

                    SqlParameter valuex = new SqlParameter();
                    valuex.ParameterName = "@Val";
                    valuex.DbType = DbType.String;
                    valuex.Value = value;

                    SqlParameter si = new SqlParameter();
                    si.ParameterName = "@SourceID";
                    si.DbType = DbType.Int32;
                    si.Value = sourceID;

                    cmd.Parameters.Add(kn);
                    cmd.Parameters.Add(valuex);
                    cmd.Parameters.Add(si);
                    //Execute the Command.
                    rows = cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                LogWriter.Log(ex.ToString(),
                                this.ToString(), EventLogEntryType.Error);
            }
            finally
            {
                // Unlike the reader methods, whose readers close conn on success, this closes conn
                // whether or not the command succeeded.
                conn.Close();
            }

            // Rows affected, or 0 if an error was logged.
            return rows;
        }

        /// <summary>
        /// size and max_size are counted in 8 KB pages, so a size of 1280 is 10 MB. A max_size of
        /// -1 means the file can grow without limit.
        /// </summary>
        public SqlDataReader GetDatabaseSize()
        {
            SqlDataReader reader = null;

            try
            {
                //Query the Datatbase for the Data.
                SqlCommand cmd = new SqlCommand("SELECT file_id, name, type_desc, physical_name, size, max_size FROM sys.database_files", conn);

                cmd.CommandType = CommandType.Text;

                //Open the Connection.
                conn.Open();

                using (cmd)
                {
                    //Execute the Command.
                    reader = cmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection);
                }
            }

            catch (Exception ex)
            {
                LogWriter.Log(ex.ToString(),
                                this.ToString(), EventLogEntryType.Error);
                conn.Close();
            }

            return reader;

        }

        /// <summary>
        /// Updates the row for the key and source, and inserts it when no row matched. Null key or
        /// value are stored as empty strings.
        /// </summary>
        public void UpdateConfiguration(string key, string value, int sourceID)
        {
            try
            {
                int rowsUpdated = 0;

                //Query the Datatbase for the Data.
                SqlCommand cmd = new SqlCommand(
                    "UPDATE SourceConfiguration SET [Value] = @Value WHERE [NAME] = @Key AND SourceID = @SourceID"
                    , conn);
                cmd.CommandType = CommandType.Text;
                cmd.Parameters.AddWithValue("@Value", value ?? string.Empty);
                cmd.Parameters.AddWithValue("@Key", key ?? string.Empty);
                cmd.Parameters.AddWithValue("@SourceID", sourceID);

                //Open the Connection.
                conn.Open();

                using (cmd)
                {
                    //Execute the Command.
                    rowsUpdated = cmd.ExecuteNonQuery();
                    // Must close before InsertConfiguration, which opens the same conn again.
                    conn.Close();
                }

                // Also reached when the row exists but the statement still reports 0 rows.
                if (rowsUpdated == 0) { InsertConfiguration(key, value, sourceID); }
            }
            catch (Exception ex)
            {
                // Logged as a warning, and the caller is not told the value was not saved.
                LogWriter.Log(String.Format("UpdateConfiguration Error - Configuration Update has not been saved locally - Error:{0}",
                    ex.ToString()), this.ToString(), EventLogEntryType.Warning);
                conn.Close();
            }
        }

        /// <summary>
        /// Insert a Configuration Record
        /// </summary>
        internal void InsertConfiguration(string key, string value, int sourceID)
        {

            try
            {
                //Query the Datatbase for the Data.
                SqlCommand cmd = new SqlCommand(
                    "INSERT INTO SourceConfiguration VALUES( @Key, @Value, @SourceID)", conn);

                cmd.CommandType = CommandType.Text;
                cmd.Parameters.AddWithValue("@Key", key ?? string.Empty);
                cmd.Parameters.AddWithValue("@Value", value ?? string.Empty);
                cmd.Parameters.AddWithValue("@SourceID", sourceID);

                //Open the Connection.
                conn.Open();

                using (cmd)
                {
                    //Execute the Command.
                    cmd.ExecuteNonQuery();
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                LogWriter.Log(String.Format("InsertConfiguration Error - Configuration Update has not been saved locally - Error:{0}",
                    ex.ToString()), this.ToString(), EventLogEntryType.Warning);
                conn.Close();
            }
        }

    }

}
