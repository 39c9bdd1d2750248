namespace Till.Browser.Connector
{
    /// <summary>
    /// A trigger sent to the partner as UTF-16 text.
    /// </summary>
    public class TriggerDeviceData : TextDeviceData
    {
        /// <summary>
        /// Used when decoding; the text is filled in afterwards from the payload of that byte count.
        /// </summary>
        internal TriggerDeviceData(uint textLength)
            : base(DeviceDataType.Trigger, textLength)
        {
        }

        public TriggerDeviceData(string trigger)
            : base(DeviceDataType.Trigger, trigger)
        {
        }

        public string getTrigger()
        {
            return this.getText();
        }
    }
}
