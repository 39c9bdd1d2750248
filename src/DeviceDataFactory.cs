using System.Buffers.Binary;

namespace Till.Browser.Connector
{
    /// <summary>
    /// Builds the empty data object for a received frame from its type and its 80-byte data header;
    /// the payload is set into it once it has arrived.
    /// </summary>
    public static class DeviceDataFactory
    {
        /// <summary>
        /// Returns null for a type without a data class; a header that cannot be read throws.
        /// </summary>
        public static DeviceData createDeviceData(DeviceDataType type, byte[] headerBuffer)
        {
            if (type == DeviceDataType.Session)
            {
                return SessionLifecycleData.createSessionLifecycleData(headerBuffer);
            }
            // The text classes' data header starts with the payload byte count.
            var textLength = BinaryPrimitives.ReadUInt32LittleEndian(headerBuffer);
            switch (type)
            {
                case DeviceDataType.Trigger:
                    return new TriggerDeviceData(textLength);
                case DeviceDataType.TextMessage:
                    return new TextMessage(textLength);
                case DeviceDataType.Acknowledge:
                    return new AcknowledgeDeviceData(textLength);
                case DeviceDataType.Script:
                    return new ScriptDeviceData(textLength);
                case DeviceDataType.Parameters:
                    return new DeviceParameterData(textLength);
                default:
                    return null;
            }
        }
    }
}
