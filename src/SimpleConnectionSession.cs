/*
 * Creates sessions whose ids come from one static counter shared by all three constructors. Each
 * construction adds one to the counter and takes the new value, so the first session gets id 1 and
 * the next gets 2, whatever protocol they use.
 */
namespace Till.Browser.Connector
{
    public class SimpleConnectionSession : AbstractConnectionSession
    {
        /// <summary>
        /// Counts sessions across every instance. It starts at 0 and is never reset in this class.
        /// </summary>
        private static uint _last_session;

        public SimpleConnectionSession ()
        {
            this._protocol = ConnectionProtocol.Default;
            SimpleConnectionSession._last_session += 1;
            this._session = SimpleConnectionSession._last_session;
        }

        public SimpleConnectionSession (ConnectionProtocol protocol)
        {
            this._protocol = protocol;
            SimpleConnectionSession._last_session += 1;
            this._session = SimpleConnectionSession._last_session;
        }

        public SimpleConnectionSession (string protocolId)
        {
            this._protocol = new ConnectionProtocol (protocolId);
            SimpleConnectionSession._last_session += 1;
            this._session = SimpleConnectionSession._last_session;
        }
    }
}
