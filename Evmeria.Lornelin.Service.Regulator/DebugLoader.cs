/*
 * Loads a plugin assembly whose file name carries a DEBUG- prefix. For each source row returned
 * for the loader ID, it reflects one controller into the caller's list. Any exception is logged as
 * an error and not rethrown.
 */
using System;
using System.Data.SqlClient;
using System.Reflection;
using Evmeria.Lornelin.Service.CommonData;
using Evmeria.Lornelin.Service.Control;
using Evmeria.Lornelin.Service.Logging;
using System.Collections.Generic;

namespace Evmeria.Lornelin.Service.Regulator
{
    public class DebugLoader : Loader
    {
        protected override void AssLoader(List<Controller> lst, int loadID, string assembly, string classEntryPoint)
        {
            sAss = assembly.Trim();
            // Type names are matched against the trimmed assembly name joined to the entry class,
            // so "Foo" and " Bar " give "Foo.Bar".
            sClass = string.Format("{0}.{1}", sAss, classEntryPoint.Trim());
            LogWriter.LogInfomationMsg(string.Format("About to reflect the plugin: {0} For Loader {1}", sClass, loadID), ToString());
            try
            {
                // An assembly name of "Foo" loads the file "DEBUG-Foo.dll".
                Assembly Plugin =
Assembly.LoadFrom(string.Format("DEBUG-{0}.dll",sAss));
                using (SqlDataReader rdr = new CommonAccess().GetLoaderSources(loadID))
                while (rdr.Read())
                {
                    
                    LogWriter.LogInfomationMsg(string.Format("Creating Controller for Control Source: {0}\r\nSourceID: {1}", rdr.GetString(rdr.GetOrdinal("Name")),rdr.GetInt32(rdr.GetOrdinal("SourceID")).ToString()), ToString());
                    // The constructor receives the source name and then the SourceID, and the type
                    // lookup ignores case.
                    Controller PluginSource = 
                        Plugin.CreateInstance(
                        sClass,
                        true,
                        BindingFlags.CreateInstance,
                        null,
                        new Object[] { rdr.GetString(rdr.GetOrdinal("Name")),
                            rdr.GetInt32(rdr.GetOrdinal("SourceID")) },
                        null,
                        null) as Controller;
                    // The result is null when the created object is not a Controller, so that row
                    // is skipped.
                    if (PluginSource != null)
                    {
                        lst.Add(PluginSource);
                    }
                }
            }
            catch (Exception ex1)
            {
                // A failure part-way through the rows ends the loop, but controllers already added
                // stay in the list.
                LogWriter.Log(string.Format("Could not load the Assembly: {0} Exception {1}", sAss, ex1.ToString()), ToString(), EventLogEntryType.Error);
            }
        }
    }
}
