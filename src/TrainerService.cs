using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace CalveRel
{
    /// <summary>
    /// Serves one XML request per loopback TCP connection, one connection at a time: the request
    /// runs through a CommandProcessor and the reply document goes back.
    /// </summary>
    public class TrainerService : ServiceBase
    {
        #region Variables

        private List<int> Ports { get; set; }
        private Dictionary<int, int> Map { get; set; }
        private TcpListener Listener { get; set; }

        #endregion Variables

        #region Constructor

        public TrainerService()
        {
            ServiceName = "TrainerService";
        }

        #endregion Constructor

        #region Methods

        /// <summary>
        /// Setting "ports" lists the device ports to scan (0 is the trainer on USB, n is COMn);
        /// setting "port" is the TCP port. The Map lives as long as the service.
        /// </summary>
        protected override void OnStart( string[] args )
        {
            Ports = ConfigurationManager.AppSettings["ports"].Split( ',' ).Select( p => int.Parse( p.Trim() ) ).ToList();
            Map = new Dictionary<int, int>();

            Listener = new TcpListener( IPAddress.Loopback, int.Parse( ConfigurationManager.AppSettings["port"] ) );
            Listener.Start();

            new Thread( serve ) { IsBackground = true }.Start();
        }

        protected override void OnStop()
        {
            Listener.Stop();
        }

        private void serve()
        {
            while( true )
            {
                TcpClient client;

                try
                {
                    client = Listener.AcceptTcpClient();
                }
                catch( Exception )
                {
                    // The listener was stopped.
                    return;
                }

                try
                {
                    using( client )
                    {
                        handle( client.GetStream() );
                    }
                }
                catch( IOException )
                {
                    // The client left before its reply.
                }
            }
        }

        /// <summary>
        /// The client closes its sending side after the request. A request that fails in any way
        /// is answered 60 and the service goes on.
        /// </summary>
        private void handle( NetworkStream stream )
        {
            XDocument reply = XDocument.Parse( "<document><response>60</response></document>" );

            try
            {
                CommandProcessor processor = new CommandProcessor( Ports, Map, new StreamReader( stream, Encoding.UTF8 ).ReadToEnd() );

                if( !processor.Error )
                {
                    processor.Process( reply );
                }

                EventLog.WriteEntry( processor.ErrorText );
            }
            catch( Exception e )
            {
                EventLog.WriteEntry( "Request failed: " + e.Message );
            }

            byte[] answer = Encoding.UTF8.GetBytes( reply.ToString( SaveOptions.DisableFormatting ) );
            stream.Write( answer, 0, answer.Length );
        }

        #endregion Methods
    }
}
