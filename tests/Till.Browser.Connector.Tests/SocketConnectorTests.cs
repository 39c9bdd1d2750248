/*
 * Exercises the socket connector end to end. Most tests open a connected pair through
 * ConnectorPair.openSockets, drive one end, and await events on the other end through a Recorder,
 * which fails if the next event has a different kind or does not arrive within its ten-second
 * time-out. Shared routines in Exchanges cover typed messages, parameters and sessions. The
 * remaining tests check status text, byte counts and timestamps, errors raised when no link
 * exists, rejection of malformed frames, and ordered delivery with asynchronous sending. Tests
 * that use SocketSupport directly bypass the connector.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Till.Browser.Connector.Tests
{
    /// <summary>
    /// Carries no Collection attribute, so it is not run in sequence with the shared-memory
    /// classes.
    /// </summary>
    public class SocketConnectorTests
    {
        [Fact]
        public async Task socketLink_opensBothEndsAndClosesBoth()
        {
            using var pair = await ConnectorPair.openSockets();
            foreach (var end in new[] { pair.First, pair.Second })
            {
                Assert.True(end.isConnected());
                Assert.StartsWith("Connected to ", end.getConnectionStatus().getStatusText());
            }

            // Closing one end must raise "closed" on both recorders, so the far end notices the
            // link dropping without calling closeConnection itself.
            Assert.True(pair.First.closeConnection());
            await pair.FirstEvents.next("closed");
            await pair.SecondEvents.next("closed");
            Assert.False(pair.First.isConnected());
            Assert.False(pair.Second.isConnected());
        }

        [Fact]
        public void stillConnected_tellsALiveLinkFromAStoppedOne()
        {
            // The same descriptor feeds both bare supports, so the test relies on its connect host
            // and port reaching the port it listens on.
            var descriptor = ConnectorPair.socketDescriptor();
            using var listening = new SocketSupport();
            using var connecting = new SocketSupport();
            Assert.True(listening.startListen(descriptor.PortToListen));
            Assert.True(connecting.startConnect(descriptor.HostToConnect, descriptor.PortToConnect));
            Assert.True(connecting.stillConnected());

            // Only the connecting side is stopped, and stillConnected must then report false for
            // it.
            connecting.stop();
            Assert.False(connecting.stillConnected());
        }

        [Fact]
        public async Task typedMessages_arriveWithTheSameText()
        {
            using var pair = await ConnectorPair.openSockets();
            await Exchanges.typedMessagesArrive(pair.First, pair.SecondEvents);
        }

        [Fact]
        public async Task parametersAndRequests_arriveAsTheirEvents()
        {
            using var pair = await ConnectorPair.openSockets();
            await Exchanges.parametersArrive(pair.First, pair.SecondEvents);
        }

        [Fact]
        public async Task sessions_arriveEqualAndTagTheirMessages()
        {
            using var pair = await ConnectorPair.openSockets();
            await Exchanges.sessionsArrive(pair.First, pair.FirstEvents, pair.SecondEvents);
        }

        [Fact]
        public async Task sendData_raisesTheEventOfTheDataType()
        {
            using var pair = await ConnectorPair.openSockets();
            // A TriggerDeviceData sent through sendData arrives as a "trigger" event, not "text",
            // so the receiver dispatches on the data's type rather than on the send method.
            pair.First.sendData(new TriggerDeviceData("from the caller"));
            Assert.Equal("from the caller", (await pair.SecondEvents.next("trigger")).Text);
        }

        /// <summary>
        /// Each row pairs the action name expected after "Not connected - unable to " with a call
        /// to make. createSession and deleteSession both expect "send session".
        /// </summary>
        public static IEnumerable<object[]> NotConnectedCalls()
        {
            yield return new object[] { "send text message", (Action<Connector>)(c => c.sendTextMessage("x")) };
            yield return new object[] { "send trigger", (Action<Connector>)(c => c.sendTrigger("x")) };
            yield return new object[] { "send acknowledge", (Action<Connector>)(c => c.sendAcknowledge("x")) };
            yield return new object[] { "send script", (Action<Connector>)(c => c.sendScript("x")) };
            yield return new object[] { "send parameters", (Action<Connector>)(c => c.sendParameters(new DeviceParameterData("x"))) };
            yield return new object[] { "request parameters", (Action<Connector>)(c => c.requestParameters()) };
            yield return new object[] { "send data", (Action<Connector>)(c => c.sendData(new TextMessage("x"))) };
            yield return new object[] { "send session", (Action<Connector>)(c => c.createSession()) };
            yield return new object[] { "send session", (Action<Connector>)(c => c.deleteSession(new SimpleConnectionSession())) };
        }

        [Theory]
        [MemberData(nameof(NotConnectedCalls))]
        public void notConnected_raisesTheErrorAndKeepsIt(string what, Action<Connector> call)
        {
            // The connector is never opened, so every call takes the not-connected path.
            using var connector = new SocketConnector("alone", ConnectorPair.socketDescriptor());
            var errors = new List<string>();
            connector.ErrorOccurredEvent += errors.Add;

            call(connector);

            // Exactly one error is expected: a single refused call must raise the event once.
            Assert.Equal(new[] { "Not connected - unable to " + what }, errors);
            Assert.Equal(errors[0], connector.getConnectionStatus().getLastErrorMessage());
        }

        [Fact]
        public void openConnection_withoutDescriptorFails()
        {
            // With a null descriptor, openConnection returns false rather than throwing.
            using var connector = new SocketConnector("none", null);
            Assert.False(connector.openConnection());
        }

        /// <summary>
        /// The first row zeroes the first two bytes and must fail the magic check. The second row's
        /// bytes get past that check, since its expected error is the version mismatch.
        /// </summary>
        [Theory]
        [InlineData(new byte[] { 0x00, 0x00, 0x05, 0x02 }, "Fatal error - Unable to parse data header, the magic bytes are missing!")]
        [InlineData(new byte[] { 0x34, 0x12, 0x04, 0x02 }, "Error - Version mismatch.")]
        public async Task badFrame_raisesTheErrorAndClosesTheLink(byte[] frameStart, string error)
        {
            var descriptor = ConnectorPair.socketDescriptor();
            using var connector = new SocketConnector("listening", descriptor);
            var events = new Recorder(connector);
            Assert.True(connector.openConnection());
            using var peer = new SocketSupport();
            Assert.True(peer.startConnect(descriptor.HostToConnect, descriptor.PortToConnect));
            await events.next("opened");

            // The start is zero-padded to a 100-byte frame and sent raw from a bare SocketSupport,
            // bypassing the connector's own framing.
            var frame = new byte[100];
            frameStart.CopyTo(frame, 0);
            peer.sendBytesSynchronous(frame, 0, frame.Length);

            Assert.StartsWith(error, (await events.next("error")).Text);
            // After reporting the bad frame, the connector closes the link itself.
            await events.next("closed");
            Assert.False(connector.isConnected());
        }

        [Fact]
        public async Task status_holdsTimesAndByteCountsAfterTraffic()
        {
            using var pair = await ConnectorPair.openSockets();
            var before = DateTime.Now;
            pair.First.sendTextMessage("abc");
            await pair.SecondEvents.next("text");

            var sent = pair.First.getConnectionStatus();
            var received = pair.Second.getConnectionStatus();
            // Both ends count the same 6 bytes for the three-character text, so sender and
            // receiver agree on the last message's size.
            Assert.Equal(6, sent.getLastSendByteCount());
            Assert.Equal(6, received.getLastRecievedByteCount());
            // Each start timestamp must fall no earlier than the clock reading taken before the
            // send and no later than its own end timestamp.
            Assert.InRange(sent.getLastSendStartTimestamp(), before, sent.getLastSendEndTimestamp());
            Assert.InRange(received.getLastReceivedStartTimestamp(), before, received.getLastReceivedEndTimestamp());
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task asynchronousSend_deliversAllInOrder(bool useSendQueue)
        {
            // The second argument is the theory's useSendQueue, so the same sequence runs both
            // with and without the send queue.
            using var pair = await ConnectorPair.openSockets(true, useSendQueue);
            // Each SentDataEvent signals once, so Wait succeeds only when all 50 sends have been
            // reported.
            var sentEvents = new CountdownEvent(50);
            pair.First.SentDataEvent += bytes => sentEvents.Signal();

            var messages = Enumerable.Range(0, 50).Select(i => "message " + i).ToList();
            messages.ForEach(pair.First.sendTextMessage);

            foreach (var message in messages)
            {
                // The channel hands events out first in, first out, so reading in list order
                // checks that messages arrive in the order they were sent.
                Assert.Equal(message, (await pair.SecondEvents.next("text")).Text);
            }
            Assert.True(sentEvents.Wait(Recorder.Timeout));
        }
    }
}
