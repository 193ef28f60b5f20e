using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Xunit;
using static CalveRel.Tests.Units;

namespace CalveRel.Tests
{
    /// <summary>
    /// 130E commands through CommandProcessor against the stand-in trainer on COM4 (COM3 is not
    /// there) or on USB.
    /// </summary>
    public class TrainerTests
    {
        private static readonly List<int> Ports = new List<int> { 3, 4 };

        [Fact]
        public void SetAddressGivesTheTrainerItsAddressAndHuntPortFindsIt()
        {
            using( Units units = new Units( "130E:4:0" ) )
            {
                Dictionary<int, int> map = new Dictionary<int, int>();

                XDocument reply = Run( Ports, map, "<command address=\"9\" action=\"setaddress\"/><command address=\"9\" action=\"huntport\"/>" );

                Assert.Equal( "61", Value( reply, "response" ) );
                Assert.Equal( 4, map[9] );
                units.WaitFor( "130E@9: address 9" );
            }
        }

        [Fact]
        public void SetAddressAndCheckCommWorkOnTheUsbTrainer()
        {
            using( Units units = new Units( "130E:0:0:model=3" ) )
            {
                Dictionary<int, int> map = new Dictionary<int, int>();

                XDocument reply = Run( new List<int> { 0 }, map, "<command address=\"21\" action=\"setaddress\"/><command address=\"21\" action=\"setvoltages\" neg=\"-6\" pos=\"15\"/><command address=\"21\" action=\"checkcomm\"/>" );

                Assert.Equal( "61", Value( reply, "response" ) );
                Assert.Equal( 0, map[21] );
                Assert.Equal( new[] { "6", "15" }, new[] { Value( reply, "neg" ), Value( reply, "pos" ) } );
                units.WaitFor( "usb/vid_0e64&pid_0003 130E@21: voltages neg 6 pos 15" );
            }
        }

        [Fact]
        public void CheckCommAndCheckCommExReadTheVoltagesAndSwitchesSet()
        {
            using( Units units = new Units( "130E:4:9" ) )
            {
                XDocument reply = Run( Ports, new Dictionary<int, int>(),
                    "<command address=\"9\" action=\"setvoltages\" neg=\"-12\" pos=\"5\"/>" +
                    "<command address=\"9\" action=\"setswitches\" ac1=\"\" DC2=\"0\" sp3=\"\"/><command address=\"9\" action=\"checkcomm\"/>" +
                    "<command address=\"9\" action=\"setswitchesex\" dc1=\"\" ac3=\"\" dc3=\"\"/><command address=\"9\" action=\"checkcommex\"/>" );

                Assert.Equal( "61", Value( reply, "response" ) );
                Assert.Equal( "<neg>12</neg><pos>5</pos><ac1>1</ac1><dc1>0</dc1><ac2>0</ac2><dc2>1</dc2><sp3>1</sp3><dc3>0</dc3>" +
                              "<neg>12</neg><pos>5</pos><ac1>0</ac1><dc1>1</dc1><ac2>0</ac2><dc2>0</dc2><ac3>1</ac3><dc3>1</dc3>",
                              string.Concat( reply.Root.Elements().Skip( 1 ) ) );
                units.WaitFor( "switches 0x19" );
            }
        }

        [Fact]
        public void ChangeSwitchChangesOnlyTheNamedSwitchAndRefusesAnUnknownName()
        {
            using( Units units = new Units( "130E:4:9" ) )
            {
                Dictionary<int, int> map = new Dictionary<int, int>();

                XDocument reply = Run( Ports, map,
                    "<command address=\"9\" action=\"setswitches\" ac1=\"\" dc3=\"\"/><command address=\"9\" action=\"changeswitch\" switch=\"DC2\" value=\"1\"/>" +
                    "<command address=\"9\" action=\"changeswitchex\" switch=\"ac3\" value=\"2\"/><command address=\"9\" action=\"changeswitch\" switch=\"ac1\" value=\"0\"/>" +
                    "<command address=\"9\" action=\"checkcommex\"/>" );

                Assert.Equal( "<ac1>0</ac1><dc1>0</dc1><ac2>0</ac2><dc2>1</dc2><ac3>1</ac3><dc3>1</dc3>", string.Concat( reply.Root.Elements().Skip( 3 ) ) );
                Assert.Equal( "60", Value( Run( Ports, map, "<command address=\"9\" action=\"changeswitch\" switch=\"AC3\" value=\"1\"/>" ), "response" ) );
                Assert.Equal( "60", Value( Run( Ports, map, "<command address=\"9\" action=\"changeswitchex\" switch=\"SP3\" value=\"1\"/>" ), "response" ) );
                Assert.Equal( 1, units.WaitFor( "switches 0x38" ) );
            }
        }

        [Fact]
        public void SendFaultsSendsEachEntryAndStopsAtABadOne()
        {
            using( Units units = new Units( "130E:4:9" ) )
            {
                Dictionary<int, int> map = new Dictionary<int, int>();

                Assert.Equal( "61", Value( Run( Ports, map, "<command address=\"9\" action=\"sendfaults\" faults=\"F12,F3,,E3,F1\"/>" ), "response" ) );
                units.WaitFor( "faults 1,12" );

                Assert.Equal( "60", Value( Run( Ports, map, "<command address=\"9\" action=\"sendfaults\" faults=\"F7,F1234,F8\"/>" ), "response" ) );
                units.WaitFor( "faults 1,7,12" );
                Assert.Equal( 0, units.WaitFor( "faults 1,7,8,12", 0 ) );
            }
        }

        [Fact]
        public void AuxBncsSpeakerAndCaiReachTheTrainer()
        {
            using( Units units = new Units( "130E:4:9" ) )
            {
                XDocument reply = Run( Ports, new Dictionary<int, int>(),
                    "<command address=\"9\" action=\"startcai\"/><command address=\"9\" action=\"setaux\" aux=\"-3\"/>" +
                    "<command address=\"9\" action=\"setbncs\" input=\"1\" output=\"2\"/><command address=\"9\" action=\"setspeaker\" speaker=\"1\"/>" +
                    "<command address=\"9\" action=\"endcai\"/>" );

                Assert.Equal( "61", Value( reply, "response" ) );
                foreach( string state in new[] { "cai on", "aux 3", "bncs input 1 output 2", "speaker 1", "cai off" } )
                {
                    units.WaitFor( "130E@9: " + state );
                }
            }
        }

        [Fact]
        public void ReadChannelAndReadModelReturnTheTrainersValues()
        {
            using( Units units = new Units( "130E:4:9:model=4,submodel=2,version=7,r1.2=1000,r2.1=5" ) )
            {
                XDocument reply = Run( Ports, new Dictionary<int, int>(),
                    "<command address=\"9\" action=\"readchannel\" pc=\"1\" channel=\"2\"/><command address=\"9\" action=\"readmodel\"/>" );

                Assert.Equal( "<pc>1</pc><channel>2</channel><value>1000</value><model>4</model><submodel>2</submodel><versionex>7</versionex>",
                              string.Concat( reply.Root.Elements().Skip( 1 ) ) );
            }
        }
    }
}
