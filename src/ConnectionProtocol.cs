using System;
using System.Linq;
using System.Text;

namespace Till.Browser.Connector
{
    /// <summary>
    /// The protocol id of a session: exactly 4 bytes in the frame header, so a shorter id is padded
    /// with zero bytes and a longer one is cut. Two protocols are equal when their bytes are.
    /// </summary>
    public class ConnectionProtocol
    {
        public static readonly ConnectionProtocol Default = new ConnectionProtocol("PROT");

        private readonly byte[] _protocol = new byte[4];

        public ConnectionProtocol(byte[] protocol)
        {
            Array.Copy(protocol, this._protocol, Math.Min(protocol.Length, this._protocol.Length));
        }

        public ConnectionProtocol(string protocolId)
            : this(Encoding.ASCII.GetBytes(protocolId))
        {
        }

        public byte[] getAsBuffer()
        {
            return (byte[])this._protocol.Clone();
        }

        public override bool Equals(object obj)
        {
            var anotherProtocol = obj as ConnectionProtocol;
            return anotherProtocol != null && this._protocol.SequenceEqual(anotherProtocol._protocol);
        }

        public override int GetHashCode()
        {
            return BitConverter.ToInt32(this._protocol, 0);
        }

        public override string ToString()
        {
            return Encoding.ASCII.GetString(this._protocol).TrimEnd('\0');
        }
    }
}
