/*
 * Session rebuilt from received bytes, wrapping the raw protocol bytes in a ConnectionProtocol
 * alongside the session number.
 */
namespace Till.Browser.Connector {
    public class ReceivedConnectionSession : AbstractConnectionSession {
        public ReceivedConnectionSession(byte[] protocol, uint session) {
            this._protocol = new ConnectionProtocol(protocol);
            this._session = session;
        }        
    }
}
