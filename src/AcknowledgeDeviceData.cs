namespace Till.Browser.Connector
{
    /// <summary>
    /// An acknowledge sent to the partner as UTF-16 text.
    /// </summary>
    public class AcknowledgeDeviceData : TextDeviceData
    {
        /// <summary>
        /// Used when decoding; the text is filled in afterwards from the payload of that byte count.
        /// </summary>
        internal AcknowledgeDeviceData(uint textLength)
            : base(DeviceDataType.Acknowledge, textLength)
        {
        }

        public AcknowledgeDeviceData(string acknowledge)
            : base(DeviceDataType.Acknowledge, acknowledge)
        {
        }

        public string getAcknowledge()
        {
            return this.getText();
        }
    }
}
