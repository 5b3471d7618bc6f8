// 传感器板的替身（stand-in）：真实的传感器板是一个设备，这里没有。
// 它打开一个伪终端，把从端路径作为串口名打印出来，在主端按板子的协议应答：
// 8 字节数据帧（0x05 连接、0xAA 读取、0x55 设置，第 7 字节为前 7 字节的异或）和 485 shell 文本行。
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace SerialPortCommunication
{
    public class SensorBoard
    {
        [DllImport("libc", SetLastError = true)]
        private static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)]
        private static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)]
        private static extern int unlockpt(int fd);
        [DllImport("libc")]
        private static extern IntPtr ptsname(int fd);
        private const int O_RDWR = 2, O_NOCTTY = 0x100;

        private FileStream master;
        //板子保存的传感器类型和地址，设置指令会改变它们
        private int sensorType = 1;
        private int address = 0x0000;
        public string PortName { get; }

        public SensorBoard()
        {
            int fd = posix_openpt(O_RDWR | O_NOCTTY);
            if (fd < 0 || grantpt(fd) != 0 || unlockpt(fd) != 0)
            {
                throw new IOException("posix_openpt failed: " + Marshal.GetLastWin32Error());
            }
            PortName = Marshal.PtrToStringAnsi(ptsname(fd));
            master = new FileStream(new SafeFileHandle((IntPtr)fd, true), FileAccess.ReadWrite, 0);
        }

        public static void Main()
        {
            SensorBoard board = new SensorBoard();
            Console.WriteLine(board.PortName);
            board.Run();
        }

        //逐字节读取请求：首字节 0x05、0xAA、0x55 开始一帧，'s' 开始一行 shell 指令
        public void Run()
        {
            List<byte> request = new List<byte>();
            byte[] one = new byte[1];
            while (true)
            {
                try
                {
                    if (master.Read(one, 0, 1) == 0)
                    {
                        throw new IOException();
                    }
                }
                catch (IOException)
                {
                    //没有程序打开从端时读取失败，等待串口再次被打开
                    request.Clear();
                    Thread.Sleep(50);
                    continue;
                }
                if (request.Count == 0 && one[0] != 0x05 && one[0] != 0xAA && one[0] != 0x55 && one[0] != 's')
                {
                    continue;
                }
                request.Add(one[0]);
                if (request[0] == 's' && one[0] == '\n')
                {
                    Answer(Encoding.ASCII.GetString(request.ToArray()).Trim());
                    request.Clear();
                }
                else if (request[0] != 's' && request.Count == 8)
                {
                    Answer(request.ToArray());
                    request.Clear();
                }
            }
        }

        private void Answer(byte[] frame)
        {
            if (Checksum(frame) != frame[7])
            {
                return;
            }
            if (frame[0] == 0x55)
            {
                sensorType = frame[1];
                address = frame[2] << 8 | frame[3];
            }
            byte[] reply = new byte[8];
            reply[0] = frame[0];
            if (frame[0] != 0x05)
            {
                reply[1] = (byte)sensorType;
                reply[2] = (byte)(address >> 8);
                reply[3] = (byte)address;
            }
            reply[7] = Checksum(reply);
            Send(reply);
        }

        private void Answer(string line)
        {
            Match set = Regex.Match(line, @"^shell_485_set\((\d+),(\d+)\)$");
            if (set.Success)
            {
                address = int.Parse(set.Groups[1].Value);
                sensorType = int.Parse(set.Groups[2].Value);
                Send(Encoding.ASCII.GetBytes("shell_485_set is ok\r\n"));
            }
            else if (line == "shell_485_check()")
            {
                Send(Encoding.ASCII.GetBytes($"address {address}  mode {sensorType}\r\n"));
            }
            else if (line == "shell_485_connect()")
            {
                Send(Encoding.ASCII.GetBytes("shell_485_connect is ok\r\n"));
            }
        }

        private static byte Checksum(byte[] frame)
        {
            byte xor = 0;
            for (int i = 0; i < 7; i++)
            {
                xor ^= frame[i];
            }
            return xor;
        }

        //板子立即应答；测试也用它发送杂散或分段的数据
        public void Send(byte[] reply)
        {
            master.Write(reply, 0, reply.Length);
            master.Flush();
        }
    }
}
