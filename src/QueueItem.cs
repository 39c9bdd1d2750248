/*
 * Holds a header byte array and a data byte array together as one entry.
 */
namespace Till.Browser.Connector
{
    internal class QueueItem
    {
        public QueueItem (byte[] header, byte[] data)
        {
            this.header = header;
            this.data = data;
        }

        public byte[] data;

        public byte[] header;
    }
}
