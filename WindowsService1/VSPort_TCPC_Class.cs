/*
 * Bridges a virtual serial port to one outgoing TCP connection. Bytes from the serial side arrive
 * through Vsport_OnRxChar and collect in Uart_Receive_List. They go to the remote end either 50 ms
 * after the last byte arrived or as soon as 520 bytes are pending, cut into packets of at most 520
 * bytes by VSPort_Uart2NET_TCPC. A receive thread loops without end: it checks the link,
 * reconnects through VSport_TCPCConnet when the link is down, and writes whatever the socket has
 * buffered into the virtual port. Frame_Timer is both the frame timer and the lock for additions,
 * copies and clears of Uart_Receive_List.
 */
using AxVSPortLib;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Timers;
using XMLParsing_Library;

namespace WindowsService1
{
    /// <summary>
    /// Port settings come from the parsed XML config. Counters and link state are copied into
    /// Vcom_RunTime_Struct, which the base class writes out every 500 ms.
    /// </summary>
    public class VSPort_TCPC_Class : abs_VSPort_Form
    {
        private Socket VSPort_TCPC_Socket;

        private IPEndPoint TCPC_IE;

        /// <summary>
        /// Set only after Connect succeeds, and cleared by IF_SocketConnected when the link drops.
        /// While it is false, neither the receive loop nor TCPC_SendBuff touches the socket.
        /// </summary>
        public bool VSPort_NetConnected;

        private string VSport_TCPC_DesIPAddr
        {
            get; set;
        }

        private int VSport_TCPC_DesPort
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
        /// Largest number of serial bytes passed to one Socket.Send. It is also the pending size
        /// that triggers an immediate send.
        /// </summary>
        int NET_Pack_Long = 520;
        /// <summary>
        /// Serial bytes not yet sent. Additions, copies and clears are done under lock
        /// (Frame_Timer).
        /// </summary>
        List<byte> Uart_Receive_List = new List<byte>(4096);

        /// <summary>
        /// The port is created before the socket and receive thread start; the receive loop sees an
        /// unconnected socket and connects it, retrying until it connects, so the link is made once.
        /// </summary>
        public VSPort_TCPC_Class(XML_Parsing.XML_InfoStruct xml_VSPortInfo)
        {
            VSPort_PortName = xml_VSPortInfo.Port_Name;
            VSPort_RemarkName = xml_VSPortInfo.VSPort_RemarkName;
            VSPort_WorkMode = (uint)XML_Parsing.VSPort_Work_Mode_Enum.VSPort_Work_Mode_TCPC;
            VSport_TCPC_DesIPAddr = xml_VSPortInfo.TCPC_RemoteIP;
            VSport_TCPC_DesPort = xml_VSPortInfo.TCPC_RemotePort;
            VSPort_IF_SimBaudRate = xml_VSPortInfo.VSPort_IF_SimBaudRate;
            VSPort_IF_SynBaudRate = xml_VSPortInfo.VSPort_IF_SynBaudRate;
            // The virtual port is created or attached before Init_Timers starts the network
            // thread.
            VSPort_Creat(VSPort_PortName);
            Init_Timers();
        }

        private void Init_Timers()
        {
            Frame_Timer.Elapsed += new ElapsedEventHandler(TimedEvent);
            // System.Timers.Timer raises Elapsed on a thread-pool thread. A 50 ms gap in serial
            // data ends a frame.
            Frame_Timer.Interval = 50;
            Frame_Timer.Enabled = false;
            // IPAddress.Parse throws FormatException on a malformed address, and that exception
            // propagates out of the constructor.
            TCPC_IE = new IPEndPoint(System.Net.IPAddress.Parse(VSport_TCPC_DesIPAddr), VSport_TCPC_DesPort);
            // The socket is left unconnected. The first IF_SocketConnected call sees Connected as
            // false and makes the connection.
            VSPort_TCPC_Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            VSPort_TCPC_Socket.ReceiveBufferSize = 2048;
            // The thread is not marked as background, so it keeps running until VSPort_Deleted
            // aborts it.
            NET_ReceiveThread = new Thread(TCPC_Client_Receive);
            NET_ReceiveThread.Start();
        }

