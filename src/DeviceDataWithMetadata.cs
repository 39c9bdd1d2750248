/*
 * Device data that may optionally carry an attached Metadata object.
 */
namespace Till.Browser.Connector
{
    public interface DeviceDataWithMetadata : DeviceData
    {
        Metadata getMetadata();
        bool hasMetadata();
        void setMetadata(Metadata metadata);
    }
}
