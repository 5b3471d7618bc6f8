/*
 * Drives SerialPortManage and Parse against a SensorBoard through its pseudo-terminal PortName, in
 * either binary-frame or shell485 text mode. Connect hooks both receive events, sends that mode's
 * connect request and blocks until connect is set. Frame, Line and Check485 then each send one
 * request and take the next reply the handlers queued. Every test starts with Connect and ends
 * with PortClose.
 */
using System;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SerialPortCommunication
{
    /// <summary>
    /// Each job runs against its own stand-in board, with SerialPortManage and Parse joined as
    /// MainWindow joins them.
    /// </summary>
    public class BoardTests
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);
        private readonly Parse parse = new Parse();
        private readonly SensorBoard board = new SensorBoard();
        /// <summary>
        /// The receive handlers fill these and the test thread drains them through TryTake, which
        /// blocks until an item arrives or Wait runs out, so a missing reply fails an assertion
        /// instead of hanging.
        /// </summary>
        private readonly BlockingCollection<byte[]> frames = new BlockingCollection<byte[]>();
        private readonly BlockingCollection<string> lines = new BlockingCollection<string>();

        public BoardTests()
        {
            // Run loops without end, so it gets a long-running task and the board answers on its
            // own thread while the test thread blocks.
            Task.Factory.StartNew(board.Run, TaskCreationOptions.LongRunning);
        }

        private SerialPortManage Connect(bool shell485)
        {
            SerialPortManage com = new SerialPortManage(board.PortName, shell485);
            // Frames that fail parse.Check are dropped. A valid reply starting with 0x05 only sets
            // connect, so frames holds only read and set replies.
            com.DataReceivedCall += (sender, buffer) =>
            {
                if (parse.Check(buffer))
                {
                    //MainWindow 中用户的下一次点击总在 read 复位之后
                    com.read = false;
                    if (buffer[0] == 0x05)
                    {
                        com.connect = true;
                    }
                    else
                    {
                        frames.Add(buffer);
                    }
                }
            };
            // Until connect is set, every line except one containing the connect acknowledgement
            // is dropped. After that, every line is queued.
            com.Shell485ReceivedCall += (sender, s) =>
            {
                if (com.connect)
                {
                    com.read = false;
                    lines.Add(s);
                }
                else if (s.Contains("shell_485_connect is ok"))
                {
                    com.read = false;
                    com.connect = true;
                }
            };
            com.PortOpen();
            // Set485Packet(0) builds shell_485_connect(), and the binary connect request is 05 00
            // 00 00 00 00 00 05.
            if (shell485)
            {
                com.WriteLine(parse.Set485Packet(0));
            }
            else
            {
                com.Write(parse.SetPacket(new Packet { Start = 0x05 }));
            }
            Assert.True(SpinWait.SpinUntil(() => com.connect, Wait), "no connect reply");
            return com;
        }

        private byte[] Frame(SerialPortManage com, Packet p)
        {
            com.Write(parse.SetPacket(p));
            Assert.True(frames.TryTake(out byte[] frame, Wait), "no frame reply");
            return frame;
        }

        private string Line(SerialPortManage com, string text)
        {
            com.WriteLine(text);
            Assert.True(lines.TryTake(out string line, Wait), "no shell reply");
            return line;
        }

        //MainWindow 用这个模式取出地址和类型
        private (string, string) Check485(SerialPortManage com)
        {
            // Set485Packet(2) builds shell_485_check(). For the board's reply "address 4660  mode
            // 3" the groups give ("4660", "3"), and the mode group keeps only one character.
            GroupCollection gc = Regex.Match(Line(com, parse.Set485Packet(2)), "^.*address (.+)  mode (.{1}).*$", RegexOptions.IgnoreCase).Groups;
            Assert.True(gc[0].Success);
            return (gc[1].Value, gc[2].Value);
        }

        [Fact]
        public void BinaryReadReturnsTypeAndAddress()
        {
            SerialPortManage com = Connect(false);
            byte[] frame = Frame(com, new Packet { Start = 0xaa });
            // A new board holds type 1 and address 0, so the reply starts AA 01 00 00.
            Assert.Equal(new byte[] { 0xAA, 1, 0x00, 0x00 }, frame[..4]);
            com.PortClose();
        }

        [Fact]
        public void BinarySetIsEchoedAndReadBack()
        {
            SerialPortManage com = Connect(false);
            // The set reply echoes the stored type and address 0x1234, and the read that follows
            // shows the board kept them.
            byte[] echo = Frame(com, new Packet { HAddress = 0x12, LAddress = 0x34, SensorType = 3, Start = 0x55 });
            Assert.Equal(new byte[] { 0x55, 3, 0x12, 0x34 }, echo[..4]);
            byte[] frame = Frame(com, new Packet { Start = 0xaa });
            Assert.Equal(new byte[] { 0xAA, 3, 0x12, 0x34 }, frame[..4]);
            com.PortClose();
        }

        [Fact]
        public void Shell485ReadMatchesMainWindowPattern()
        {
            SerialPortManage com = Connect(true);
            Assert.Equal(("0", "1"), Check485(com));
            com.PortClose();
        }

        [Fact]
        public void Shell485SetIsOkAndReadBack()
        {
            SerialPortManage com = Connect(true);
            // The shell address is decimal: 4660 is the same 0x1234 that the binary test sets.
            Assert.Contains("shell_485_set is ok", Line(com, parse.Set485Packet(1, "4660", 3)));
            Assert.Equal(("4660", "3"), Check485(com));
            com.PortClose();
        }

        [Fact]
        public void NoisyFrameIsDroppedAndNextReadIsAnswered()
        {
            SerialPortManage com = Connect(false);
            //板子不应答全零的帧，read 为 true 时收到首字节不对的杂散数据
            com.Write(new byte[8]);
            board.Send(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
            // The pause lets the stray bytes reach the handlers before Frame sends, so a queued
            // stray frame would show up here as a first byte other than 0xAA.
            Thread.Sleep(200);
            Assert.Equal(0xAA, Frame(com, new Packet { Start = 0xaa })[0]);
            com.PortClose();
        }

        [Fact]
        public void FrameArrivingInTwoPartsIsReadWhole()
        {
            SerialPortManage com = Connect(false);
            //read 为 false 时的杂散数据让接收线程在等待，应答随后分两段到达
            board.Send(new byte[8]);
            Thread.Sleep(200);
            com.Write(new byte[8]);
            // SetPacket gives AA 01 00 00 00 00 00 AB, which passes Check. The 200 ms gap between
            // its halves makes them arrive apart.
            byte[] reply = parse.SetPacket(new Packet { SensorType = 1, Start = 0xaa });
            board.Send(reply[..4]);
            Thread.Sleep(200);
            board.Send(reply[4..]);
            Assert.True(frames.TryTake(out byte[] frame, Wait), "no frame reply");
            Assert.Equal(reply, frame);
            com.PortClose();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DisconnectedPortOpensAndConnectsAgain(bool shell485)
        {
            // Closing the port makes the board's reads fail. Run then clears any partial request
            // and polls every 50 ms, so the second Connect still gets its reply.
            Connect(shell485).PortClose();
            SerialPortManage com = Connect(shell485);
            com.PortClose();
        }
    }
}
