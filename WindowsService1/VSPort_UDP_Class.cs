/*
 * Bridges a virtual serial port to a fixed UDP peer. The constructor reads local and remote
 * endpoints from the port settings and binds a socket; a receive thread writes each incoming
 * datagram to the port. Bytes received on the virtual port collect in Uart_Receive_List and are
 * flushed, under a lock on Frame_Timer, when 50 ms pass without new bytes or 520 bytes have
 * gathered. Each flush sends chunks of at most 520 bytes as raw datagrams with no framing or
 * checksum.
 */
using System;
using AxVSPortLib;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using XMLParsing_Library;
using System.Collections.Generic ;
using System.Runtime; 
using System.Windows.Forms;

namespace WindowsService1
{
    public class VSPort_UDP_Class : abs_VSPort_Form
    {
        private Socket VSPort_UDP_Socket;

        private IPEndPoint UDP_LocalIE;
        private IPEndPoint UDP_DesIE;

        /// <summary>
        /// Public but never set in the shown code.
        /// </summary>
        public Boolean VSPort_NetConnected = false;

        private Boolean Timer_TimingFlage = false;

        private Thread NET_ReceiveThread;

        /// <summary>
        /// Largest datagram payload sent in one SendTo; longer serial bursts are split.
        /// </summary>
        private int NET_Pack_Long = 520;

        private List<Byte> Uart_Receive_List  = new List<byte>(4096);

        /// <summary>
        /// The four endpoint properties must be set before Init_Timers, which parses them into
        /// IPEndPoint values.
        /// </summary>
        public VSPort_UDP_Class(XML_Parsing.XML_InfoStruct xml_VSPortInfo)
        {
            this.VSPort_PortName = xml_VSPortInfo.Port_Name;
            this.VSPort_RemarkName = xml_VSPortInfo.VSPort_RemarkName;
            this.VSPort_WorkMode = (uint)XML_Parsing.VSPort_Work_Mode_Enum.VSPort_Work_Mode_UDP;

            this.VSport_UDP_DesIPAddr= xml_VSPortInfo.UDP_RemoteIP;
            this.VSport_UDP_DesPort = xml_VSPortInfo.UDP_RemotePort;
            this.VSport_UDP_LocalIPAddr = xml_VSPortInfo.UDP_LocalIP;
            this.VSport_UDP_LocalPort = xml_VSPortInfo.UDP_LocalPort;

            this.VSPort_IF_SimBaudRate = xml_VSPortInfo.VSPort_IF_SimBaudRate;
            this.VSPort_IF_SynBaudRate = xml_VSPortInfo.VSPort_IF_SynBaudRate;

            this.VSPort_Creat(this.VSPort_PortName);

            this.Init_Timers();
        }
        private string VSport_UDP_DesIPAddr { get; set; }
        private int VSport_UDP_DesPort { get; set; }
        private string VSport_UDP_LocalIPAddr { get; set; }
        private int VSport_UDP_LocalPort { get; set; }

        private void Init_Timers()
        {
            Frame_Timer.Elapsed += new System.Timers.ElapsedEventHandler(this.TimedEvent);//设置此时间参数的实例针对经过的时间间隔开始运行的事件处理程序 
            Frame_Timer.Interval = 50; //设置引发 Elapsed 事件的间隔,这里使用的是等待串口信号的超时时间，当时间超时后将认为一帧结束 
            Frame_Timer.Enabled = false; //设置是可以引发 Elapsed 事件(true)还是不引发 Elapsed 事件(false)

            //UDP socket Create and Bind
            UDP_DesIE = new IPEndPoint(IPAddress.Parse(VSport_UDP_DesIPAddr), VSport_UDP_DesPort);
            // IPAddress.Parse needs a literal IP address; a host name or malformed text throws out
            // of the constructor.
            UDP_LocalIE = new IPEndPoint(IPAddress.Parse(VSport_UDP_LocalIPAddr), VSport_UDP_LocalPort);

            VSPort_UDP_Socket = new Socket(AddressFamily.InterNetwork,
                                           SocketType.Dgram, ProtocolType.Udp);
            // Receive buffer size matches the 2048-byte array used per datagram in UDP_Receive.
            VSPort_UDP_Socket.ReceiveBufferSize = 2048;
            // A local port that is already taken leaves this port with no network side, and the
            // socket closed, instead of ending the service.
            try
            {
                VSPort_UDP_Socket.Bind(UDP_LocalIE);
            }
            catch (SocketException)
            {
                VSPort_UDP_Socket.Close();
                return;
            }

            //网络数据接收线程
            NET_ReceiveThread = new Thread(UDP_Receive);
            // The receive thread is started only after a successful bind, so NET_ReceiveThread
            // stays null when binding fails.
            NET_ReceiveThread.Start();
        }

