/*
 * Sessions built on this class keep their protocol and session id in protected fields, which
 * subclasses set and the two getters return unchanged.
 */
namespace Till.Browser.Connector
{
    public abstract class AbstractConnectionSession : ConnectionSession
    {
        protected ConnectionProtocol _protocol;

        protected uint _session;

        public override ConnectionProtocol getProtocol ()
        {
            return this._protocol;
        }

        public override uint getSessionId ()
        {
            return this._session;
        }
    }
}
