using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Xunit;
using static CalveRel.Tests.Units;

namespace CalveRel.Tests
{
    /// <summary>
    /// 5050 commands through CommandProcessor against stand-in units on COM3 and COM4.
    /// </summary>
    public class AlphaTests
    {
        private static readonly List<int> Ports = new List<int> { 0, 3, 4 };

        [Fact]
        public void CheckCommReadMainAndReadExternalReportEachUnitsReadings()
        {
            using( Units units = new Units( "5050:3:5:dc=1,monitor=0,selector=3,pc1=1,pc2=0,voltage=12", "5050:4:6:dc=0,monitor=1,selector=4,pc1=0,pc2=1,voltage=24" ) )
            {
                Dictionary<int, int> map = new Dictionary<int, int>();

                XDocument reply = Run( Ports, map,
                    "<command address=\"6\" action=\"setaddress\"/><command address=\"5\" action=\"checkcomm\"/>" +
                    "<command address=\"5\" action=\"readmain\"/><command address=\"5\" action=\"readexternal\"/>" +
                    "<command address=\"6\" action=\"readmain\"/><command address=\"6\" action=\"readexternal\"/>", "5050" );

                Assert.Equal( "<response>61</response><dc>0</dc>" +
                              "<dc>1</dc><monitor>0</monitor><selector>3</selector><pc1>1</pc1><pc2>0</pc2><voltage>12</voltage>" +
                              "<dc>0</dc><monitor>1</monitor><selector>4</selector><pc1>0</pc1><pc2>1</pc2><voltage>24</voltage>",
                              string.Concat( reply.Root.Elements() ) );
                Assert.Equal( new Dictionary<int, int> { { 5, 3 }, { 6, 4 } }, map );
                units.WaitFor( "5050@6: line 23 cleared" );
            }
        }

        [Fact]
        public void SetProcessSendsTheProcessNumber()
        {
            using( Units units = new Units( "5050:3:5" ) )
            {
                Assert.Equal( "61", Value( Run( Ports, new Dictionary<int, int>(), "<command address=\"5\" action=\"setprocess\" process=\"40961\"/>", "5050" ), "response" ) );
                units.WaitFor( "5050@5: process 40961" );

                // A unit that stops answering amid the bits fails the command without an exception.
                CommandProcessor processor = Request( Ports, new Dictionary<int, int>(), "<command address=\"5\" action=\"setprocess\" process=\"40961\"/>", "5050" );
                using( units.Hang( 4000 ) )
                {
                    Assert.False( processor.Process( XDocument.Parse( "<document><response>60</response></document>" ) ) );
                }
                Assert.Equal( "Checking 3\n", processor.ErrorText );
            }
        }

        [Fact]
        public void FaultsAndCaiSetAndClearTheUnitsLines()
        {
            using( Units units = new Units( "5050:3:5" ) )
            {
                Dictionary<int, int> map = new Dictionary<int, int>();

                XDocument reply = Run( Ports, map,
                    "<command address=\"5\" action=\"startcai\"/><command address=\"5\" action=\"sendfaults\" faults=\"F12,E3\"/>" +
                    "<command address=\"5\" action=\"clearfaults\"/><command address=\"5\" action=\"endcai\"/>", "5050" );

                Assert.Equal( "61", Value( reply, "response" ) );
                units.WaitFor( "5050@5: line 11 set" );
                units.WaitFor( "5050@5: line 2 cleared" );
                units.WaitFor( "5050@5: lines cleared", 3 );

                Assert.Equal( "60", Value( Run( Ports, map, "<command address=\"5\" action=\"sendfaults\" faults=\"F\"/>", "5050" ), "response" ) );
            }
        }
    }
}
