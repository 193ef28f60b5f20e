/*
 * Installer found by install tools through RunInstaller(true); InitializeComponent adds its
 * process and service installers.
 */
using System.ComponentModel;
using System.ServiceProcess;

namespace CalveRel
{
    [RunInstaller( true )]
    public partial class ProjectInstaller : System.Configuration.Install.Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }
    }
}
