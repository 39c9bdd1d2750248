namespace Till.Browser.Connector
{
    /// <summary>
    /// Device parameters sent to the partner as their UTF-16 description; an empty description is
    /// a parameter request.
    /// </summary>
    public class DeviceParameterData : TextDeviceData, DeviceParameters
    {
        /// <summary>
        /// Used when decoding; the text is filled in afterwards from the payload of that byte count.
        /// </summary>
        internal DeviceParameterData(uint textLength)
            : base(DeviceDataType.Parameters, textLength)
        {
        }

        public DeviceParameterData(string parameterDescription)
            : base(DeviceDataType.Parameters, parameterDescription)
        {
        }

        public string getParameterDescription()
        {
            return this.getText();
        }
    }
}
