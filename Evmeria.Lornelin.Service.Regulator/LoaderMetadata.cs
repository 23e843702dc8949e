/*
 * Holds the settings for one loader source, which RunLoader, AssManager and Notify read. It is
 * [Serializable] so it can be copied into the plugin's AppDomain along with AssManager.
 */
using System;
using Evmeria.Lornelin.Service.CommonData;
using Evmeria.Lornelin.Service.Logging;


namespace Evmeria.Lornelin.Service.Regulator {
  [Serializable]
  public class LoaderMetadata {
    //Variables
    private int _SourceId;
    private string _LoaderAssembly;
    private string _LoaderEntryClass;
    private string _SourceName;
    private Guid _InstanceId;
    private int _LoaderId;

    //Constructor
    public LoaderMetadata(int sourceId, string sourceName, string loaderAssembly, string loaderEntryClass, int loaderId) {
      _SourceId = sourceId;
      _SourceName = sourceName;
      _LoaderAssembly = loaderAssembly;
      _LoaderEntryClass = loaderEntryClass;
      _LoaderId = loaderId;
      _InstanceId = Guid.NewGuid();
    }
    //Properties
    public int SourceID {
      get { return _SourceId; }
    }

    public string SourceName {
      get { return _SourceName.Trim(); }
    }

    public string LoaderAssembly {
      get { return _LoaderAssembly.Trim(); }
    }

    public string LoaderEntryClass {
      get { return _LoaderEntryClass.Trim(); }
    }

    /// <summary>
    /// Joins the untrimmed assembly and class fields, so Plug and Feed give Plug.Feed. The type is
    /// therefore looked up in a namespace named like the assembly.
    /// </summary>
    public string LoaderEntryPoint {
      get { return String.Format("{0}.{1}", _LoaderAssembly, _LoaderEntryClass); }
    }

    public int LoaderId {
      get { return _LoaderId; }
    }

    /// <summary>
    /// Appends .dll unless the trimmed name already ends with it, so Plug becomes Plug.dll and
    /// Plug.dll is kept.
    /// </summary>
    public string AssemblyName {
      get {
        string name = LoaderAssembly;
        if (!LoaderAssembly.EndsWith(".dll"))
          name = string.Format("{0}.dll", LoaderAssembly);

        return name.Trim();
      }
    }

    #region Appdomain Housekeeping
    public string AppDomainName {
      get {
        return String.Format("{0}", SourceName);
      }
    }

    #endregion
  }
}
