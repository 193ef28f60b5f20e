using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace CalveRel.Tests
{
    /// <summary>
    /// The built program as it is run: started by mono-service and installed by installutil.
    /// </summary>
    public class ServiceTests
    {
        private static readonly string Program = Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "CalveRel.exe" );

        private static string Send( int port, string request )
        {
            using( TcpClient client = new TcpClient( "127.0.0.1", port ) )
            {
                byte[] bytes = Encoding.UTF8.GetBytes( request );
                client.GetStream().Write( bytes, 0, bytes.Length );
                client.Client.Shutdown( SocketShutdown.Send );
                return new StreamReader( client.GetStream() ).ReadToEnd();
            }
        }

        /// <summary>
        /// The trainer answers only after 900 ms, later than a command waits unless the plustime
        /// setting stretches it.
        /// </summary>
        [Fact]
        public void TheServiceAnswersRequestsOverTcpUntilItIsStopped()
        {
            using( Units units = new Units( "130E:4:9:delay=900" ) )
            {
                TcpListener free = new TcpListener( IPAddress.Loopback, 0 );
                free.Start();
                int port = ((IPEndPoint)free.LocalEndpoint).Port;
                free.Stop();

                File.Copy( Program, Path.Combine( units.Folder, "CalveRel.exe" ) );
                File.WriteAllText( Path.Combine( units.Folder, "CalveRel.exe.config" ),
                    "<configuration><appSettings><add key=\"plustime\" value=\"400\"/><add key=\"port\" value=\"" + port +
                    "\"/><add key=\"ports\" value=\"3, 4\"/></appSettings></configuration>" );

                Process service = Process.Start( new ProcessStartInfo( "mono-service", "--no-daemon -l:lock CalveRel.exe" ) { WorkingDirectory = units.Folder, UseShellExecute = false } );
                try
                {
                    string answer = null;
                    for( int i = 0; answer == null; i++ )
                    {
                        try
                        {
                            answer = Send( port, "not xml" );
                        }
                        catch( SocketException ) when( i < 100 )
                        {
                            Thread.Sleep( 100 );
                        }
                    }

                    Assert.Equal( "<document><response>60</response></document>", answer );
                    Assert.Equal( "<document><response>61</response><neg>0</neg><pos>0</pos><ac1>0</ac1><dc1>0</dc1><ac2>0</ac2><dc2>0</dc2><sp3>0</sp3><dc3>0</dc3></document>",
                                  Send( port, "<document><commands type=\"130E\"><command address=\"9\" action=\"checkcomm\"/></commands></document>" ) );
                }
                finally
                {
                    Process.Start( "kill", "-TERM " + service.Id ).WaitForExit();
                    Assert.True( service.WaitForExit( 10000 ) );
                }
            }
        }

        [Fact]
        public void InstallUtilRunsProjectInstaller()
        {
            Process install = Process.Start( new ProcessStartInfo( "mono", "/usr/lib/mono/4.5/installutil.exe CalveRel.exe" )
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true
            } );
            string output = install.StandardOutput.ReadToEnd();
            install.WaitForExit();

            Assert.Equal( 0, install.ExitCode );
            Assert.Contains( "OnCommitted", output );
        }
    }
}
