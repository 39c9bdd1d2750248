/*
 * Categories of device data; header parsing starts from Unknown.
 */
namespace Till.Browser.Connector
{
    public enum DeviceDataType
    {
        Unknown,
        Trigger,
        Acknowledge,
        Parameters,
        Image,
        Script,
        Session,
        TextMessage
    }
}
