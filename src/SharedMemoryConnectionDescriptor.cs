namespace Till.Browser.Connector
{
    /// <summary>
    /// Describes a shared-memory link; the channel's name is the connector's name.
    /// </summary>
    public class SharedMemoryConnectionDescriptor : ConnectionDescriptor
    {
        public string getConnectionDescription()
        {
            return "shared memory";
        }

        public ConnectionType getConnectionType()
        {
            return ConnectionType.SharedMemory;
        }
    }
}
