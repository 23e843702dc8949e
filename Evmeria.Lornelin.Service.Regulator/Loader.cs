using System;
using System.Collections.Generic;
using Evmeria.Lornelin.Service.CommonData;
using Evmeria.Lornelin.Service.Logging;


namespace Evmeria.Lornelin.Service.Regulator {
  [Serializable]
  public class Loader {
    //Constructor
    public Loader() {
    }

    //Public Method
    public List<LoaderMetadata> Create(int loaderTypeID) {
      List<LoaderMetadata> returnList = null;

      try {

        returnList = new List<LoaderMetadata>();
        CommonAccess cs = new CommonAccess();

        //Alows us to pass in the LoaderTypeId and retrun all the Loaders
        using (System.Data.SqlClient.SqlDataReader loaders = cs.GetLoaders(loaderTypeID))
        //While there are Loaders
        while (loaders.Read()) {

          // The loader id column is named "LoadID" here, not "LoaderID".
          LogWriter.LogInfomationMsg(string.Format("Dealing with Loader: {0}; \r\nLoaderID: {1} \r\nLoaderTypeID: {2}", loaders.GetString(loaders.GetOrdinal("Name")), loaders.GetInt32(loaders.GetOrdinal("LoadID")).ToString(), loaderTypeID), ToString());

          //grab the id
          int loaderId = loaders.GetInt32(loaders.GetOrdinal("LoadID"));

          //get the entry class (NameSpace.ClassName)
          string loaderEntryClass = loaders.GetString(loaders.GetOrdinal("LoaderEntryClass"));

          //Get the Dll Name
          string loaderAssembly = loaders.GetString(loaders.GetOrdinal("LoaderAssembly"));

          //Make a call to get the data source(s)
          CommonAccess srcs = new CommonAccess();

          //Extract reader
          using (System.Data.SqlClient.SqlDataReader sources = srcs.GetLoaderSources(loaderId))
          while (sources.Read()) {
            int sourceId = sources.GetInt32(sources.GetOrdinal("SourceID"));
            string name = sources.GetString(sources.GetOrdinal("Name"));

            // Every source of a loader shares the same assembly, entry class and loader id.
            returnList.Add(new LoaderMetadata(sourceId, name, loaderAssembly, loaderEntryClass, loaderId));
          }
        }

      } catch (Exception Ex) {
        LogWriter.Log(Ex.ToString(), ToString(), EventLogEntryType.Error);
      }
      return returnList;
    }
  }
}
