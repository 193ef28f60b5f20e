using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Xunit;

// The stand-in units are linked in the working directory, which the whole process shares.
[assembly: CollectionBehavior( DisableTestParallelization = true )]

namespace CalveRel.Tests
{
    /// <summary>
    /// Runs stubs/devices.py in a folder of its own, made the working directory, and gathers what
    /// the units print.
    /// </summary>
    sealed class Units : IDisposable
    {
        public string Folder { get; private set; }
        private Process Devices { get; set; }
        private List<string> Printed { get; set; }

        public Units( params string[] specs )
        {
            Folder = Path.Combine( Path.GetTempPath(), Path.GetRandomFileName() );
            Directory.CreateDirectory( Folder );
            Directory.SetCurrentDirectory( Folder );
            Printed = new List<string>();

            Devices = Process.Start( new ProcessStartInfo( "python3", "-u \"" + Stub( "devices.py" ) + "\" " + string.Join( " ", specs ) )
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardOutput = true
            } );
            Devices.OutputDataReceived += ( sender, e ) => { lock( Printed ) { if( e.Data != null ) Printed.Add( e.Data ); } };
            Devices.BeginOutputReadLine();
            WaitFor( "ready" );
        }

        public static string Stub( string name )
        {
            DirectoryInfo dir = new DirectoryInfo( AppDomain.CurrentDomain.BaseDirectory );
            while( !File.Exists( Path.Combine( dir.FullName, "stubs", name ) ) )
            {
                dir = dir.Parent;
            }
            return Path.Combine( dir.FullName, "stubs", name );
        }

        /// <summary>
        /// How many printed lines end with text, once at least count of them are there or after
        /// five seconds.
        /// </summary>
        public int WaitFor( string text, int count = 1 )
        {
            for( int i = 0; ; i++ )
            {
                int found;
                lock( Printed )
                {
                    found = Printed.Count( line => line.EndsWith( text ) );
                }
                if( found >= count || i == 100 )
                {
                    Assert.True( found >= count, "The units did not print: " + text );
                    return found;
                }
                Thread.Sleep( 50 );
            }
        }

        /// <summary>
        /// Stops the units after delay milliseconds, as a unit that hangs: they answer no more.
        /// </summary>
        public Timer Hang( int delay )
        {
            return new Timer( state => Process.Start( "kill", "-STOP " + Devices.Id ).WaitForExit(), null, delay, Timeout.Infinite );
        }

        /// <summary>
        /// The CommandProcessor of one request of these commands.
        /// </summary>
        public static CommandProcessor Request( List<int> ports, Dictionary<int, int> map, string commands, string type = "130E" )
        {
            return new CommandProcessor( ports, map, "<document><commands type=\"" + type + "\">" + commands + "</commands></document>" );
        }

        /// <summary>
        /// Runs one request as TrainerService does.
        /// </summary>
        public static XDocument Run( List<int> ports, Dictionary<int, int> map, string commands, string type = "130E" )
        {
            XDocument reply = XDocument.Parse( "<document><response>60</response></document>" );
            Request( ports, map, commands, type ).Process( reply );
            return reply;
        }

        public static string Value( XDocument reply, string name, int index = 0 )
        {
            return reply.Root.Elements( name ).ElementAt( index ).Value;
        }

        public void Dispose()
        {
            Devices.Kill();
            Devices.WaitForExit();
            Directory.SetCurrentDirectory( Path.GetTempPath() );
            Directory.Delete( Folder, true );
        }
    }
}
