/*
 * Identifies a session by a protocol and a numeric session id. ToString gives a label such as
 * "X:007", with the id padded to at least three digits. Equals matches two sessions when both the
 * id and the protocol are equal.
 */
using System;

namespace Till.Browser.Connector
{
    public abstract class ConnectionSession
    {
        public override string ToString()
        {
            return string.Format ("{0}:{1:d3}", this.getProtocol (), this.getSessionId ());
        }

        public abstract ConnectionProtocol getProtocol ();

        public abstract uint getSessionId ();

        public virtual bool Equals (ConnectionSession anotherConnectionSession)
        {
            if (anotherConnectionSession == null) {
                return false;
            }
            // The cheap numeric id is compared first, so the protocol's Equals runs only when the
            // ids match.
            if (anotherConnectionSession.getSessionId () != this.getSessionId ()) {
                return false;
            }
            return this.getProtocol ().Equals (anotherConnectionSession.getProtocol ());
        }
    }
}
