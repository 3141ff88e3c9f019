namespace TrueIPsvc
{
    using System.ComponentModel;
	using System.ServiceProcess;
	
    partial class ProjectInstaller
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
			this.serviceProcessInstaller1 = new ServiceProcessInstaller();
			this.serviceInstaller1 = new ServiceInstaller();

			// service account and password: Local Service
			this.serviceProcessInstaller1.Account = ServiceAccount.LocalService;
			this.serviceProcessInstaller1.Password = null;
			this.serviceProcessInstaller1.Username = null;

			// service
			this.serviceInstaller1.Description = "TrueIP reports your IP address when it changes.";
			this.serviceInstaller1.DisplayName = "TrueIP";
			this.serviceInstaller1.ServiceName = "TrueIP";
			this.serviceInstaller1.StartType = ServiceStartMode.Automatic;

			// add to installers
			Installers.AddRange(new System.Configuration.Install.Installer[] { this.serviceProcessInstaller1, this.serviceInstaller1 });
        }

        #endregion
    }
}
