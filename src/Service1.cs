/*
 * Windows service class based on ServiceBase; its constructor runs InitializeComponent, which sets
 * its service name.
 */
using System.ServiceProcess;

namespace CalveRel
{
    public partial class Service1 : ServiceBase
    {
        public Service1()
        {
            InitializeComponent();
        }

        protected override void OnStart( string[] args )
        {
        }

        protected override void OnStop()
        {
        }
    }
}
