namespace Till.Browser.Connector
{
    /// <summary>
    /// Pairs a header buffer with its data buffer, keeping both as given without copying them.
    /// </summary>
    internal class QueueItem
    {
        public QueueItem (byte[] h, byte[] d)
        {
            this.header = h;
            this.data = d;
        }

        public byte[] data;

        public byte[] header;
    }
}
