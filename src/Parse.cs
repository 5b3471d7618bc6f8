/*
 * Builds and checks the device protocol: eight-byte binary frames whose last byte is the XOR of
 * the first seven, and the text command lines used in shell485 mode.
 */
namespace SerialPortCommunication
{
    //定义数据校验类
    public class Parse
    {
        public bool Check(byte[] buffer)
        {
            if (buffer.Length != 8)
            {
                return false;
            }
            return GetCheckVal(buffer) == buffer[7];
        }
        public int GetCheckVal(byte[] buffer)
        {
            int xor = 0;
            // XORs every byte except the last, which holds the checksum.
            for (int i = 0; i < buffer.Length - 1; i++)
            {
                xor ^= buffer[i];
            }
            return xor;
        }
        //定义读写指令的数据包格式
        public byte[] SetPacket(Packet packet)
        {
            // Bytes 4 to 6 stay zero. Each int is cut to its low byte, so 0x1AB is sent as 0xAB.
            byte[] p = new byte[8];
            p[0] = (byte)packet.Start;
            p[1] = (byte)packet.SensorType;
            p[2] = (byte)packet.HAddress;
            p[3] = (byte)packet.LAddress;
            p[7] = (byte)GetCheckVal(p);
            return p;
        }
        //扩展232的指令格式
        public string Set485Packet(int pattern,string address=null,int mode = 0)
        {
            switch (pattern)
            {
                case 1:
                    return $"shell_485_set({address},{mode})";
                case 2:
                    return "shell_485_check()";
                default:
                    return "shell_485_connect()";
            }
        }
    }
}
