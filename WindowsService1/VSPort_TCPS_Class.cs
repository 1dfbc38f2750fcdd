/*
 * Bridges a virtual serial port to any number of TCP clients that connect to a local listening
 * endpoint. The constructor binds and listens, which starts a background accept thread that adds
 * each new client with TCP keep-alive enabled. It then starts a receive thread that, on every
 * pass, drops dead clients and forwards each client's buffered data into the virtual port. Serial
 * bytes are framed after a 50 ms quiet gap into packets of at most 520 bytes, and each packet goes
 * to every listed client. LockObj guards the client list across threads, Frame_Timer guards the
 * pending serial bytes, and VSPort_NetConnected holds the client count.
 */
using AxVSPortLib;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Timers;
using XMLParsing_Library;

namespace WindowsService1
{
    public class VSPort_TCPS_Class : abs_VSPort_Form
    {
        /// <summary>
        /// Read from the config but not used: keep-alive is always set on accepted clients.
        /// </summary>
        int TCPS_Socket_IFKeepAlive;

        Socket VSPort_TCPS_Socket;
        
        IPEndPoint TCPS_IE;
        /// <summary>
        /// Number of listed clients, rewritten after each accept and each liveness check. At 0 the
        /// receive loop skips reading.
        /// </summary>
        public int VSPort_NetConnected;

        private string VSport_TCPS_LocalIPAddr
        {
            get; set;
        }

        private int VSport_TCPS_LocalPort
        {
            get; set;
        }
        /// <summary>
        /// True while a 50 ms frame countdown is running. The first serial byte after a send starts
        /// the countdown instead of sending.
        /// </summary>
        bool Timer_TimingFlage = false;
        Thread NET_ReceiveThread;
        /// <summary>
        /// Largest packet sent to clients from the serial side, and the pending size that forces an
        /// immediate send.
        /// </summary>
        int NET_Pack_Long = 520;
        List<byte> Uart_Receive_List = new List<byte>(4096);

        /// <summary>
        /// The accept loop keeps running while this is true. VSPort_Deleted sets it to false.
        /// </summary>
        private bool Stop_TCPS_AccpetThread = true;
        /// <summary>
        /// Guards TCPS_Connected_Clients. The receive, accept and send paths take it, and so does
        /// VSPort_Deleted.
        /// </summary>
        private object LockObj = new object();

        Thread TCPS_AccpetThread;
        /// <summary>
        /// 255 is only the initial capacity; the list can grow past it.
        /// </summary>
        List<Socket> TCPS_Connected_Clients = new List<Socket>(255);

        public VSPort_TCPS_Class(XML_Parsing.XML_InfoStruct xml_VSPortInfo)
        {
            VSPort_PortName = xml_VSPortInfo.Port_Name;
            VSPort_RemarkName = xml_VSPortInfo.VSPort_RemarkName;
            VSPort_WorkMode = (uint)XML_Parsing.VSPort_Work_Mode_Enum.VSPort_Work_Mode_TCPS;
            VSport_TCPS_LocalIPAddr = xml_VSPortInfo.TCPS_LocalIP;
            VSport_TCPS_LocalPort = xml_VSPortInfo.TCPS_LocalPort;
            VSPort_IF_SimBaudRate = xml_VSPortInfo.VSPort_IF_SimBaudRate;
            VSPort_IF_SynBaudRate = xml_VSPortInfo.VSPort_IF_SynBaudRate;
            TCPS_Socket_IFKeepAlive = xml_VSPortInfo.TCPS_IF_KeepAlive;
            VSPort_Creat(VSPort_PortName);
            // Listening starts before Init_Timers, so clients can be accepted before the receive
            // thread runs. If listening fails, the constructor still completes.
            VSport_TCPSListen();
            Init_Timers();
        }

        private void Init_Timers()
        {
            Frame_Timer.Elapsed += new ElapsedEventHandler(TimedEvent);
            Frame_Timer.Interval = 50;
            Frame_Timer.Enabled = false;
            // The thread is not marked as background, so it runs until VSPort_Deleted aborts it.
            NET_ReceiveThread = new Thread(TCPS_Server_Receive);
            NET_ReceiveThread.Start();
        }

        private void TCPS_Server_Receive()
        {
            while (true)
            {
                // Runs before reading, so closed clients are removed and closed before Receive is
                // tried on them.
                IF_ClientConnected();
                if (VSPort_NetConnected > 0)
                {
                    // The lock keeps the accept thread from adding to the list while it is
                    // enumerated, which would make foreach throw.
                    lock (LockObj)
                    {
                        
                        foreach (Socket Client in  TCPS_Connected_Clients)
                        {
                            int Count = 0;
                            byte[] buff = new byte[2048];//开辟一个缓冲区，存储接收到的信息  
                            try
                            {
                                int read = Math.Min(Client.Available, buff.Length);
                                // Skips idle clients so Receive cannot block on one of them while
                                // the lock is held and stall the others. What exceeds one buffer is
                                // read on the next pass.
                                if (read > 0)
                                {
                                    Count = Client.Receive(buff, read, SocketFlags.None);
                                    VSPort_NET_RecevCnt += Convert.ToUInt64(Count);
                                    Vcom_RunTime_Struct.NET_RecevCnt = VSPort_NET_RecevCnt;
                                }
                            }
                            catch
                            {
                            }
                            if (Count > 0)
                            {
                                byte[] tempBuff = new byte[Count];
                                Buffer.BlockCopy(buff, 0, tempBuff, 0, Count);
                                // Data from every client is merged into the one virtual port. If
                                // the port is not open, the data is dropped.
                                if (VSPort_IsOpen)
                                {
                                    vsport.WriteArray(tempBuff);
                                }
                                if (IF_Monitor)
                                {
                                    Monitor_Send2Console(tempBuff, Stream_From.From_NET);
                                }
                            }
                        }
                    }
                }
                // The 1 ms sleep keeps the loop from spinning when no client has data.
                Thread.Sleep(1);
            }
        }