        /// <summary>
        /// Accepts datagrams from any sender; remoteEP is filled in but not checked against
        /// UDP_DesIE.
        /// </summary>
        private void UDP_Receive()
        {
            while(true)
            {
                int Length = 0;
                byte[] buff = new byte[2048];
                EndPoint remoteEP = new IPEndPoint(IPAddress.Any, 0);
                try
                {
                    // Any exception, including one from a socket closed in VSPort_Deleted, leaves
                    // Length at 0 and the loop continues.
                    Length = VSPort_UDP_Socket.ReceiveFrom(buff, ref remoteEP);
                    VSPort_NET_RecevCnt += (ulong)Length;
                    Vcom_RunTime_Struct.NET_RecevCnt = VSPort_NET_RecevCnt;
                }
                catch (Exception)
                {
                }

                // Each datagram is trimmed to its received length before it reaches the port or
                // the monitor.
                if (Length > 0)
                {
                    Byte[] buff_scale = new byte[Length];
                    Buffer.BlockCopy(buff, 0, buff_scale, 0, Length);

                    if (VSPort_IsOpen == true)          //串口已打开
                    {
                        this.vsport.WriteArray(buff_scale);
                    }
                    if(IF_Monitor == true)
                    {
                        Monitor_Send2Console(buff_scale, Stream_From.From_NET);
                    }
                }

                // The 1 ms sleep yields between receives; ReceiveFrom itself blocks while no
                // datagram is waiting.
                Thread.Sleep(1);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread once 50 ms pass with no new serial bytes, ending the frame.
        /// </summary>
        private void TimedEvent(Object sender, System.Timers.ElapsedEventArgs e)
        {
            Frame_Timer.Enabled = false; //必须及时关闭定时器,否则下一次间隔中会再次引发此事件.
            Timer_TimingFlage = false;  //定时 标志位
            VSPort_Uart2NET_UDP();
        }

        public override void VSPort_Deleted()
        {
            base.VSPort_Deleted();
            this.VSPort_UDP_Socket.Close();
            // The null-conditional call covers the case where binding failed and no receive thread
            // was started.
            this.NET_ReceiveThread?.Abort();
            this.Frame_Timer.Enabled = false;
            this.Frame_Timer.Dispose();
            this.vsport.Delete();
            Application.ExitThread();
            base.Dispose();
        }

        /// <summary>
        /// Same framing as the MQTT class: the first read starts the 50 ms timer, later reads
        /// restart it or flush at once at 520 bytes.
        /// </summary>
        public override void Vsport_OnRxChar(object sender, _IVSPortAxEvents_OnRxCharEvent e)
        {
            base.Vsport_OnRxChar(sender, e);

            Byte[] buff_scale = vsport.ReadArray(e.count) as Byte[];
            lock (this.Frame_Timer) //lock(); 保证了这个时间段内的内容不会被其他线程打扰
            {
                Uart_Receive_List.AddRange( buff_scale);
            }

            if (Timer_TimingFlage == true)
            {
                //定时开启后的时间内 如果收到的串口数据个数未达到了 UDP打包帧的个数后则不触发定时
                if (Uart_Receive_List.Count < this.NET_Pack_Long)
                {
                    Frame_Timer.Enabled = false;  //必须及时关闭定时器,否则下一次间隔中会再次引发此事件.
                    // Re-enabling restarts the interval, so the flush waits for 50 ms of silence.
                    Frame_Timer.Enabled = true;
                    return;
                }
                else
                {
                    Frame_Timer.Enabled = false;  //必须及时关闭定时器,否则下一次间隔中会再次引发此事件.
                    Timer_TimingFlage = false;
                    VSPort_Uart2NET_UDP();      //串口数据达到了一个UDP帧的数据  则直接发送

                    return;
                }
            }

            Frame_Timer.Enabled = true;//定时器开启
            Timer_TimingFlage = true;
        }
        private void VSPort_Uart2NET_UDP()
        {
            //串口组帧 并打包Socket数据
            lock (this.Frame_Timer) //lock(); 保证了这个时间段内的内容不会被其他线程打扰
            {
                // For 1100 bytes, Surplus is 60; two 520-byte datagrams go out, then 60 bytes
                // copied from offset 1040.
                int Surplus = Uart_Receive_List.Count % this.NET_Pack_Long;
                if (Uart_Receive_List.Count > this.NET_Pack_Long)
                {
                    int i = 0;
                    //将串口数据 分割成 UDP数据的格式发送
                    for (i = 0; i < (Uart_Receive_List.Count / this.NET_Pack_Long); i++)
                    {
                        Byte[] Send_buff = new Byte[this.NET_Pack_Long];
                        Uart_Receive_List.CopyTo(i * this.NET_Pack_Long, Send_buff, 0, this.NET_Pack_Long);

                        UDP_SendBuff(Send_buff);
                    }
                    //如果 串口数据大于 NET_Pack_Long  但是余数不是0说明还有一部分余数数据需要发送
                    if (Surplus != 0)
                    {
                        Byte[] Send_buff = new Byte[Surplus];
                        Uart_Receive_List.CopyTo(i * this.NET_Pack_Long, Send_buff, 0, Surplus);
                 
                        UDP_SendBuff(Send_buff);
                    }
                }
                else
                {
                    // A count of 520 or less is sent as a single datagram.
                    Byte[] Send_buff = Uart_Receive_List.ToArray();

                 
                    UDP_SendBuff(Send_buff);
                }

                // Clearing inside the lock keeps bytes that arrive mid-flush for the next frame.
                Uart_Receive_List.Clear();
            }
        }
        //UDP发送下位机的数据
        private void UDP_SendBuff(Byte [] buff)
        {
            // The monitor copy is made before sending, so it appears even if the send fails.
            if (IF_Monitor == true)
            {
                Monitor_Send2Console(buff, Stream_From.From_Uart);
            }

            // Send errors, including those on a socket closed after a failed bind, are swallowed
            // so serial traffic keeps being read.
            try
            {
                VSPort_UDP_Socket.SendTo(buff, UDP_DesIE);
            }
            catch(Exception)
            {

            }
        }
    }
}
