/*
 * Kinds of transport a connection descriptor can report.
 */
namespace Till.Browser.Connector {
    public enum ConnectionType {
        Socket,
        Pipe,
        SharedMemory
    }
}