        private void TimedEvent(object sender, ElapsedEventArgs e)
        {
            // Disabling the timer stops AutoReset repeats. Clearing the flag lets the next serial
            // byte start a new frame.
            Frame_Timer.Enabled = false;
            Timer_TimingFlage = false;
            VSPort_Uart2NET_TCPS();
        }

        /// <summary>
        /// The receive thread is aborted before the clients close, so it never polls a closed one.
        /// The listener is closed before the accept thread is aborted so a blocked Accept returns.
        /// Shutdown throws on a client that the peer has just reset; that client is closed all the
        /// same.
        /// </summary>
        public override void VSPort_Deleted()
        {
            base.VSPort_Deleted();
            NET_ReceiveThread.Abort();
            if(VSPort_TCPS_Socket!=null)
            {
                VSPort_TCPS_Socket.Close();
            }
            lock(LockObj)
            {
                foreach(Socket client in TCPS_Connected_Clients)
                {
                    try
                    {
                        client.Shutdown(SocketShutdown.Both);
                    }
                    catch (SocketException)
                    {
                    }
                    client.Close();
                }
            }
            TCPS_AccpetThread?.Abort();
            // Set after the abort. If the accept loop is still running, it breaks on this flag at
            // its next pass.
            Stop_TCPS_AccpetThread = false;
            Frame_Timer.Enabled = false;
            Frame_Timer.Dispose();
            // Removes the virtual port through the control. ExitThread then ends the message loop
            // on the calling thread.
            vsport.Delete();
            System.Windows.Forms.Application.ExitThread();
            Dispose();
        }

        /// <summary>
        /// A bind or listen error returns false and starts no accept thread; the port then has no
        /// network side.
        /// </summary>
        public bool VSport_TCPSListen()
        {
            try
            {
                // IPAddress.Parse errors are caught here too, so a malformed local address also
                // returns false.
                TCPS_IE = new IPEndPoint(System.Net.IPAddress.Parse(VSport_TCPS_LocalIPAddr), VSport_TCPS_LocalPort);
                VSPort_TCPS_Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                VSPort_TCPS_Socket.Bind(TCPS_IE);
                VSPort_TCPS_Socket.ReceiveBufferSize = 2048;
                // Up to 10 pending connections can wait for Accept.
                VSPort_TCPS_Socket.Listen(10);
            }
            catch
            {
                return false;
            }
            TCPS_AccpetThread = new Thread(TCPS_AcceptClient);
            // As a background thread, it does not keep the process alive by itself.
            TCPS_AccpetThread.IsBackground = true;
            TCPS_AccpetThread.Start();
            return true;
        }

        private void TCPS_AcceptClient()
        {
            while (true)
            {
                // The flag is checked once per pass, so a thread blocked in Accept sees it only
                // after Accept returns.
                if (!Stop_TCPS_AccpetThread)
                {
                    break;
                }
                Socket Client = null;
                try
                {
                    // Blocks until a client connects. Any exception, such as the one raised after
                    // the listener is closed, leaves Client null.
                    Client = VSPort_TCPS_Socket.Accept();
                }
                catch
                {
                }
                if (Client != null)
                {
                    bool IPIsExist = false;
                    IPEndPoint new_IPEv = (IPEndPoint)Client.RemoteEndPoint;
                    lock (LockObj)
                    {
                        foreach (Socket client in TCPS_Connected_Clients)
                        {
                            IPEndPoint temp_IPEv = (IPEndPoint)client.RemoteEndPoint;
                            // A client whose remote address and port match one already listed is
                            // not added.
                            if (temp_IPEv.Address == new_IPEv.Address && temp_IPEv.Port == new_IPEv.Port)
                            {
                                IPIsExist = true;
                            }
                        }
                        if (!IPIsExist)
                        {
                            //保持心跳帧
                            byte[] KeepAlive = new byte[12];
                            // Fills the 12-byte keep-alive block for IOControl with three uint
                            // fields: on = 1, an idle time of 10000 ms before the first probe, and
                            // a probe interval of 10000 ms.
                            BitConverter.GetBytes((uint)(1)).CopyTo(KeepAlive, 0);
                            BitConverter.GetBytes((uint)(10000)).CopyTo(KeepAlive, 4);
                            BitConverter.GetBytes((uint)(10000)).CopyTo(KeepAlive, 8);
                            Client.IOControl(IOControlCode.KeepAliveValues, KeepAlive, null);//设置socket值。
                            TCPS_Connected_Clients.Add(Client);
                        }
                    }
                    // Publishes the count to the runtime status, so the next Renew_Timer write
                    // shows it.
                    VSPort_NetConnected = TCPS_Connected_Clients.Count;
                    Vcom_RunTime_Struct.NET_Connected = VSPort_NetConnected;
                }
                // The sleep keeps the loop from spinning when Accept fails at once, as it does
                // after the listener is closed.
                Thread.Sleep(1);
            }
        }

