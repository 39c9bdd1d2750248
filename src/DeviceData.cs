/*
 * Device data contract: a type plus separate header and payload byte buffers.
 */
namespace Till.Browser.Connector
{
    public interface DeviceData
    {
        byte[] createDataByteBuffer();
        byte[] getDataAsByteBuffer();
        byte[] getHeaderAsByteBuffer();
        DeviceDataType getType();
        void setDataFromByteBuffer(byte[] byteBuffer); 
    }
}
