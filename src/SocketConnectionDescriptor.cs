using System;

namespace Till.Browser.Connector {
    /// <summary>
    /// Defaults to connecting to and listening on local port 12345.
    /// </summary>
    public class SocketConnectionDescriptor : ConnectionDescriptor {
        public SocketConnectionDescriptor() {
            this.HostToConnect = "127.0.0.1";
            this.PortToConnect = 12345;
            this.PortToListen = 12345;
        }
        public String HostToConnect { get; set; }
        public int PortToConnect { get; set; }
        public int PortToListen { get; set; }

        public string getConnectionDescription() {
            return String.Format("{0}:{1}", this.HostToConnect, this.PortToConnect);
        }

        public ConnectionType getConnectionType() {
            return ConnectionType.Socket;
        }
    }
}
