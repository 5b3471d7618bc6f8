/*
 * Fields that Parse.SetPacket packs into the first four bytes of a frame.
 */
namespace SerialPortCommunication
{
    //定义数据包
    public struct Packet
    {
        public int Start { get; set; }
        public int SensorType { get; set; }
        public int HAddress { get; set; }
        public int LAddress { get; set; }
    }
}
