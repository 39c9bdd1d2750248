/*
 * Session data is a text message whose text is "SessionCreated" or "SessionDeleted". On receipt an
 * empty instance is rebuilt from the header and its length checked, and which tag it is comes only
 * from the payload.
 */
using System;
using System.IO;

namespace Till.Browser.Connector
{
    public class SessionLifecycleData : TextDeviceData
    {
        protected SessionLifecycleData()
            : base(DeviceDataType.Session, 28)
        {
        }

        public SessionLifecycleData(bool created)
            : base(DeviceDataType.Session, created ? "SessionCreated" : "SessionDeleted")
        {
        }

        /// <summary>
        /// Both tags are 14 characters, 28 bytes in UTF-16, so any other value in the first four
        /// header bytes is rejected. The returned object has no text until setDataFromByteBuffer
        /// runs, and until then neither isSessionCreated nor isSessionDeleted is true.
        /// </summary>
        public static SessionLifecycleData createSessionLifecycleData(byte[] headerByteBuffer)
        {
            using (var binReader = new BinaryReader(new MemoryStream(headerByteBuffer)))
            {
                uint messageLength;
                try
                {
                    messageLength = binReader.ReadUInt32();
                }
                catch (Exception ex)
                {
                    throw new Exception("Error on reading header buffer!", ex);
                }
                if (messageLength != 28)
                {
                    throw new Exception("Error in reading session tag: invalid session string length");
                }

                return new SessionLifecycleData();
            }
        }

        public bool isSessionCreated()
        {
            return string.Equals(getText(), "SessionCreated");
        }

        public bool isSessionDeleted()
        {
            return string.Equals(getText(), "SessionDeleted");
        }
    }

}
