/*
 * Unit checks of encoding rules that need no connection: UTF-16 string metadata, the four-byte
 * protocol id, the session header's length check and the factory's null for a type without a data
 * class.
 */
using System;
using System.Text;
using Xunit;

namespace Till.Browser.Connector.Tests
{
    public class MessageRulesTests
    {
        [Fact]
        public void stringMetadata_givesUtf16LittleEndianAndReadsItBack()
        {
            var metadata = new StringMetadata("Grüße €");
            var bytes = metadata.getAsByteArray();
            // 'G' and 'r' are ASCII, so each gives its byte followed by 0; 'ü' is U+00FC and gives
            // FC 00. The final '€' is U+20AC, so in little-endian order the last two bytes are AC
            // 20.
            Assert.Equal(new byte[] { 0x47, 0x00, 0x72, 0x00, 0xFC, 0x00 }, bytes[..6]);
            Assert.Equal(new byte[] { 0xAC, 0x20 }, bytes[^2..]);
            Assert.Equal("Grüße €", new StringMetadata(bytes).getAsString());
        }

        [Fact]
        public void connectionProtocol_isFourBytesAndEqualsItsReceivedForm()
        {
            var protocol = new ConnectionProtocol("AB");
            var buffer = protocol.getAsBuffer();
            Assert.Equal(new byte[] { (byte)'A', (byte)'B', 0, 0 }, buffer);
            var received = new ConnectionProtocol(buffer);
            Assert.Equal(protocol, received);
            Assert.Equal(protocol.GetHashCode(), received.GetHashCode());
            Assert.Equal("AB", received.ToString());
            // "ABC" pads to A B C 0, which differs from A B 0 0 in its third byte.
            Assert.NotEqual(protocol, new ConnectionProtocol("ABC"));
        }

        [Fact]
        public void sessionLifecycleData_refusesALengthOtherThan28()
        {
            var header = new byte[80];
            // A first byte of 30 with zeros after it reads as the little-endian length 30, which
            // is not the 28 the session header accepts.
            header[0] = 30;
            var error = Assert.Throws<Exception>(() => DeviceDataFactory.createDeviceData(DeviceDataType.Session, header));
            Assert.Equal("Error in reading session tag: invalid session string length", error.Message);
        }

        [Fact]
        public void deviceDataFactory_givesNullForImage()
        {
            Assert.Null(DeviceDataFactory.createDeviceData(DeviceDataType.Image, new byte[80]));
        }
    }
}