        public override void Vsport_OnRxChar(object sender, _IVSPortAxEvents_OnRxCharEvent e)
        {
            base.Vsport_OnRxChar(sender, e);
            byte[] buff = vsport.ReadArray(e.count) as byte[];
            lock (Frame_Timer)
            {
                Uart_Receive_List.AddRange(buff);
            }
            // Trace: the first chunk starts the 50 ms countdown. Later chunks restart it while
            // fewer than 520 bytes are pending. A chunk that brings the total to 520 or more sends
            // everything at once.
            if (Timer_TimingFlage)
            {
                if (Uart_Receive_List.Count < NET_Pack_Long)
                {
                    // Disabling and then enabling restarts the interval, so the frame ends 50 ms
                    // after the last byte.
                    Frame_Timer.Enabled = false;
                    Frame_Timer.Enabled = true;
                }
                else
                {
                    Frame_Timer.Enabled = false;
                    Timer_TimingFlage = false;
                    VSPort_Uart2NET_TCPS();
                }
            }
            else
            {
                Frame_Timer.Enabled = true;
                Timer_TimingFlage = true;
            }
        }

        void VSPort_Uart2NET_TCPS()
        {
            // The lock is held while sending, and TCPS_SendBuff then takes LockObj, so the lock
            // order here is Frame_Timer first, then LockObj.
            lock (Frame_Timer)
            {
                // Example: 1040 bytes give two full packets and a remainder of 0, so no third
                // packet goes out. 521 bytes give one 520-byte packet and one 1-byte packet.
                int NET_PackHead_Remainder = Uart_Receive_List.Count % NET_Pack_Long;
                if (Uart_Receive_List.Count > NET_Pack_Long)
                {
                    int j;
                    for (j = 0; j < (Uart_Receive_List.Count / NET_Pack_Long); j++)
                    {
                        byte[] PackBuff = new byte[NET_Pack_Long];
                        Uart_Receive_List.CopyTo((j * NET_Pack_Long), PackBuff, 0, NET_Pack_Long);
                        TCPS_SendBuff(PackBuff);
                    }
                    if (NET_PackHead_Remainder != 0)
                    {
                        byte[] PackBuff = new byte[NET_PackHead_Remainder];
                        Uart_Receive_List.CopyTo((j * NET_Pack_Long), PackBuff, 0, NET_PackHead_Remainder);
                        TCPS_SendBuff(PackBuff);
                    }
                }
                else
                {
                    byte[] PackBuff = Uart_Receive_List.ToArray();
                    TCPS_SendBuff(PackBuff);
                }
                // Pending bytes are cleared even if some sends failed, because send errors are
                // swallowed per client.
                Uart_Receive_List.Clear();
            }

        }

        private void TCPS_SendBuff(byte[] buff)
        {
            // The monitor copy is made once per packet, before the packet goes to any client.
            if (IF_Monitor)
            {
                Monitor_Send2Console(buff, Stream_From.From_Uart);
            }
            // With no clients, nothing is sent and the serial data is lost once the list is
            // cleared.
            lock (LockObj)
            {
                foreach (Socket Client in TCPS_Connected_Clients)
                {
                    // A failed send to one client is swallowed so the remaining clients still get
                    // the packet.
                    try
                    {
                        Client.Send(buff);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Builds a new list and swaps it in, because removing from TCPS_Connected_Clients while
        /// iterating it would throw. Dropped sockets are closed here.
        /// </summary>
        private void IF_ClientConnected()
        {
            List<Socket> New_TCPS_Connected_Clients = new List<Socket>();
            lock (LockObj)
            {
                foreach (Socket Client in TCPS_Connected_Clients)
                {
                    New_TCPS_Connected_Clients.Add(Client);
                }
                foreach (Socket Client in TCPS_Connected_Clients)
                {
                    // Readable with nothing available means the client closed its end. Poll waits
                    // up to 100 microseconds per client while LockObj is held.
                    if ((Client.Poll(100, SelectMode.SelectRead) && Client.Available == 0) || !Client.Connected)
                    {
                        New_TCPS_Connected_Clients.Remove(Client);
                        Client.Close();
                    }
                }
                // Other threads see the new list only after they next take LockObj.
                TCPS_Connected_Clients = New_TCPS_Connected_Clients;
            }
            // The count is published so the runtime status shows how many clients remain.
            VSPort_NetConnected = TCPS_Connected_Clients.Count;
            Vcom_RunTime_Struct.NET_Connected = VSPort_NetConnected;
        }

    }

}
