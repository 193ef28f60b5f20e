/*
 * Runs an XML request against serial devices and writes the outcome into an XML reply. The
 * constructor parses the request. Process then reads document/commands, chooses a handler from its
 * type attribute ("130E" for TrainerInterface devices, "5050" for AlphaInterface devices), runs
 * each command element in order, and writes "61" for success or "60" for failure into
 * document/response. Devices are found by address through Map, which caches address-to-port hits,
 * with a scan of Ports as the fallback. Map is the caller's dictionary, changed in place, so later
 * processors reuse what this one found. ErrorText builds up a trace of the ports checked and the
 * commands processed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace CalveRel
{
    class CommandProcessor
    {
        #region Variables

        private XDocument Doc { get; set; }
        private List<int> Ports { get; set; }
        /// <summary>
        /// Address-to-port cache: an entry is removed when its port stops answering and added when
        /// a scan finds the device.
        /// </summary>
        private Dictionary<int, int> Map { get; set; }

        /// <summary>
        /// Set only when the request fails to parse or an exception escapes a handler. A command
        /// that simply fails returns false and leaves Error false.
        /// </summary>
        public bool Error { get; set; }
        public string ErrorText { get; set; }

        #endregion Variables

        #region Constructor

        /// <summary>
        /// On a parse failure the constructor returns early, so Doc, Ports and Map stay null, and
        /// Process must not be called while Error is set.
        /// </summary>
        public CommandProcessor( List<int> ports, Dictionary<int, int> map, string request )
        {
            Error = false;

            try
            {
                Doc = XDocument.Parse( request );
            }
            catch( Exception e )
            {
                Error = true;
                ErrorText = "Unable to parse request!  " + e.Message + "\n";
                return;
            }

            Ports = ports;
            Map = map;
        }

        #endregion Constructor

        #region Methods

        /// <summary>
        /// reply must already contain document/response. A missing document/commands element or
        /// type attribute throws here, outside the handlers' try blocks. An unknown type counts as
        /// failure without running any command. ErrorText is cleared first, but some paths later
        /// replace it instead of adding to it.
        /// </summary>
        public bool Process( XDocument reply )
        {
            ErrorText = "";
            bool keepGoing;

            XElement commands = Doc.Element( "document" ).Element( "commands" );
            switch( commands.Attribute( "type" ).Value )
            {
                case "130E":
                    keepGoing = process130E( commands, reply );
                    break;

                case "5050":
                    keepGoing = process5050( commands, reply );
                    break;

                default:
                    keepGoing = false;
                    break;
            }

            reply.Element( "document" ).Element( "response" ).Value = keepGoing ? "61" : "60";

            return keepGoing;
        }

        /// <summary>
        /// Commands run in order, and the first failure returns false, leaving whatever earlier
        /// commands already added to the reply. Any parse exception or missing attribute is caught,
        /// sets Error and replaces ErrorText. huntport and any action not listed below do nothing
        /// but are still logged as processed.
        /// </summary>
        private bool process130E( XElement commands, XDocument reply )
        {
            XElement replies = reply.Element( "document" );

            try
            {
                foreach( XElement command in commands.Elements( "command" ) )
                {
                    // Every command needs an integer address attribute, even when it does not use
                    // it; a missing or non-numeric value throws into the catch.
                    int address = int.Parse( command.Attribute( "address" ).Value );

                    // Set Address is processed explicitly
                    if( command.Attribute( "action" ).Value == "setaddress" )
                    {
                        bool bResult = false;

                        if( Map.ContainsKey( address ) )
                        {
                            ErrorText += "Checking " + Map[address].ToString() + "\n";

                            TrainerInterface trainerInterface = new TrainerInterface( Map[address], 0 );

                            if( Map[address] == 0 )
                            {
                                if( trainerInterface.FindTrainerDevice( 2, 0 ) || trainerInterface.FindTrainerDevice( 3, 0 ) || trainerInterface.FindTrainerDevice( 4, 0 ) )
                                {
                                    bResult = trainerInterface.SetAddress( address );
                                }
                            }
                            else
                            {
                                bResult = trainerInterface.SetAddress( address );
                            }

                            // Drops a cached port that failed so the scan below can add the port
                            // it finds; without the Remove, Map.Add would throw on the duplicate
                            // key.
                            if( !bResult )
                            {
                                Map.Remove( address );
                            }
                        }

                        if( !bResult )
                        {
                            foreach( int port in Ports )
                            {
                                ErrorText += "Checking " + port.ToString() + "\n";

                                TrainerInterface trainerInterface = new TrainerInterface( port, 0 );

                                if( port == 0 )
                                {
                                    if( trainerInterface.FindTrainerDevice( 2, 0 ) || trainerInterface.FindTrainerDevice( 3, 0 ) || trainerInterface.FindTrainerDevice( 4, 0 ) )
                                    {
                                        bResult = trainerInterface.SetAddress( address );
                                    }
                                }
                                else
                                {
                                    bResult = trainerInterface.SetAddress( address );
                                }

                                // Stops at the first port that accepts the address and caches that
                                // port.
                                if( bResult )
                                {
                                    Map.Add( address, port );
                                    break;
                                }
                            }
                        }

                        // No port accepted the address, so the whole request fails here and later
                        // commands do not run.
                        if( !bResult )
                        {
                            return false;
                        }

                        ErrorText += "Processed: " + command.ToString() + "\n";
                        continue;
                    }

                    // Every command other than setaddress locates and probes the device first,
                    // huntport included, so each one costs at least one probe.
                    TrainerInterface trainer = getTrainerInterface( address );

                    if( trainer == null )
                    {
                        return false;
                    }

                    switch( command.Attribute( "action" ).Value )
                    {
                        case "huntport":
                            break;

                        // Values are read only after GetInfo succeeds. Each value becomes a child
                        // element directly under document, not under response.
                        case "checkcomm":
                            if( !trainer.GetInfo() )
                            {
                                return false;
                            }

                            replies.Add( createElement( "neg", trainer.Neg.ToString() ) );
                            replies.Add( createElement( "pos", trainer.Pos.ToString() ) );
                            replies.Add( createElement( "ac1", trainer.AC1.ToString() ) );
                            replies.Add( createElement( "dc1", trainer.DC1.ToString() ) );
                            replies.Add( createElement( "ac2", trainer.AC2.ToString() ) );
                            replies.Add( createElement( "dc2", trainer.DC2.ToString() ) );
                            replies.Add( createElement( "sp3", trainer.SP3.ToString() ) );
                            replies.Add( createElement( "dc3", trainer.DC3.ToString() ) );

                            break;

                        // Same as checkcomm but calls GetInfoEx, and reports ac3 where checkcomm
                        // reports sp3.
                        case "checkcommex":
                            if( !trainer.GetInfoEx() )
                            {
                                return false;
                            }

                            replies.Add( createElement( "neg", trainer.Neg.ToString() ) );
                            replies.Add( createElement( "pos", trainer.Pos.ToString() ) );
                            replies.Add( createElement( "ac1", trainer.AC1.ToString() ) );
                            replies.Add( createElement( "dc1", trainer.DC1.ToString() ) );
                            replies.Add( createElement( "ac2", trainer.AC2.ToString() ) );
                            replies.Add( createElement( "dc2", trainer.DC2.ToString() ) );
                            replies.Add( createElement( "ac3", trainer.AC3.ToString() ) );
                            replies.Add( createElement( "dc3", trainer.DC3.ToString() ) );

                            break;

                        case "startcai":
                            if( !trainer.StartCai() )
                            {
                                // These two failures replace ErrorText instead of adding to it, so
                                // the trace gathered so far is lost.
                                ErrorText = "StartCai failed.\n";
                                return false;
                            }
                            break;

                        case "endcai":
                            if( !trainer.EndCai() )
                            {
                                ErrorText = "EndCai failed.\n";
                                return false;
                            }
                            break;

                        case "setvoltages":
                            // Signs are dropped, so "-12" and "12" both pass 12. int.MinValue
                            // makes Math.Abs throw OverflowException, which the catch turns into
                            // an Error.
                            int neg = Math.Abs( int.Parse( command.Attribute( "neg" ).Value ) );
                            int pos = Math.Abs( int.Parse( command.Attribute( "pos" ).Value ) );
                            if( !trainer.SetVoltages( neg, pos ) )
                            {
                                return false;
                            }
                            break;

                        case "setswitches":
                            // A switch counts as on when an attribute with that name is present in
                            // any letter case, whatever its value, so AC1="0" still gives true.
                            bool ac1 = findParameter( command, "AC1" );
                            bool dc1 = findParameter( command, "DC1" );
                            bool ac2 = findParameter( command, "AC2" );
                            bool dc2 = findParameter( command, "DC2" );
                            bool sp3 = findParameter( command, "SP3" );
                            bool dc3 = findParameter( command, "DC3" );
                            if( !trainer.SetSwitches( ac1, dc1, ac2, dc2, sp3, dc3 ) )
                            {
                                return false;
                            }
                            break;

                        case "changeswitch":
                            // value must parse as an integer; the switch name is passed on exactly
                            // as written.
                            if( !trainer.ChangeSwitch( command.Attribute( "switch" ).Value, int.Parse( command.Attribute( "value" ).Value ) ) )
                            {
                                return false;
                            }
                            break;

                        case "sendfaults":
                            if( !trainer.SendFaults( command.Attribute( "faults" ).Value ) )
                            {
                                return false;
                            }
                            break;

                        case "setaux":
                            if( !trainer.SetAux( Math.Abs( int.Parse( command.Attribute( "aux" ).Value ) ) ) )
                            {
                                return false;
                            }
                            break;

                        case "setbncs":
                            if( !trainer.SetBncs( int.Parse( command.Attribute( "input" ).Value ), int.Parse( command.Attribute( "output" ).Value ) ) )
                            {
                                return false;
                            }
                            break;

                        case "setspeaker":
                            if( !trainer.SetSpeaker( int.Parse( command.Attribute( "speaker" ).Value ) ) )
                            {
                                return false;
                            }
                            break;

                        case "setswitchesex":
                            bool ac1ex = findParameter( command, "AC1" );
                            bool dc1ex = findParameter( command, "DC1" );
                            bool ac2ex = findParameter( command, "AC2" );
                            bool dc2ex = findParameter( command, "DC2" );
                            bool ac3ex = findParameter( command, "AC3" );
                            bool dc3ex = findParameter( command, "DC3" );
                            if( !trainer.SetSwitchesEx( ac1ex, dc1ex, ac2ex, dc2ex, ac3ex, dc3ex ) )
                            {
                                return false;
                            }
                            break;

                        case "changeswitchex":
                            if( !trainer.ChangeSwitchEx( command.Attribute( "switch" ).Value, int.Parse( command.Attribute( "value" ).Value ) ) )
                            {
                                return false;
                            }
                            break;

                        case "readchannel":
                            if( !trainer.ReadChannel( int.Parse( command.Attribute( "pc" ).Value ), int.Parse( command.Attribute( "channel" ).Value ) ) )
                            {
                                return false;
                            }
                            // Echoes the request's own pc and channel strings, not the parsed
                            // numbers, so "07" comes back as "07".
                            replies.Add( createElement( "pc", command.Attribute( "pc" ).Value ) );
                            replies.Add( createElement( "channel", command.Attribute( "channel" ).Value ) );
                            replies.Add( createElement( "value", trainer.Channel.ToString() ) );
                            break;

                        case "readmodel":
                            if( !trainer.ReadModel() )
                            {
                                return false;
                            }

                            replies.Add( createElement( "model", trainer.Model.ToString() ) );
                            replies.Add( createElement( "submodel", trainer.SubModel.ToString() ) );
                            replies.Add( createElement( "versionex", trainer.VersionEx.ToString() ) );
                            break;
                    }

                    ErrorText += "Processed: " + command.ToString() + "\n";
                }
            }
            catch( Exception e )
            {
                Error = true;
                ErrorText = "Process Command failed: " + e.Message + "\n";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same shape as process130E but for AlphaInterface devices. setaddress is skipped once its
        /// address parses, nothing is added to ErrorText for each command, and only checkcomm,
        /// readmain and readexternal add reply elements.
        /// </summary>
        private bool process5050( XElement commands, XDocument reply )
        {
            XElement replies = reply.Element( "document" );

            try
            {
                foreach( XElement command in commands.Elements( "command" ) )
                {
                    int address = int.Parse( command.Attribute( "address" ).Value );

                    if( command.Attribute( "action" ).Value == "setaddress" )
                    {
                        continue;
                    }

                    AlphaInterface alpha = getAlphaInterface( address );

                    if( alpha == null )
                    {
                        return false;
                    }

                    switch( command.Attribute( "action" ).Value )
                    {
                        case "checkcomm":
                            if( !alpha.GetInfo() )
                            {
                                return false;
                            }

                            replies.Add( createElement( "dc", alpha.DC.ToString() ) );

                            break;

                        case "startcai":
                            if( !alpha.StartCai() )
                            {
                                return false;
                            }
                            break;

                        case "endcai":
                            if( !alpha.EndCai() )
                            {
                                return false;
                            }
                            break;

                        case "readmain":
                            if( !alpha.ReadMain() )
                            {
                                return false;
                            }

                            replies.Add( createElement( "dc", alpha.DC.ToString() ) );
                            replies.Add( createElement( "monitor", alpha.Monitor.ToString() ) );
                            replies.Add( createElement( "selector", alpha.Selector.ToString() ) );

                            break;

                        case "readexternal":
                            if( !alpha.ReadExternal() )
                            {
                                return false;
                            }

                            replies.Add( createElement( "pc1", alpha.PC1.ToString() ) );
                            replies.Add( createElement( "pc2", alpha.PC2.ToString() ) );
                            replies.Add( createElement( "voltage", alpha.Voltage.ToString() ) );

                            break;

                        case "setprocess":
                            // Only the low 16 bits of process are sent, so 65537 behaves like 1.
                            if( !alpha.SetProcess( int.Parse( command.Attribute( "process" ).Value ) ) )
                            {
                                return false;
                            }
                            break;

                        case "clearfaults":
                            if( !alpha.ClearFaults() )
                            {
                                return false;
                            }
                            break;

                        case "sendfaults":
                            if( !alpha.SendFaults( command.Attribute( "faults" ).Value ) )
                            {
                                return false;
                            }
                            break;
                    }
                }
            }
            catch( Exception e )
            {
                Error = true;
                ErrorText = "Process Command failed: " + e.Message + "\n";
                return false;
            }

            return true;
        }

        // utilities

        private XElement createElement( string name, string value )
        {
            return new XElement( name ) { Value = value };
        }

        /// <summary>
        /// Matches the attribute's local name without regard to case; the attribute's value is
        /// never read.
        /// </summary>
        private bool findParameter( XElement command, string param )
        {
            foreach( var a in command.Attributes() )
            {
                if( a.Name.LocalName.ToLower() == param.ToLower() )
                {
                    return true;
                }
            }

            return false;
        }

        private TrainerInterface getTrainerInterface( int address )
        {
            return getInterface( address );
        }

        /// <summary>
        /// Tries the cached port first and removes the entry if the device no longer answers. Then
        /// it scans Ports in order and caches the first port whose GetInfo probe succeeds, so a
        /// dropped port can be found again by the scan. Each probe opens and closes the port. On
        /// failure ErrorText is replaced, which discards the trace.
        /// </summary>
        private AlphaInterface getAlphaInterface( int address )
        {
            if( Map.ContainsKey( address ) )
            {
                ErrorText += "Checking " + Map[address].ToString() + "\n";
                AlphaInterface alpha = checkAlphaPort( Map[address], address );
                if( alpha != null )
                {
                    return alpha;
                }

                Map.Remove( address );
            }

            // Port 0 is never probed here, unlike in getInterface, which passes it to checkPort.
            foreach( int port in Ports.Where( p => p != 0 ) )
            {
                ErrorText += "Checking " + port.ToString() + "\n";
                AlphaInterface alpha = checkAlphaPort( port, address );
                if( alpha != null )
                {
                    Map.Add( address, port );
                    return alpha;
                }
            }

            ErrorText = "Unable to find device.  ";
            return null;
        }

        /// <summary>
        /// Uses the same cache-then-scan lookup as getAlphaInterface, but for TrainerInterface,
        /// with port 0 included and handled by checkPort.
        /// </summary>
        private TrainerInterface getInterface( int address )
        {
            if( Map.ContainsKey( address ) )
            {
                ErrorText += "Checking " + Map[address].ToString() + "\n";
                TrainerInterface trainer = checkPort( Map[address], address );
                if( trainer != null )
                {
                    return trainer;
                }

                Map.Remove( address );
            }

            foreach( int port in Ports )
            {
                ErrorText += "Checking " + port.ToString() + "\n";
                TrainerInterface trainer = checkPort( port, address );
                if( trainer != null )
                {
                    Map.Add( address, port );
                    return trainer;
                }
            }

            ErrorText = "Unable to find device.  ";
            return null;
        }

        /// <summary>
        /// On port 0 the probe calls FindTrainerDevice with 2, 3, 4 and then 5, stopping at the
        /// first success, whereas setaddress tries only 2 to 4. Any other port is probed with
        /// GetInfo.
        /// </summary>
        private TrainerInterface checkPort( int port, int address )
        {
            TrainerInterface trainerInterface = new TrainerInterface( port, address );

            if( port == 0 )
            {
                if( trainerInterface.FindTrainerDevice( 2, address ) || trainerInterface.FindTrainerDevice( 3, address ) || trainerInterface.FindTrainerDevice( 4, address ) || trainerInterface.FindTrainerDevice( 5, address ) )
                {
                    return trainerInterface;
                }
            }
            else if( trainerInterface.GetInfo() )
            {
                return trainerInterface;
            }

            return null;
        }

        private AlphaInterface checkAlphaPort( int port, int address )
        {
            AlphaInterface alpha = new AlphaInterface( port, address );
            if( alpha.GetInfo() )
            {
                return alpha;
            }

            return null;
        }

        #endregion Methods
    }
}
