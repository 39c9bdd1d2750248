namespace Till.Browser.Connector
{
    /// <summary>
    /// A text message sent to the partner as UTF-16 text.
    /// </summary>
    public class TextMessage : TextDeviceData
    {
        /// <summary>
        /// Used when decoding; the text is filled in afterwards from the payload of that byte count.
        /// </summary>
        internal TextMessage(uint textLength)
            : base(DeviceDataType.TextMessage, textLength)
        {
        }

        public TextMessage(string message)
            : base(DeviceDataType.TextMessage, message)
        {
        }

        public string getMessage()
        {
            return this.getText();
        }
    }
}
