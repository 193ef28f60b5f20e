using System.Collections.Generic;
using System.Xml.Linq;
using Xunit;
using static CalveRel.Tests.Units;

namespace CalveRel.Tests
{
    /// <summary>
    /// The paths CommandProcessor checks itself: the request, its type, and finding the unit.
    /// </summary>
    public class CommandProcessorTests
    {
        [Fact]
        public void ARequestThatIsNotXmlIsAnError()
        {
            CommandProcessor processor = new CommandProcessor( new List<int>(), new Dictionary<int, int>(), "<document><commands>" );

            Assert.True( processor.Error );
            Assert.StartsWith( "Unable to parse request!", processor.ErrorText );
        }

        [Fact]
        public void AnUnknownTypeAnswers60()
        {
            Assert.Equal( "60", Value( Run( new List<int>(), new Dictionary<int, int>(), "<command address=\"5\" action=\"checkcomm\"/>", "5051" ), "response" ) );
        }

        [Fact]
        public void AnAddressNoUnitAnswersIsNotFound()
        {
            using( Units units = new Units( "130E:4:9", "5050:3:5" ) )
            {
                foreach( string type in new[] { "130E", "5050" } )
                {
                    Dictionary<int, int> map = new Dictionary<int, int>();
                    XDocument reply = XDocument.Parse( "<document><response>60</response></document>" );
                    CommandProcessor processor = Request( new List<int> { 3, 4 }, map, "<command address=\"8\" action=\"checkcomm\"/>", type );

                    Assert.False( processor.Process( reply ) );
                    Assert.Equal( "60", Value( reply, "response" ) );
                    Assert.StartsWith( "Unable to find device.", processor.ErrorText );
                    Assert.Empty( map );
                }
            }
        }

        [Fact]
        public void AMappedPortThatNoLongerAnswersIsForgottenAndTheUnitFoundAgain()
        {
            using( Units units = new Units( "130E:4:9", "5050:3:5" ) )
            {
                List<int> ports = new List<int> { 3, 4 };
                Dictionary<int, int> map = new Dictionary<int, int> { { 9, 3 }, { 5, 4 } };

                Assert.Equal( "61", Value( Run( ports, map, "<command address=\"9\" action=\"checkcomm\"/>" ), "response" ) );
                Assert.Equal( "61", Value( Run( ports, map, "<command address=\"5\" action=\"checkcomm\"/>", "5050" ), "response" ) );
                Assert.Equal( new Dictionary<int, int> { { 9, 4 }, { 5, 3 } }, map );

                map[9] = 3;
                Assert.Equal( "61", Value( Run( ports, map, "<command address=\"9\" action=\"setaddress\"/>" ), "response" ) );
                Assert.Equal( 4, map[9] );
            }
        }
    }
}