        private void TCPC_Client_Receive()
        {
            while (true)
            {
                // While the link is down, this call blocks for at least a second per attempt, so
                // no network data is read during an outage.
                IF_SocketConnected();

                if (VSPort_NetConnected)
                {
                    int Count = 0;
                    byte[] buff = new byte[2048];//开辟一个缓冲区，存储接收到的信息  
                    try
                    {
                        // Receives only what is already buffered, at most one buffer full; the rest
                        // is read on the next pass.
                        int read = Math.Min(VSPort_TCPC_Socket.Available, buff.Length);
                        // If Receive throws, Count stays 0 and this pass forwards nothing.
                        Count = VSPort_TCPC_Socket.Receive(buff, read, SocketFlags.None);
                        // The running total is copied into the runtime struct, so the next
                        // Renew_Timer write reports it.
                        VSPort_NET_RecevCnt += Convert.ToUInt64(Count);
                        Vcom_RunTime_Struct.NET_RecevCnt = VSPort_NET_RecevCnt;
                    }
                    catch
                    {
                    }
                    if (Count > 0)
                    {
                        byte[] tempBuff = new byte[Count];
                        Buffer.BlockCopy(buff, 0, tempBuff, 0, Count);
                        // Network data is dropped, not queued, when no application has the virtual
                        // port open.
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
                // The 1 ms sleep keeps the loop from spinning at full speed when nothing is
                // buffered.
                Thread.Sleep(1);
            }
        }

        private void TimedEvent(object sender, ElapsedEventArgs e)
        {
            // Disabling the timer first stops AutoReset from firing it again. Clearing the flag
            // makes the next serial byte start a new countdown.
            Frame_Timer.Enabled = false;
            Timer_TimingFlage = false;
            VSPort_Uart2NET_TCPC();
        }

        public override void VSPort_Deleted()
        {
            base.VSPort_Deleted();
            if (VSPort_NetConnected)
            {
                // Shutdown throws when the peer has just reset the link; the socket is closed all the same.
                try
                {
                    VSPort_TCPC_Socket.Shutdown(SocketShutdown.Both);
                }
                catch (SocketException)
                {
                }
                VSPort_TCPC_Socket.Close();
            }
            NET_ReceiveThread.Abort();
            Frame_Timer.Enabled = false;
            Frame_Timer.Dispose();
            // Removes the virtual port through the control. ExitThread then ends the message loop
            // running on the calling thread.
            vsport.Delete();
            System.Windows.Forms.Application.ExitThread();
            Dispose();
        }

        /// <summary>
        /// Closes the last socket and builds a fresh one each attempt, since a socket that failed to
        /// connect or was closed cannot be reused; leftover serial bytes are dropped on success.
        /// </summary>
        public bool VSport_TCPCConnet()
        {
            try
            {
                // Closing the previous socket first also covers the unconnected socket that the
                // constructor created.
                VSPort_TCPC_Socket.Close();
                TCPC_IE = new IPEndPoint(System.Net.IPAddress.Parse(VSport_TCPC_DesIPAddr), VSport_TCPC_DesPort);
                VSPort_TCPC_Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                VSPort_TCPC_Socket.ReceiveBufferSize = 2048;
                // A refused or unreachable endpoint throws here and the method returns false.
                // IF_SocketConnected then retries after its one-second sleep.
                VSPort_TCPC_Socket.Connect(TCPC_IE);
            }
            catch
            {
                return false;
            }
            VSPort_NetConnected = true;
            lock (Frame_Timer)
            {
                Uart_Receive_List.Clear();
            }
            // 1 marks the link as up in the runtime status. IF_SocketConnected writes 0 when the
            // link drops.
            Vcom_RunTime_Struct.NET_Connected = 1;
            return true;
        }

        public override void Vsport_OnRxChar(object sender, _IVSPortAxEvents_OnRxCharEvent e)
        {
            base.Vsport_OnRxChar(sender, e);
            byte[] buff = vsport.ReadArray(e.count) as byte[];
            lock (Frame_Timer)
            {
                Uart_Receive_List.AddRange(buff);
            }
            // Trace: 300 bytes arrive while the flag is false, so the timer starts. Then 300 more
            // arrive within 50 ms; the list holds 600, which is not below 520, so the timer stops
            // and all 600 go out now. Had only 100 more arrived, the timer would restart and send
            // 400 after 50 ms of quiet.
            if (Timer_TimingFlage)
            {
                if (Uart_Receive_List.Count < NET_Pack_Long)
                {
                    // Disabling and then enabling restarts the 50 ms interval, so a frame ends 50
                    // ms after the last byte, not the first.
                    Frame_Timer.Enabled = false;
                    Frame_Timer.Enabled = true;
                }
                else
                {
                    Frame_Timer.Enabled = false;
                    Timer_TimingFlage = false;
                    VSPort_Uart2NET_TCPC();
                }
            }
            else
            {
                Frame_Timer.Enabled = true;
                Timer_TimingFlage = true;
            }
        }

        void VSPort_Uart2NET_TCPC()
        {
            lock (Frame_Timer)
            {
                // Example: 1300 pending bytes give 1300 / 520 = 2 full packets and a remainder of
                // 260, which goes as a third packet. A count of exactly 520 takes the else branch
                // and goes as one packet.
                int NET_PackHead_Remainder = Uart_Receive_List.Count % NET_Pack_Long;
                if (Uart_Receive_List.Count > NET_Pack_Long)
                {
                    int j;
                    for (j = 0; j < (Uart_Receive_List.Count / NET_Pack_Long); j++)
                    {
                        byte[] PackBuff = new byte[NET_Pack_Long];
                        Uart_Receive_List.CopyTo((j * NET_Pack_Long), PackBuff, 0, NET_Pack_Long);
                        TCPC_SendBuff(PackBuff);
                    }
                    if (NET_PackHead_Remainder != 0)
                    {
                        byte[] PackBuff = new byte[NET_PackHead_Remainder];
                        Uart_Receive_List.CopyTo((j * NET_Pack_Long), PackBuff, 0, NET_PackHead_Remainder);
                        TCPC_SendBuff(PackBuff);
                    }
                }
                else
                {
                    byte[] PackBuff = Uart_Receive_List.ToArray();
                    TCPC_SendBuff(PackBuff);
                }
                // Everything pending is cleared even when sends failed, because TCPC_SendBuff
                // swallows send errors.
                Uart_Receive_List.Clear();
            }
        }

        private void TCPC_SendBuff(byte[] buff)
        {
            // The monitor copy is made even with no link, so it can show serial data that never
            // reached the network.
            if (IF_Monitor)
            {
                Monitor_Send2Console(buff, Stream_From.From_Uart);
            }
            if (VSPort_NetConnected)
            {
                try
                {
                    VSPort_TCPC_Socket.Send(buff);
                }
                catch
                {
                }
            }
        }

        private void IF_SocketConnected()
        {
            // A socket that is readable but has nothing available means the peer closed the
            // connection. A false Connected covers the initial socket and failed ones. Poll waits
            // at most 100 microseconds.
            if ((VSPort_TCPC_Socket.Poll(100, SelectMode.SelectRead) && (VSPort_TCPC_Socket.Available == 0)) || !VSPort_TCPC_Socket.Connected)
            {
                Vcom_RunTime_Struct.NET_Connected = 0;
                VSPort_NetConnected = false;
                lock (Frame_Timer)
                {
                    // Pending serial bytes are cleared so none of them are sent on the new link.
                    Uart_Receive_List.Clear();
                }
                VSport_TCPCConnet();
                // The one-second sleep happens whether or not the attempt succeeded, which spaces
                // out reconnect attempts.
                Thread.Sleep(1000);
            }
        }
    }
}
