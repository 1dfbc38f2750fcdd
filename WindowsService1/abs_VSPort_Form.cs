/*
 * Base form for the virtual serial port bridges. It hosts the vsport ActiveX control, creates or
 * attaches a named virtual port, and receives the control's baud-rate, open/close, line-control
 * and received-data events. Each event handler copies its values into Vcom_RunTime_Struct, and
 * once the port exists, Renew_Timer writes that struct to the service XML every 500 ms. Subclasses
 * override Vsport_OnRxChar and VSPort_Deleted, call the base versions, and use Frame_Timer for
 * their own framing. An optional UDP monitor sends copies of traffic to a local port, each
 * datagram prefixed with a byte that marks its direction.
 */
using AxVSPortLib;
using System;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using XMLParsing_Library;

namespace WindowsService1
{
    public class abs_VSPort_Form : Form
    {
        public bool VSPort_IsOpen;

        public Socket Monitor_UDP;

        public IPEndPoint Monitor_DESIE;

        /// <summary>
        /// Subclasses check this before every monitor copy. Monitor_Strat sets it only after
        /// creating the socket.
        /// </summary>
        public bool IF_Monitor;

        public XML_Parsing.XML_VcomInfoStruct Vcom_RunTime_Struct;

        private IContainer components;

        public AxVSPortAx vsport;

        /// <summary>
        /// Sent as the first byte of each monitor datagram: 177 marks data from the network, 178
        /// marks data from the serial side.
        /// </summary>
        public enum Stream_From
        {
            From_NET = 177,
            From_Uart = 178
        }

        public enum List_Service_XMLInfo_EnumKey
        {
            Uart_RecevCnt,
            NET_RecevCnt,
            Databits,
            BaudRate,
            StopBits,
            parity,
            IsOpen,
            NET_Connected
        }

        public object Lock_MonitorSend = new object();

        /// <summary>
        /// Holds one name per List_Service_XMLInfo_EnumKey member, in the same order, so an enum
        /// value can index it.
        /// </summary>
        public string[] List_Service_XMLInfo_Value = new string[8]
        {
            "Uart_RecevCnt ",
             "NET_RecevCnt",
             "Databits",
             "BaudRate",
             "StopBits",
             "parity",
             "IsOpen",
             "NET_Connected"
        };
        /// <summary>
        /// Not configured here. Subclasses set its interval and handler, and also lock on it.
        /// </summary>
        public System.Timers.Timer Frame_Timer = new System.Timers.Timer();
        public System.Timers.Timer Renew_Timer = new System.Timers.Timer();

        /// <summary>
        /// An InitializeComponent failure, such as a control that is not registered, is thrown on
        /// as it is.
        /// </summary>
        public abs_VSPort_Form()
        {
            try
            {
                this.InitializeComponent();
            }
            catch (Exception)
            {
                throw;
            }
            // Lets worker and timer threads touch the form's controls without the cross-thread
            // check throwing.
            Control.CheckForIllegalCrossThreadCalls = false;
            this.vsport.DeleteOnExit = true;
            this.Renew_Timer.Interval = 500.0;
            // The timer is started only by VSPort_Creat, once the port exists.
            this.Renew_Timer.Elapsed += On_RenewRunTime_File;
        }

        public uint VSPort_WorkMode
        {
            get;
            set;
        }

        public string VSPort_PortName
        {
            get;
            set;
        }

        public string VSPort_RemarkName
        {
            get;
            set;
        }

        public ulong VSPort_Uart_RecevCnt
        {
            get;
            set;
        }

        public ulong VSPort_NET_RecevCnt
        {
            get;
            set;
        }

        public int VSPort_Databits
        {
            get;
            set;
        }

        public int VSPort_BaudRate
        {
            get;
            set;
        }

        public uint VSPort_IF_SimBaudRate
        {
            get;
            set;
        }

        public uint VSPort_IF_SynBaudRate
        {
            get;
            set;
        }

        public int VSPort_StopBits
        {
            get;
            set;
        }

        public int VSPort_parity
        {
            get;
            set;
        }

        private void On_RenewRunTime_File(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                // Any exception is swallowed, and the next tick 500 ms later writes again.
                XML_Parsing.Modify_Service_XMLInfo1(Vcom_RunTime_Struct);
            }
            catch (Exception)
            {
            }
        }

        public void VSPort_Creat(string Pt_Name)
        {
            // Tries to create the port and, if that returns false, attaches to an existing one of
            // that name. If both fail, nothing below runs and no error is raised.
            if (this.vsport.CreatePort(Pt_Name) || this.vsport.Attach(Pt_Name))
            {
                if (this.VSPort_IF_SimBaudRate != 0)
                {
                    this.vsport.SetStrictBaudrate(true);
                }
                XML_Parsing.Creat_Service_XMLInfo(VSPort_PortName);
                Vcom_RunTime_Struct.Port_Name = Pt_Name;
                // The status entry is created before the renew timer starts, so the timer writes
                // to an entry that exists.
                this.Renew_Timer.Enabled = true;
            }
        }

        public void Monitor_Strat(int udpPort)
        {
            this.Monitor_UDP = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Monitor datagrams go only to the loopback address.
            this.Monitor_DESIE = new IPEndPoint(IPAddress.Parse("127.0.0.1"), udpPort);
            this.IF_Monitor = true;
        }

