using System;
using System.Threading.Tasks;
using Xunit;

namespace Till.Browser.Connector.Tests
{
    public class SharedMemoryConnectorTests
    {
        [Fact]
        public async Task sharedMemoryLink_carriesMessagesBothWaysAndClosesThePeer()
        {
            var name = "test_" + Guid.NewGuid().ToString("N");
            var descriptor = new SharedMemoryConnectionDescriptor();
            using var pair = await ConnectorPair.open(new SharedMemoryConnector(name, descriptor), new SharedMemoryConnector(name, descriptor));

            await Exchanges.typedMessagesArrive(pair.First, pair.SecondEvents);
            await Exchanges.typedMessagesArrive(pair.Second, pair.FirstEvents);
            await Exchanges.parametersArrive(pair.First, pair.SecondEvents);
            await Exchanges.parametersArrive(pair.Second, pair.FirstEvents);
            await Exchanges.sessionsArrive(pair.First, pair.FirstEvents, pair.SecondEvents);
            await Exchanges.sessionsArrive(pair.Second, pair.SecondEvents, pair.FirstEvents);

            Assert.True(pair.Second.closeConnection());
            await pair.FirstEvents.next("closed");
            Assert.False(pair.First.isConnected());
        }
    }
}
