/*
 * Tests Parse without a port: the eight-byte layout and last byte that SetPacket builds, how Check
 * handles a wrong length or an altered byte, and the shell commands Set485Packet builds.
 */
using Xunit;

namespace SerialPortCommunication
{
    public class ParseTests
    {
        private readonly Parse parse = new Parse();

        [Fact]
        public void SetPacketBuildsFrameThatPassesCheck()
        {
            byte[] connect = parse.SetPacket(new Packet { Start = 0x05 });
            Assert.Equal(new byte[] { 0x05, 0, 0, 0, 0, 0, 0, 0x05 }, connect);
            Assert.True(parse.Check(connect));
            byte[] set = parse.SetPacket(new Packet { Start = 0x55, SensorType = 3, HAddress = 0x12, LAddress = 0x34 });
            // Only the first four bytes are set, so the last byte is 0x55^3^0x12^0x34 = 0x70. For
            // the connect frame above it is just 0x05.
            Assert.Equal(new byte[] { 0x55, 3, 0x12, 0x34, 0, 0, 0, 0x55 ^ 3 ^ 0x12 ^ 0x34 }, set);
            Assert.True(parse.Check(set));
        }

        [Theory]
        [InlineData(new byte[] { 0x05, 0, 0, 0, 0, 0, 0x05 })]
        [InlineData(new byte[] { 0x05, 0, 0, 0, 0, 0, 0, 0x05, 0 })]
        [InlineData(new byte[] { 0x05, 0, 0, 0, 0, 0, 1, 0x05 })]
        public void CheckRejectsWrongLengthOrChangedByte(byte[] frame)
        {
            // The cases are seven bytes, nine bytes, and eight bytes with byte 6 turned to 1 while
            // the last byte stays 0x05.
            Assert.False(parse.Check(frame));
        }

        [Theory]
        [InlineData(0, null, 0, "shell_485_connect()")]
        [InlineData(2, null, 0, "shell_485_check()")]
        [InlineData(1, "4660", 3, "shell_485_set(4660,3)")]
        public void Set485PacketBuildsShellCommands(int pattern, string address, int mode, string command)
        {
            // Patterns 0 and 2 ignore the null address and the zero mode here. Pattern 1 writes
            // the address first and the mode second.
            Assert.Equal(command, parse.Set485Packet(pattern, address, mode));
        }
    }
}
