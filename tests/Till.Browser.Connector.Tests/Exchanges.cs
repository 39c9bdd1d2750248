/*
 * Shared steps that connector tests call with a sender and the Recorder of the other end. Each
 * step sends and then awaits the recorded events in sending order, so the transport must keep that
 * order. sessionsArrive also takes the sender's own recorder, because the creating end raises its
 * own created and deleted events with the same session object.
 */
using System.Threading.Tasks;
using Xunit;

namespace Till.Browser.Connector.Tests
{
    /// <summary>
    /// Typed messages, parameters and sessions from one end of a connected pair to the other, for
    /// either transport.
    /// </summary>
    public static class Exchanges
    {
        public static async Task typedMessagesArrive(Connector sender, Recorder peer)
        {
            // Characters outside Latin-1, such as the CJK characters and the euro sign, test the
            // UTF-16 round trip beyond single-byte text.
            sender.sendTextMessage("Grüße, 世界");
            sender.sendTrigger("start");
            sender.sendAcknowledge("ok");
            sender.sendScript("print('€')");
            Assert.Equal("Grüße, 世界", (await peer.next("text")).Text);
            Assert.Equal("start", (await peer.next("trigger")).Text);
            Assert.Equal("ok", (await peer.next("acknowledge")).Text);
            Assert.Equal("print('€')", (await peer.next("script")).Text);
        }

        public static async Task parametersArrive(Connector sender, Recorder peer)
        {
            sender.sendParameters(new DeviceParameterData("exposure=20ms"));
            sender.requestParameters();
            Assert.Equal("exposure=20ms", (await peer.next("parameters")).Text);
            await peer.next("parameterRequest");
        }

        public static async Task sessionsArrive(Connector sender, Recorder senderEvents, Recorder peer)
        {
            var session = sender.createSession();
            Assert.Same(session, (await senderEvents.next("sessionCreated")).Session);
            var created = (await peer.next("sessionCreated")).Session;
            // The peer's session is a separate object decoded from the frame, so it is compared by
            // Equals and ToString rather than by Same. Its text is the protocol id, a colon and at
            // least three digits.
            Assert.True(session.Equals(created));
            Assert.Equal(session.ToString(), created.ToString());
            Assert.Matches("^PROT:\\d{3,}$", created.ToString());

            // One script inside the session and one outside it check that a session travels with a
            // message only when one is given.
            sender.sendScript("in session", session);
            sender.sendScript("without session");
            Assert.True(session.Equals((await peer.next("script")).Session));
            Assert.Null((await peer.next("script")).Session);

            sender.deleteSession(session);
            Assert.Same(session, (await senderEvents.next("sessionDeleted")).Session);
            Assert.True(session.Equals((await peer.next("sessionDeleted")).Session));
        }
    }
}
