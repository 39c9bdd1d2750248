namespace Till.Browser.Connector
{
    /// <summary>
    /// A script sent to the partner as UTF-16 text.
    /// </summary>
    public class ScriptDeviceData : TextDeviceData
    {
        /// <summary>
        /// Used when decoding; the text is filled in afterwards from the payload of that byte count.
        /// </summary>
        internal ScriptDeviceData(uint textLength)
            : base(DeviceDataType.Script, textLength)
        {
        }

        public ScriptDeviceData(string script)
            : base(DeviceDataType.Script, script)
        {
        }

        public string getScript()
        {
            return this.getText();
        }
    }
}
