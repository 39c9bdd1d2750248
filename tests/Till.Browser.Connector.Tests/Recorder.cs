using System;
using System.Threading.Channels;
using System.Threading.Tasks;
using Xunit;

namespace Till.Browser.Connector.Tests
{
    /// <summary>
    /// One event a connector raised: its kind, the session it came with and its text.
    /// </summary>
    public class Received
    {
        public string Kind;
        public ConnectionSession Session;
        public string Text;
    }

    /// <summary>
    /// Records, in order, every event but SentDataEvent that a connector raises, so that a test can
    /// wait for the next one with a time-out.
    /// </summary>
    public class Recorder
    {
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        private readonly Channel<Received> _received = Channel.CreateUnbounded<Received>();

        public Recorder(Connector connector)
        {
            connector.ConnectionOpenedEvent += () => this.add("opened", null, null);
            connector.ConnectionClosedEvent += () => this.add("closed", null, null);
            connector.ErrorOccurredEvent += error => this.add("error", null, error);
            connector.ReceivedTextMessageEvent += (session, text) => this.add("text", session, text);
            connector.ReceivedTriggerEvent += (session, text) => this.add("trigger", session, text);
            connector.ReceivedAcknowledgeEvent += (session, text) => this.add("acknowledge", session, text);
            connector.ReceivedScriptEvent += (session, text) => this.add("script", session, text);
            connector.ReceivedParametersEvent += (session, parameters) => this.add("parameters", session, parameters.getParameterDescription());
            connector.ReceivedParameterRequestEvent += session => this.add("parameterRequest", session, null);
            connector.SessionCreatedEvent += session => this.add("sessionCreated", session, null);
            connector.SessionDeletedEvent += session => this.add("sessionDeleted", session, null);
        }

        /// <summary>
        /// Waits for the next event and checks that it is of the given kind.
        /// </summary>
        public async Task<Received> next(string kind)
        {
            var received = await this._received.Reader.ReadAsync().AsTask().WaitAsync(Timeout);
            Assert.Equal(kind, received.Kind);
            return received;
        }

        private void add(string kind, ConnectionSession session, string text)
        {
            this._received.Writer.TryWrite(new Received { Kind = kind, Session = session, Text = text });
        }
    }
}
