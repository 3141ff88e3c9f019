/*
 * Marks this installer for install tools; InitializeComponent sets up a LocalService, auto-start
 * service named TrueIP.
 */
using System.Configuration.Install;
using System.ComponentModel;
using System.ServiceProcess;

namespace TrueIPsvc
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : System.Configuration.Install.Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }
    }
}
