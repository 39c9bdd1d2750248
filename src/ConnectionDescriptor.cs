using System;

namespace Till.Browser.Connector {
    /// <summary>
    /// Description of a connection target
    /// </summary>
    public interface ConnectionDescriptor {
        /// <summary>
        /// Returns a brief descriptive representation of the connection
        /// </summary>
        String getConnectionDescription();

        /// <summary>
        /// Returns the type of this descriptor
        /// </summary>
        ConnectionType getConnectionType();
    }
}
