/*
 * Wraps one SerialPort at 115200 baud and turns incoming data into callbacks: whole lines in
 * shell485 mode and 8-byte frames otherwise. The public read flag gates reception. Write and
 * WriteLine set it before sending, the receive handler discards input while it is false, and
 * callers clear it once they have handled a reply. The public connect flag is set by the window
 * and decides which frame start bytes are accepted.
 */
using System.IO.Ports;

namespace SerialPortCommunication
{
    //自定义事件处理函数
    public delegate void SerialPortManageEventHandler(object sender, byte[] buffer);
    public delegate void Shell485EventHandler(object sender, string s);
    //定义串口成员方法
    public class SerialPortManage
    {
        //声明串口对象
        private SerialPort com;
        public bool read;
        private bool shell_485;
        public bool connect;
        //声明事件处理变量，注册自定义处理函数
        public event SerialPortManageEventHandler DataReceivedCall;
        public event Shell485EventHandler Shell485ReceivedCall;
        //构造函数，串口的实例化，portname为串口端口，默认波特率为115200
        public SerialPortManage(string portname,bool shell_485)
        {
            com = new SerialPort(portname, 115200);
            //当缓冲区达到8字节，才接收触发本次事件
            com.ReceivedBytesThreshold = 8;
            com.DataReceived += new SerialDataReceivedEventHandler(Com_DataReceived);
            // CR LF ends lines for both WriteLine and ReadLine in text mode.
            com.NewLine = "\r\n";
            this.shell_485 = shell_485;
        }
        public void PortOpen()
        {
            com.Open();
        }
        public void PortClose()
        {
            // With read cleared, a receive handler that is still running loops discarding input
            // and returns once Close makes IsOpen false.
            read = false;
            com.Close();
            com.Dispose();
        }
        public void Write(byte[] buffer)
        {
            // Stale bytes are dropped and read is set before writing, so the handler stops
            // discarding before the reply can arrive.
            com.DiscardInBuffer();
            read = true;
            com.Write(buffer, 0, buffer.Length);
        }
        public void WriteLine(string text)
        {
            com.DiscardInBuffer();
            read = true;
            com.WriteLine(text);
        }

        /// <summary>
        /// SerialPort raises this on a worker thread, and the callbacks run on that same thread.
        /// While read is false it keeps discarding input until read is set or the port closes.
        /// </summary>
        public void Com_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            SerialPort com = (SerialPort)sender;
            while (!read)
            {
                if (com.IsOpen)
                {
                    com.DiscardInBuffer();
                }
                else
                {
                    return;
                }
            }
            if (shell_485)
            {
                // ReadLine blocks until a CR LF arrives.
                Shell485ReceivedCall(this, com.ReadLine());
                return;
            }
            // Before connect, only frames starting with 0x05 are passed on; after connect, only
            // those starting with 0x55 or 0xAA. In every case the start byte becomes buffer[0] and
            // the next seven bytes fill the rest.
            byte start = (byte)com.ReadByte();
            if (connect)
            {
                if (start == 0x55 || start == 0xAA)
                {
                    byte[] buffer = new byte[8];
                    // Read may return fewer bytes than asked, so the frame is read exactly.
                    com.BaseStream.ReadExactly(buffer, 1, 7);
                    buffer[0] = start;
                    DataReceivedCall(this, buffer);
                }
                else
                {
                    // A frame that is not recognised is dropped with the rest of the buffer.
                    com.DiscardInBuffer();
                }
            }
            else
            {
                if (start == 0x05)
                {
                    byte[] buffer = new byte[8];
                    com.BaseStream.ReadExactly(buffer, 1, 7);
                    buffer[0] = start;
                    DataReceivedCall(this, buffer);
                }
                else
                {
                    com.DiscardInBuffer();
                }
            }
        }
    }
}
