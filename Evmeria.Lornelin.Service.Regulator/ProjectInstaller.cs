/*
 * Builds the two installer components that the install tool runs when registering the service. One
 * sets the process account and the other sets the name, display text and start mode. Both are
 * added to Installers in that order.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;


namespace Evmeria.Lornelin.Service.Regulator {
  /// <summary>
  /// RunInstaller(true) lets installutil register the service: auto start, running as LocalSystem,
  /// under the name EvmeriaRegulator.
  /// </summary>
  [RunInstaller(true)]
  public class ProjectInstaller : Installer {
    //Designer
    private IContainer components;

    //Constructor
    public ProjectInstaller() {
      InitializeComponent();
    }

    //Dispose
    protected override void Dispose(bool disposing) {
      if (disposing && (components != null)) {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region Designer
    private ServiceProcessInstaller serviceProcessInstaller1;
    private ServiceInstaller serviceInstaller1;

    private void InitializeComponent() {
      this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
      this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
      // 
      // serviceProcessInstaller1
      // 
      this.serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
      this.serviceProcessInstaller1.Password = null;
      this.serviceProcessInstaller1.Username = null;
      // 
      // serviceInstaller1
      // 
      this.serviceInstaller1.Description = "Runs silent Evmeria operations";
      this.serviceInstaller1.DisplayName = "Evmeria  Regulator";
      this.serviceInstaller1.ServiceName = "EvmeriaRegulator";
      this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
      // 
      // ProjectInstaller
      // 
      this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstaller1});

    }
    #endregion
  }
}
