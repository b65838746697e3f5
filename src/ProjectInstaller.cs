/*
 * Registers the program as a Windows service at install time. InitializeComponent creates a
 * process installer that runs under LocalSystem with no username or password, and a service
 * installer that starts automatically. It then adds both to Installers.
 */
using System.Configuration.Install;
using System.ServiceProcess;

namespace SARestWebService {
	/// <summary>
	/// RunInstaller(true) lets installer tooling find and run this class.
	/// </summary>
	[System.ComponentModel.RunInstaller(true)]
	public class ProjectInstaller : Installer {
		private System.ComponentModel.IContainer components;
		private ServiceProcessInstaller serviceProcessInstaller1;
		private ServiceInstaller SAServer;

		public ProjectInstaller() {
			InitializeComponent();
		}

		private void serviceProcessInstaller1_AfterInstall(object sender, InstallEventArgs e) {
		}

		private void SAServer_AfterInstall(object sender, InstallEventArgs e) {
		}
		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing) {
			if(disposing && components != null) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>    
		private void InitializeComponent() {
			this.serviceProcessInstaller1 = new ServiceProcessInstaller();
			this.SAServer = new ServiceInstaller();
			// 
			// serviceProcessInstaller1
			// 
			this.serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
			this.serviceProcessInstaller1.Password = null;
			this.serviceProcessInstaller1.Username = null;
			this.serviceProcessInstaller1.AfterInstall += new InstallEventHandler(this.serviceProcessInstaller1_AfterInstall);
			// 
			// SAServer
			// 
			this.SAServer.ServiceName = "IBM Rational System Architect Rest Service";
			this.SAServer.Description = "SA Report Service";
			this.SAServer.StartType = ServiceStartMode.Automatic;
			this.SAServer.AfterInstall += new InstallEventHandler(this.SAServer_AfterInstall);
			this.Installers.AddRange(new Installer[] { this.serviceProcessInstaller1, this.SAServer });
		}
		#endregion
	}
}
