using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace Till.Browser.Connector.Tests
{
    /// <summary>
    /// Two connectors opened against each other, each with a recorder of its events.
    /// </summary>
    public sealed class ConnectorPair : IDisposable
    {
        public Connector First;
        public Connector Second;
        public Recorder FirstEvents;
        public Recorder SecondEvents;

        /// <summary>
        /// Opens the first end (which waits for its peer), then the second, and waits until both
        /// have raised ConnectionOpenedEvent.
        /// </summary>
        public static async Task<ConnectorPair> open(Connector first, Connector second)
        {
            var pair = new ConnectorPair { First = first, Second = second, FirstEvents = new Recorder(first), SecondEvents = new Recorder(second) };
            Assert.True(first.openConnection());
            Assert.True(second.openConnection());
            await pair.FirstEvents.next("opened");
            await pair.SecondEvents.next("opened");
            return pair;
        }

        public static Task<ConnectorPair> openSockets(bool useAsynchronousSend = false, bool useSendQueue = false)
        {
            var descriptor = socketDescriptor();
            var first = new SocketConnector("first", descriptor) { UseAsynchronousSend = useAsynchronousSend, UseSendQueue = useSendQueue };
            return open(first, new SocketConnector("second", descriptor));
        }

        /// <summary>
        /// A descriptor that connects to and listens on a port that is free now.
        /// </summary>
        public static SocketConnectionDescriptor socketDescriptor()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return new SocketConnectionDescriptor { PortToConnect = port, PortToListen = port };
        }

        public void Dispose()
        {
            this.First.Dispose();
            this.Second.Dispose();
        }
    }
}
