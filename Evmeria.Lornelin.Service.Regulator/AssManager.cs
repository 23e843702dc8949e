/*
 * Runs one loader plugin inside its own AppDomain and unloads the domain afterwards. Load builds a
 * domain with shadow copying and a cache folder keyed by the source name, then uses DoCallBack to
 * run AssLoader inside it. AssLoader is an instance method, so this [Serializable] object, with
 * its loader and baseDir fields, is copied into the new domain; those fields must therefore be set
 * before the call. AssLoader loads the plugin assembly, creates its Controller and calls
 * StartController, and Load blocks until that returns.
 */
using System;
using Evmeria.Lornelin.Service.CommonData;
using Evmeria.Lornelin.Service.Control;
using Evmeria.Lornelin.Service.Logging;
using System.IO;
using System.Reflection;


namespace Evmeria.Lornelin.Service.Regulator {
  [Serializable]
  public class AssManager {
    //Variables
    private LoaderMetadata loader;
    private string baseDir = @"C:\Program Files (x86)\Selvoto\EDT";

    public void Load(LoaderMetadata loaderMetadata) {
      loader = loaderMetadata;
      AppDomain slaveDomain = null;
      baseDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

      // For example, a service folder C:\Svc and a source name Alpha give
      // C:\Svc\__shadowCacheAlpha.
      string shadowCacheDir = Path.Combine(baseDir, string.Format("__shadowCache{0}", loader.AppDomainName));

      LogWriter.LogInfomationMsg(string.Format("About to reflect the plugin: {0} For Loader {1}", loader.LoaderEntryClass, loader.LoaderId), ToString());

      try {
        #region Load up the appdomain with the controller

        LogWriter.LogInfomationMsg(string.Format("Creating AppDomainSetup for Controller for Control Source: {0}\r\nSourceID: {1}", loader.SourceName, loader.SourceID), ToString());

        LogWriter.LogInfomationMsg(string.Format("AppDomainSetup ApplicationName: {0}\r\nCachePath: {1}", loader.AppDomainName, shadowCacheDir), ToString());

        AppDomainSetup appSetup = new AppDomainSetup();
        appSetup.ApplicationName = loader.AppDomainName;
        // Mono fills these from the default domain, which under mono-service is not this service's.
        appSetup.ApplicationBase = baseDir;
        appSetup.ConfigurationFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
        // Shadow copying loads the plugin DLLs from copies in CachePath, so the files in baseDir
        // stay unlocked.
        appSetup.ShadowCopyFiles = "true";
        appSetup.CachePath = shadowCacheDir;

        LogWriter.LogInfomationMsg(string.Format("Creating AppDomain '{2}' for Controller for Control Source: {0}\r\nSourceID: {1}", loader.SourceName, loader.SourceID, loader.AppDomainName), ToString());

        slaveDomain = AppDomain.CreateDomain(loader.AppDomainName, AppDomain.CurrentDomain.Evidence, appSetup);

        LogWriter.LogInfomationMsg(string.Format("Calling DoCallBack() for Controller for Control Source: {0}\r\nSourceID: {1}", loader.SourceName, loader.SourceID), ToString());

        CrossAppDomainDelegate dCB = new CrossAppDomainDelegate(AssLoader);
        slaveDomain.DoCallBack(dCB);
        #endregion

      } catch (Exception ex) {

        LogWriter.Log(string.Format("Could not load the Assembly: {0} Exception {1}", loader.LoaderAssembly, ex.ToString()), ToString(), EventLogEntryType.Warning);
      } finally {
        // The domain is unloaded before the cache folder is deleted, because the domain holds the
        // shadow-copied files. If Directory.Delete throws, the exception leaves Load and is logged
        // by StartController.
        if (slaveDomain != null) {
          AppDomain.Unload(slaveDomain);
          Directory.Delete(shadowCacheDir, true);
        }
      }
    }

    //Loading
    private void AssLoader() {
      string assemblyName = string.Format("{0}.dll", loader.LoaderAssembly);
      LogWriter.LogInfomationMsg(string.Format("Creating Assembly Instance '{2}' Controller for Control Source: {0}\r\nSourceID: {1}", loader.SourceName, loader.SourceID, assemblyName), ToString());

      Assembly assembly = System.Reflection.Assembly.LoadFrom(Path.Combine(baseDir, assemblyName));
      // Looks up LoaderEntryPoint ignoring case and calls the constructor that takes the source
      // name and ID. A type that is not a Controller gives null, so the next call throws, and
      // DoCallBack passes that back to Load's catch.
      Controller AssClass = assembly.CreateInstance(loader.LoaderEntryPoint, true, BindingFlags.CreateInstance,
            null, new object[] { loader.SourceName, loader.SourceID }, null, null) as Controller;

      LogWriter.LogInfomationMsg(string.Format("StartController() called for '{2}' Controller for Control Source: {0}\r\nSourceID: {1}", loader.SourceName, loader.SourceID, assemblyName), ToString());

      AssClass.StartController();
    }
  }
}
