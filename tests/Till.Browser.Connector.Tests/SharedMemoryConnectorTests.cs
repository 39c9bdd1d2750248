using System;
using System.Threading.Tasks;
using Xunit;

namespace Till.Browser.Connector.Tests
{
    /// <summary>
    /// The shared-memory workers hold pool threads while they wait, so the classes that open
    /// shared-memory pairs run one after the other.
    /// </summary>
    [Collection(Collection)]
    public class SharedMemoryConnectorTests
    {
        public const string Collection = "shared memory";

        /// <summary>
        /// Lets a test call submit, as a subclass may, and see what it returns.
        /// </summary>
        private class SubmittingConnector : SharedMemoryConnector
        {
            public SubmittingConnector(string name, SharedMemoryConnectionDescriptor connectionDescriptor)
                : base(name, connectionDescriptor)
            {
            }

            public bool submitData(DeviceData data)
            {
                return this.submit(data, null);
            }
        }

        /// <summary>
        /// A caller's message whose data header does not fit the 80 bytes of the frame header.
        /// </summary>
        private class OversizedHeaderMessage : TextMessage
        {
            public OversizedHeaderMessage()
                : base("too large")
            {
            }

            public override byte[] getHeaderAsByteBuffer()
            {
                return new byte[81];
            }
        }

        /// <summary>
        /// Lets a test change the segment size, as a subclass may.
        /// </summary>
        private class ResizableSharedMemory : SharedMemorySupport
        {
            public ResizableSharedMemory(string prefix)
                : base(prefix)
            {
            }

            public void resize(int size)
            {
                this.MaxSharedDataSize = size;
            }
        }

        [Fact]
        public async Task sharedMemoryLink_carriesMessagesBothWaysAndClosesThePeer()
        {
            var name = "test_" + Guid.NewGuid().ToString("N");
            var descriptor = new SharedMemoryConnectionDescriptor();
            var first = new SubmittingConnector(name, descriptor);
            using var pair = await ConnectorPair.open(first, new SharedMemoryConnector(name, descriptor));

            await Exchanges.typedMessagesArrive(pair.First, pair.SecondEvents);
            await Exchanges.typedMessagesArrive(pair.Second, pair.FirstEvents);
            await Exchanges.parametersArrive(pair.First, pair.SecondEvents);
            await Exchanges.parametersArrive(pair.Second, pair.FirstEvents);
            await Exchanges.sessionsArrive(pair.First, pair.FirstEvents, pair.SecondEvents);
            await Exchanges.sessionsArrive(pair.Second, pair.SecondEvents, pair.FirstEvents);

            // A send that throws is reported as an error and as a failure.
            Assert.False(first.submitData(new OversizedHeaderMessage()));
            Assert.StartsWith("An error occurred during send of device data:", (await pair.FirstEvents.next("error")).Text);

            Assert.True(pair.Second.closeConnection());
            await pair.FirstEvents.next("closed");
            Assert.False(pair.First.isConnected());
        }

        /// <summary>
        /// A new segment size releases the channel; acquiring again maps it anew in that size, so a
        /// frame larger than one segment goes over in parts.
        /// </summary>
        [Fact]
        public async Task sharedMemorySupport_acquiresAgainWithTheNewSegmentSize()
        {
            var name = "test_" + Guid.NewGuid().ToString("N");
            using var server = new ResizableSharedMemory(name);
            using var client = new ResizableSharedMemory(name);
            var connected = new TaskCompletionSource();
            var received = new TaskCompletionSource<int>();
            server.ConnectEvent += host => connected.TrySetResult();
            client.DataReceivedEvent += buffer => received.TrySetResult(buffer.Size);

            Assert.True(server.acquire());
            server.resize(64);
            Assert.True(server.acquire());
            client.resize(64);
            Assert.True(client.acquire());
            await connected.Task.WaitAsync(Recorder.Timeout);

            Assert.True(server.write(new byte[4], new byte[96]));
            Assert.Equal(100, await received.Task.WaitAsync(Recorder.Timeout));
        }
    }
}