        public void Monitor_Send2Console(byte[] buff, Stream_From netOrUart)
        {
            // Each call starts a new thread, so the caller returns without waiting for the UDP
            // send.
            Thread thread = new Thread((ThreadStart)delegate
            {
                this.Monitor_Send2ConsoleDele(buff, netOrUart);
            });
            thread.Start();
        }

        private void Monitor_Send2ConsoleDele(byte[] buff, Stream_From netOrUart)
        {
            // Example: 3 bytes from the network become a 4-byte datagram that starts with 177.
            byte[] array = new byte[1 + buff.Length];
            array[0] = (byte)netOrUart;
            Array.Copy(buff, 0, array, 1, buff.Length);
            // The lock serializes sends on the one shared socket across the short-lived threads.
            // Send errors, including those after Monitor_Stop closes the socket, are dropped.
            lock (this.Lock_MonitorSend)
            {
                try
                {
                    this.Monitor_UDP.SendTo(array, this.Monitor_DESIE);
                }
                catch
                {
                }
            }
        }

        public virtual void Vsport_OnRxChar(object sender, _IVSPortAxEvents_OnRxCharEvent e)
        {
            // Subclasses read the e.count bytes after calling this, so the counter is updated
            // before the data is forwarded.
            this.VSPort_Uart_RecevCnt += (ulong)e.count;
            this.Vcom_RunTime_Struct.Uart_RecevCnt = this.VSPort_Uart_RecevCnt;
        }

        public virtual void Vsport_OnLineControl(object sender, _IVSPortAxEvents_OnLineControlEvent e)
        {
            this.VSPort_Databits = e.wordLength;
            this.VSPort_StopBits = e.stopBits;
            this.VSPort_parity = e.parity;
            this.Vcom_RunTime_Struct.Databits = VSPort_Databits;
            this.Vcom_RunTime_Struct.StopBits = VSPort_StopBits;
            this.Vcom_RunTime_Struct.parity = VSPort_parity;
        }

        public virtual void Vsport_OnOpenClose(object sender, _IVSPortAxEvents_OnOpenCloseEvent e)
        {
            this.VSPort_IsOpen = e.opened;
            this.Vcom_RunTime_Struct.IsOpen = VSPort_IsOpen;
        }

        public virtual void Vsport_OnBaudRate(object sender, _IVSPortAxEvents_OnBaudRateEvent e)
        {
            this.VSPort_BaudRate = e.baudrate;
            this.Vcom_RunTime_Struct.BaudRate = VSPort_BaudRate;
        }

        public virtual void VSPort_Deleted()
        {
            this.Renew_Timer.Enabled = false;
            this.Renew_Timer.Dispose();
            // Retries every 5 ms until the entry is deleted, so this call does not return before
            // that succeeds.
            while (!XML_Parsing.Delete_Service_XMLInfo(VSPort_PortName))
            {
                Thread.Sleep(5);
            }
        }

        public void Monitor_Stop()
        {
            if (this.Monitor_UDP != null)
            {
                this.Monitor_UDP.Close();
            }
            this.IF_Monitor = false;
        }

        public void Clear_Cnt()
        {
            this.VSPort_Uart_RecevCnt = 0uL;
            this.VSPort_NET_RecevCnt = 0uL;
            this.Vcom_RunTime_Struct.Uart_RecevCnt = VSPort_Uart_RecevCnt;
            this.Vcom_RunTime_Struct.NET_RecevCnt = VSPort_NET_RecevCnt;
            // Reports the finished clear through the XML info.
            XML_Parsing.Modify_ClearCnt_XMLInfo("Done");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Wires the control's four events to the virtual handlers, so subclass overrides receive
        /// them.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(abs_VSPort_Form));
            this.vsport = new AxVSPortLib.AxVSPortAx();
            ((System.ComponentModel.ISupportInitialize)(this.vsport)).BeginInit();
            this.SuspendLayout();
            // 
            // vsport
            // 
            this.vsport.Enabled = true;
            this.vsport.Location = new System.Drawing.Point(12, 12);
            this.vsport.Name = "vsport";
            this.vsport.Size = new System.Drawing.Size(32, 32);
            this.vsport.TabIndex = 0;
            this.vsport.OnBaudRate += new AxVSPortLib._IVSPortAxEvents_OnBaudRateEventHandler(this.Vsport_OnBaudRate);
            this.vsport.OnOpenClose += new AxVSPortLib._IVSPortAxEvents_OnOpenCloseEventHandler(this.Vsport_OnOpenClose);
            this.vsport.OnLineControl += new AxVSPortLib._IVSPortAxEvents_OnLineControlEventHandler(this.Vsport_OnLineControl);
            this.vsport.OnRxChar += new AxVSPortLib._IVSPortAxEvents_OnRxCharEventHandler(this.Vsport_OnRxChar);
            this.components = new System.ComponentModel.Container();
            // 
            // abs_VSPort_Form
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Controls.Add(this.vsport);
            this.Name = "Form1";
            this.Text = "Form1";
            ((System.ComponentModel.ISupportInitialize)(this.vsport)).EndInit();

        }
    }
}
