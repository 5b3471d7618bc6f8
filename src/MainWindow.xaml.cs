/*
 * Drives a WPF window that talks to a sensor node over a serial port, either with 8-byte binary
 * frames or, when the shell485 box is checked, with text command lines. Opening the port sends a
 * connect command and starts a ten-second countdown task. The link only counts as connected once a
 * reply handler calls ConnectRes, which sets com.connect and enables the read and set buttons.
 * Read and Set send a request and disable their button; the receive callbacks run on the serial
 * port's thread and use Dispatcher.Invoke to show the result and re-enable controls. The
 * connectwait flag is shared by the click handler, the countdown task and ConnectRes, and any of
 * them can end the wait.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace SerialPortCommunication
{
    /// <summary>
    /// Numbering starts at 1 and counts up in declaration order, so each member's number is the
    /// sensor type byte used in frames and in the text set command; for example 火焰 is 3.
    /// </summary>
    public enum Sensors
    {
        温湿度 = 1,
        人体红外,
        火焰,
        可燃气体,
        空气质量,
        光敏二极管,
        声音传感模块,
        红外传感模块,
        其他
    }
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Null until the first open attempt, then replaced by a new instance on every attempt.
        /// </summary>
        private SerialPortManage com;
        private Parse parse;
        /// <summary>
        /// True from sending the connect command until a reply, a second click or the countdown
        /// ending; the countdown task polls it to stop early.
        /// </summary>
        private bool connectwait;
        public MainWindow()
        {
            InitializeComponent();
            this.Closing += new System.ComponentModel.CancelEventHandler(this.Window_Closing);
            parse = new Parse();
            //绑定事件，动态刷新串口名称
            serialport.DropDownOpened += Serialport_DropDownOpened;
            // Every enum value is listed in order; the selected value is later cast to int to get
            // the type byte.
            foreach (Sensors sensor in Enum.GetValues(typeof(Sensors)))
            {
                sensorList.Items.Add(sensor);
            }
        }
        //事件中执行串口开关，设置、读取按钮是否可用等
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The button has three roles: disconnect when connected, cancel while waiting for a
            // connect reply, and otherwise open and connect.
            if (com != null && com.connect)
            {
                portbtn.IsEnabled = false;
                com.PortClose();
                // PortClose only resets read, so connect is cleared here.
                com.connect = false;
                portbtn.Content = "打开串口";
                shell485.IsEnabled = true;
                portbtn.IsEnabled = true;
                setbtn.Content = "设置";
                readbtn.Content = "读取";
                setbtn.IsEnabled = false;
                readbtn.IsEnabled = false;
                return;
            }
            // Clearing connectwait first makes the countdown loop exit and its pending caption
            // update skip.
            if (connectwait)
            {
                connectwait = false;
                portbtn.IsEnabled = false;
                com.PortClose();
                portbtn.Content = "打开串口";
                portbtn.IsEnabled = true;
                shell485.IsEnabled = true;
                return;
            }
            shell485.IsEnabled = false;
            // A port must be selected; portbtn is enabled by Serialport_SelectionChanged.
            com = new SerialPortManage(serialport.SelectedValue.ToString(), (bool)shell485.IsChecked);
            com.DataReceivedCall += Com_DataReceivedCall;
            com.Shell485ReceivedCall += Com_Shell485ReceivedCall;
            com.PortOpen();
            connectwait = true;
            // The countdown starts at 10 and drops by one each second, showing 10 down to 1.
            // Without a reply it reaches 0 after about ten seconds, then closes the port and
            // restores the button. The decrement runs inside a synchronous Invoke, so i is updated
            // before the loop checks it again.
            Task.Factory.StartNew(() =>
            {
                int i = 10;
                while (!com.connect && connectwait)
                {
                    if (i == 0)
                    {
                        connectwait = false;
                        com.PortClose();
                        Dispatcher.Invoke(() =>
                        {
                            shell485.IsEnabled = true;
                            portbtn.IsEnabled = true;
                            portbtn.Content = "打开串口";
                        });
                        break;
                    }
                    Dispatcher.Invoke(() =>
                    {
                        if (connectwait)
                        {
                            portbtn.Content = "连接中... " + (i--);
                        }
                    });
                    System.Threading.Thread.Sleep(1000);
                }
            });
            //发送连接指令
            if ((bool)shell485.IsChecked)
            {
                // Pattern 0 falls to the default case, giving "shell_485_connect()"; WriteLine
                // appends CR LF.
                com.WriteLine(parse.Set485Packet(0));
                return;
            }
            // The other fields default to 0, so the frame is 05 00 00 00 00 00 00 05, because the
            // XOR of 0x05 with zeros is 0x05.
            Packet p = new Packet { Start = 0x05 };
            com.Write(parse.SetPacket(p));
        }
        private void Serialport_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            portbtn.IsEnabled = true;
        }
        /// <summary>
        /// Ports are only ever added here and never removed from the list.
        /// </summary>
        private void Serialport_DropDownOpened(object sender, EventArgs e)
        {
            string[] ports = SerialPort.GetPortNames();
            if (ports.Length > 0)
            {
                foreach (string port in ports)
                {
                    if (!serialport.Items.Contains(port))
                    {
                        serialport.Items.Add(port);
                    }
                }
            }
        }
        /// <summary>
        /// Runs on the serial port's event thread. Frames that fail Parse.Check are ignored and
        /// leave read set. The first byte selects the reply type: 0x05 for connect, 0x55 for a set
        /// acknowledgement that echoes the type and address, and 0xAA for a read result.
        /// </summary>
        private void Com_DataReceivedCall(object sender, byte[] buffer)
        {
            if (parse.Check(buffer))
            {
                switch (buffer[0])
                {
                    case 0x05:
                        ConnectRes();
                        break;
                    case 0x55:
                        //串口数据接收事件中，注意跨线程控件操作时，需手动编组，即使用Dispatcher.Invoke()
                        Dispatcher.Invoke(() =>
                        {
                            // The reply is checked against the text box, in any letter case, and the
                            // selected type. For example, bytes 0x12 0x34 must match the text "1234".
                            if (addressTB.Text.ToUpper() == buffer[2].ToString("X2") + buffer[3].ToString("X2") && (int)sensorList.SelectedValue == buffer[1])
                            {
                                MessageBox.Show("设置成功");
                            }
                            else
                            {
                                MessageBox.Show("验证设置失败，请重新尝试");
                            }
                            setbtn.Content = "设置";
                            setbtn.IsEnabled = true;
                            sensorList.IsEnabled = true;
                        });
                        break;
                    case 0xAA:
                        Dispatcher.Invoke(() =>
                        {
                            // Only a type byte that matches a listed member is selected; 0 or 10
                            // leaves the selection as it was, but the address is still shown.
                            if (sensorList.Items.Contains((Sensors)buffer[1]))
                            {
                                sensorList.SelectedValue = (Sensors)buffer[1];
                            }
                            // The address is shown high byte first as four hex digits: bytes 0x01
                            // 0xA0 become "01A0".
                            addressTB.Text = buffer[2].ToString("X2") + buffer[3].ToString("X2");
                            readbtn.Content = "读取";
                            readbtn.IsEnabled = true;
                        });
                        break;
                }
                //重置read为false，丢弃串口缓冲区之后串口发送过来的数据
                com.read = false;
            }

        }
        /// <summary>
        /// Handles one text line per call. Before connecting, only the connect acknowledgement is
        /// acted on. After connecting, a line is either the set acknowledgement or a check reply
        /// that matches the address/mode pattern.
        /// </summary>
        private void Com_Shell485ReceivedCall(object sender,string s)
        {
            if (com.connect)
            {
                if (s.Contains("shell_485_set is ok"))
                {
                    Dispatcher.Invoke(() =>
                    {
                        com.read = false;
                        MessageBox.Show("设置成功");
                        setbtn.Content = "设置";
                        setbtn.IsEnabled = true;
                        sensorList.IsEnabled = true;
                    });
                    return;
                }
                else
                {
                    // For a line ending in "address 4660  mode 3", group 1 is "4660" and group 2
                    // is "3". The pattern needs exactly two spaces before "mode".
                    string pattern = "^.*address (.+)  mode (.{1}).*$";
                    GroupCollection gc = Regex.Match(s, pattern, RegexOptions.IgnoreCase).Groups;
                    // The pattern always has two groups, so gc.Count is 3 on every match and
                    // Success decides.
                    if (gc[0].Success && gc.Count == 3)
                    {
                        Dispatcher.Invoke(() =>
                        {
                            com.read = false;
                            // The mode digit is cast to the enum: "3" selects the third member.
                            sensorList.SelectedValue = (Sensors)int.Parse(gc[2].Value);
                            // The address arrives in decimal and is shown as four hex digits: 4660
                            // becomes "1234".
                            addressTB.Text = int.Parse(gc[1].Value).ToString("X4");
                            readbtn.Content = "读取";
                            readbtn.IsEnabled = true;
                        });
                        return;
                    }
                }
            }
            else if (s.Contains("shell_485_connect is ok"))
            {
                com.read = false;
                // ConnectRes does its own Dispatcher.Invoke, so it is called directly here.
                ConnectRes();
            }
        }
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if(com!=null && com.connect)
            com.PortClose();
        }

        /// <summary>
        /// Text mode sends "shell_485_check()"; binary mode sends AA 00 00 00 00 00 00 AA. The
        /// button stays disabled until a reply handler enables it again.
        /// </summary>
        private void Readbtn_Click(object sender, RoutedEventArgs e)
        {
            if (com.connect)
            {
                readbtn.IsEnabled = false;
                readbtn.Content = "读取中...";
                if ((bool)shell485.IsChecked)
                {
                    com.WriteLine(parse.Set485Packet(2));
                    return;
                }
                Packet p = new Packet
                {
                    Start = 0xaa,
                };
                com.Write(parse.SetPacket(p));
            }
        }
        private void Setbtn_Click(object sender, RoutedEventArgs e)
        {
            if(com.connect)
            {
                setbtn.IsEnabled = false;
                sensorList.IsEnabled = false;
                setbtn.Content = "设置中...";
                try
                {
                    // Text shorter than four characters is padded on the left with zeros, so "1A"
                    // becomes "001A". Longer text is left as it is.
                    if (addressTB.Text.Length < 4)
                    {
                        int j = 4 - addressTB.Text.Length;
                        for (int i = 0; i < j; i++)
                        {
                            addressTB.Text = "0" + addressTB.Text;
                        }
                    }
                    if ((bool)shell485.IsChecked)
                    {
                        // Text mode sends the address as a decimal string. "001A" parses as hex to
                        // 26, so with type 1 the line is "shell_485_set(26,1)".
                        com.WriteLine(parse.Set485Packet(1, Convert.ToInt32(addressTB.Text, 16).ToString(), (int)sensorList.SelectedValue));
                    }
                    else
                    {
                        // Binary mode splits the first four characters into two hex bytes: "12AB"
                        // gives high 0x12 and low 0xAB, sent in frame bytes 2 and 3.
                        string H = addressTB.Text.Substring(0, 2);
                        string L = addressTB.Text.Substring(2, 2);
                        Packet p = new Packet
                        {
                            HAddress = Convert.ToInt32(H, 16),
                            LAddress = Convert.ToInt32(L, 16),
                            SensorType = (int)sensorList.SelectedValue,
                            Start = 0x55,
                        };
                        com.Write(parse.SetPacket(p));
                    }
                }
                catch (Exception ex)
                {
                    // Text that is not hex makes Convert.ToInt32 throw, and a failed cast does
                    // too; the message is shown and the button and list are enabled again.
                    MessageBox.Show(ex.Message);
                    setbtn.IsEnabled = true;
                    sensorList.IsEnabled = true;
                }
            }
        }

        private void SensorList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // ConnectRes only enables Set when a sensor is already selected, so picking one later
            // enables it here. While a set is running the list is disabled, so this check does
            // nothing then.
            if (com.connect && !setbtn.IsEnabled && sensorList.IsEnabled)
            {
                setbtn.IsEnabled = true;
            }
        }
        /// <summary>
        /// The flags are set on the calling thread before the UI update, so the countdown loop sees
        /// connect is true and stops.
        /// </summary>
        private void ConnectRes()
        {
            com.connect = true;
            connectwait = false;
            Dispatcher.Invoke(() =>
            {
                portbtn.Content = "断开连接";
                portbtn.IsEnabled = true;
                readbtn.IsEnabled = true;
                sensorList.IsEnabled = true;
                if (sensorList.SelectedValue != null)
                {
                    setbtn.IsEnabled = true;
                    setbtn.Content = "设置";
                    readbtn.Content = "读取";
                }
            });
        }
    }
}
