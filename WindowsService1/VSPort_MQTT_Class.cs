/*
 * Bridges a virtual serial port to an MQTT broker. A background thread fetches device settings
 * with an HTTP POST, builds an M2Mqtt client from them, then checks the link every 500 ms and
 * reconnects when it is down. Bytes received on the virtual port collect in Uart_Receive_List and
 * are flushed when 50 ms pass with no new bytes or 520 bytes have gathered. Each flush splits the
 * bytes into chunks of at most 520, each wrapped in an FE AA 00 frame with a 17-byte device ID, a
 * big-endian length and CRC16. Frames arriving on the subscribed topic are checked the same way
 * and their data written back to the port; Frame_Timer doubles as the lock around the receive
 * list.
 */
using System;
using AxVSPortLib;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using XMLParsing_Library;
using uPLibrary.Networking.M2Mqtt;
using uPLibrary.Networking.M2Mqtt.Messages;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using System.Timers;
using System.Windows.Forms;

namespace WindowsService1
{
    public class VSPort_MQTT_Class : abs_VSPort_Form
    {
        /// <summary>
        /// The constructor returns with the polling thread already running; the broker connection
        /// is made later on that thread, so early serial data is framed but not published.
        /// </summary>
        public VSPort_MQTT_Class(XML_Parsing.XML_InfoStruct xml_VSPortInfo)
        {
            this.VSPort_PortName = xml_VSPortInfo.Port_Name;
            this.VSPort_RemarkName = xml_VSPortInfo.VSPort_RemarkName;
            this.VSPort_WorkMode = (uint)XML_Parsing.VSPort_Work_Mode_Enum.VSport_Work_Mode_Mqtt;
            this.MQTT_deviceSN_Num = xml_VSPortInfo.MQTT_DeviceSN_Num;

            this.VSPort_IF_SimBaudRate = xml_VSPortInfo.VSPort_IF_SimBaudRate;
            this.VSPort_IF_SynBaudRate = xml_VSPortInfo.VSPort_IF_SynBaudRate;

            this.VSPort_Creat(this.VSPort_PortName);

            this.Init_Timers();
        }
        private void Init_Timers()
        {
            Frame_Timer.Elapsed += new System.Timers.ElapsedEventHandler(this.TimedEvent);//设置此时间参数的实例针对经过的时间间隔开始运行的事件处理程序 
            Frame_Timer.Interval = 50; //设置引发 Elapsed 事件的间隔,这里使用的是等待串口信号的超时时间，当时间超时后将认为一帧结束 
            Frame_Timer.Enabled = false; //设置是可以引发 Elapsed 事件(true)还是不引发 Elapsed 事件(false)

            // This thread loops forever and ends only through the Abort in VSPort_Deleted.
            Dynamic_OnlineCheck_Thread = new Thread(Get_MQTTConnect_Info);
            Dynamic_OnlineCheck_Thread.Start();
        }
        #region MQTT连接
        private MqttClient MqttClient;
        private Deviceinfo MQTT_Deviceinfo;
        private Thread Dynamic_OnlineCheck_Thread;

        private string MQTT_deviceSN_Num;
        /// <summary>
        /// Written only by the polling thread; gates Publish in MQTT_SendBuff and Disconnect in
        /// VSPort_Deleted.
        /// </summary>
        private Boolean VSPort_NetConnected = false;
        /// <summary>
        /// Set once the settings are fetched and the client is built; nothing sets it back, so the
        /// settings are fetched at most once per port.
        /// </summary>
        private Boolean VSPort_MQTTCONInfo_Geted = false;

        /// <summary>
        /// True while Frame_Timer is timing the silence gap that ends a serial frame.
        /// </summary>
        private Boolean Timer_TimingFlage = false;

        /// <summary>
        /// Largest data size per frame; 520 data bytes give a 544-byte frame (22 header bytes plus
        /// 2 CRC bytes).
        /// </summary>
        private int NET_Pack_Long = 520;
        private List<Byte> Uart_Receive_List = new List<byte>(4096);

        /// <summary>
        /// Two phases share one loop: until settings arrive each pass retries Post, afterwards each
        /// pass only checks and restores the connection.
        /// </summary>
        private void Get_MQTTConnect_Info()
        {
            while (true)
            {
                if (VSPort_MQTTCONInfo_Geted == false)
                {
                    // A null result, or settings without serverIP, leaves the flag false so the
                    // request is repeated 500 ms later.
                    MQTT_Deviceinfo = Post();
                    if (MQTT_Deviceinfo != null && MQTT_Deviceinfo.serverIP != null)
                    {
                        // With secure set to false the connection is plain TCP.
                        MqttClient = new MqttClient(MQTT_Deviceinfo.serverIP, MQTT_Deviceinfo.serverPort, false, uPLibrary.Networking.M2Mqtt.MqttSslProtocols.TLSv1_0, null, null);
                        MqttClient.ProtocolVersion = MqttProtocolVersion.Version_3_1;
                        this.MqttClient.MqttMsgSubscribed += MqttClient_MqttMsgSubscribed;
                        this.MqttClient.MqttMsgPublished += MqttClient_MqttMsgPublished;
                        this.MqttClient.MqttMsgPublishReceived += MqttClient_MqttMsgPublishReceived;
                        this.MqttClient.MqttMsgUnsubscribed += MqttClient_MqttMsgUnsubscribed;

                        VSPort_MQTTCONInfo_Geted = true;
                    }
                }
                else
                {
                    if (MqttClient.IsConnected == false)
                    {
                        // A broker that can't be reached or drops the link is tried again on the next pass.
                        try
                        {
                            // pubtoptic serves as the MQTT client ID here, as the publish topic in
                            // MQTT_SendBuff and as the local ID compared in the receive handler;
                            // the subscription uses QoS 0.
                            MqttClient.Connect(MQTT_Deviceinfo.pubtoptic, MQTT_Deviceinfo.user, MQTT_Deviceinfo.password);
                            MqttClient.Subscribe(new string[] { MQTT_Deviceinfo.subtoptic }, new byte[] { 0x00 });
                        }
                        catch (Exception)
                        {
                        }
                        // Even after a successful Connect in this pass, VSPort_NetConnected turns
                        // true only on the next pass, 500 ms later, so publishing starts then.
                        if(VSPort_NetConnected == true)
                        {
                            VSPort_NetConnected = false;
                            Vcom_RunTime_Struct.NET_Connected = 0;
                        }
                        
                    }
                    else
                    {
                        if(VSPort_NetConnected == false)
                        {
                            VSPort_NetConnected = true;
                            // NET_Connected reports 1 or 0 and changes only on a change of state,
                            // not on each pass.
                            Vcom_RunTime_Struct.NET_Connected = 1;
                        }
                    }
                }
                Thread.Sleep(500);
            }
        }
        #endregion
        private void MqttClient_MqttMsgUnsubscribed(object sender, MqttMsgUnsubscribedEventArgs e)
        {
        }

        /// <summary>
        /// Received frame layout matches MQTT_SendBuff: FE AA 00, 17-byte ID at offset 3, size at
        /// 20-21, data from 22, CRC low byte then high byte at the end.
        /// </summary>
        private void MqttClient_MqttMsgPublishReceived(object sender, MqttMsgPublishEventArgs e)
        {
            byte[] message_buff = e.Message;
            // 24 bytes is the smallest valid frame: 22 header bytes and 2 CRC bytes with no data.
            if (message_buff == null || message_buff.Length < 24) return;     //长度不足一个完整的包头和CRC
            if (message_buff[0] != 0xFE || message_buff[1] != 0xAA || message_buff[2] != 0x00) return;

            byte[] DestID_Buff = new byte[17];//目的ID
            Array.Copy(message_buff, 3, DestID_Buff, 0, 17);

            byte[] LocalID_Buff = new byte[17];
            // The local ID bytes are copied into a zeroed 17-byte buffer, so a shorter ID compares
            // against trailing zeros.
            byte[] Temp_buff = System.Text.Encoding.Default.GetBytes(MQTT_Deviceinfo.pubtoptic);//本地ID
            Array.Copy(Temp_buff, 0, LocalID_Buff, 0, Temp_buff.Length);
            bool Same = true;
            for (int i = 0; i < 17; i++)
            {
                if (DestID_Buff[i] != LocalID_Buff[i])
                {
                    Same = false; break;
                }
            }
            // A frame carrying this device's own ID, as every frame it publishes does, is dropped
            // so its own data is not written back to the port.
            if (Same == true)return;              //如果来自服务器的目标ID等于本机的设备ID  则直接丢弃

            // Size is big-endian; bytes 0x01 0x02 give 258, so the whole message must be 282
            // bytes.
            int NetData_Size = (message_buff[20] << 8) + message_buff[21];
            if (e.Message.Length - 24 != NetData_Size) return;           //数据长度不对

            Byte[] Overturn_Buff = new Byte[NetData_Size];
            Array.Copy(message_buff, 22, Overturn_Buff, 0, NetData_Size);

            // The CRC covers only the data bytes, not the header or ID.
            ushort crc_cal = CRC16(Overturn_Buff);
            if (message_buff[e.Message.Length - 2] != (byte)(crc_cal) || message_buff[e.Message.Length - 1] != (byte)(crc_cal >> 8))
            {
                return;                         //CRC不对 则直接退出
            }

            // Only frames that pass every check add to the received byte count.
            VSPort_NET_RecevCnt += (ulong)Overturn_Buff.Length;
            Vcom_RunTime_Struct.NET_RecevCnt = VSPort_NET_RecevCnt;

            // When the port is closed the data is still counted and monitored but not written.
            if (VSPort_IsOpen == true)          //串口已打开
            {
                this.vsport.WriteArray(Overturn_Buff);
            }
            if (IF_Monitor == true)
            {
                Monitor_Send2Console(Overturn_Buff, Stream_From.From_NET);
            }
        }

        private void MqttClient_MqttMsgPublished(object sender, MqttMsgPublishedEventArgs e)
        {
        }

        private void MqttClient_MqttMsgSubscribed(object sender, MqttMsgSubscribedEventArgs e)
        {
        }
        /// <summary>
        /// Sends the serial number both as the id query value and as the request body; a failure to
        /// open the request stream or to get the response returns null, which the polling loop
        /// treats as a retry.
        /// </summary>
        public Deviceinfo Post()
        {
            string Url_Str = "https://dtu.device-config.example//api/index/devconfig?id=";
            string Str = "&ver=1.0&cmd=1";
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(string.Format("{0}{1}{2}", Url_Str, MQTT_deviceSN_Num, Str));
            byte[] bytes = Encoding.GetEncoding("UTF-8").GetBytes(this.MQTT_deviceSN_Num);
            httpWebRequest.Method = "POST";
            httpWebRequest.ContentLength = bytes.Length;
            httpWebRequest.ContentType = "application/json";
            httpWebRequest.MaximumAutomaticRedirections = 1;
            httpWebRequest.AllowAutoRedirect = true;
            Stream stream;
            try
            {
                stream = httpWebRequest.GetRequestStream();
            }
            catch (Exception)
            {
                return null;
            }
            stream.Write(bytes, 0, bytes.Length);
            stream.Close();
            HttpWebResponse httpWebResponse;
            try
            {
                // GetResponse also throws for error HTTP status codes, so those return null here
                // too.
                httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            }
            catch (Exception)
            {
                return null;
            }
            StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream(), Encoding.UTF8);
            string text = streamReader.ReadToEnd();
            streamReader.Close();
            httpWebResponse.Close();
            // Newtonsoft matches JSON property names to Deviceinfo properties; members missing
            // from the reply keep their defaults (null or 0).
            return JsonConvert.DeserializeObject<Deviceinfo>(text);
        }
        /// <summary>
        /// Runs on a thread-pool thread when 50 ms have passed without new serial bytes, ending the
        /// current frame.
        /// </summary>
        private void TimedEvent(Object sender, ElapsedEventArgs e)
        {
            Frame_Timer.Enabled = false; //必须及时关闭定时器,否则下一次间隔中会再次引发此事件.
            Timer_TimingFlage = false;  //定时 标志位
            VSPort_Uart2NET_MQTT();
        }
        /// <summary>
        /// Closes the broker link if it was up, stops the polling thread and timer, deletes the
        /// virtual port, ends this thread's message loop and disposes the form.
        /// </summary>
        public override void VSPort_Deleted()
        {
            base.VSPort_Deleted();
            if (this.VSPort_NetConnected == true)
            {
                this.MqttClient.Disconnect();
            }
            this.Dynamic_OnlineCheck_Thread.Abort();
            this.Frame_Timer.Enabled = false;
            this.Frame_Timer.Dispose();
            this.vsport.Delete();
            Application.ExitThread();
            base.Dispose();
        }

        /// <summary>
        /// Frame assembly: the first read starts the 50 ms timer, later reads either restart it or
        /// flush at once when 520 bytes have gathered.
        /// </summary>
        public override void Vsport_OnRxChar(object sender, _IVSPortAxEvents_OnRxCharEvent e)
        {
            base.Vsport_OnRxChar(sender, e);

            Byte[] buff_scale = vsport.ReadArray(e.count) as Byte[];
            lock (this.Frame_Timer) //lock(); 保证了这个时间段内的内容不会被其他线程打扰
            {
                // Appending under the same lock as the flush keeps the timer thread from clearing
                // the list while bytes are added.
                Uart_Receive_List.AddRange(buff_scale);
            }

            // A first read of 520 bytes or more still only starts the timer; the size check
            // applies from the second read on.
            if (Timer_TimingFlage == true)
            {
                //定时开启后的时间内 如果收到的串口数据个数未达到了 MQTT打包帧的个数后则不触发定时
                if (Uart_Receive_List.Count < this.NET_Pack_Long)
                {
                    Frame_Timer.Enabled = false;  //必须及时关闭定时器,否则下一次间隔中会再次引发此事件.
                    // Disabling and re-enabling restarts the 50 ms interval, so bytes arriving
                    // every 20 ms keep postponing the flush until 520 bytes gather.
                    Frame_Timer.Enabled = true;
                    return;
                }
                else
                {
                    Frame_Timer.Enabled = false;  //必须及时关闭定时器,否则下一次间隔中会再次引发此事件.
                    Timer_TimingFlage = false;
                    // Flushing here sends everything gathered so far, which may exceed 520 and is
                    // then split.
                    VSPort_Uart2NET_MQTT();      //串口数据达到了一个MQTT帧的数据  则直接将数据发送给MQTT服务器

                    return;
                }
            }

            Frame_Timer.Enabled = true;//定时器开启
            Timer_TimingFlage = true;
        }
        /// <summary>
        /// Drains Uart_Receive_List into frames of at most NET_Pack_Long data bytes and empties it,
        /// all under the lock.
        /// </summary>
        private void VSPort_Uart2NET_MQTT()
        {
            //串口组帧 并打包MQTT数据
            lock (this.Frame_Timer) //lock(); 保证了这个时间段内的内容不会被其他线程打扰
            {
                // With 1300 bytes, Surplus is 260; the loop sends two 520-byte chunks, i ends at 2
                // and the remainder is copied from offset 1040.
                int Surplus = Uart_Receive_List.Count % this.NET_Pack_Long;
                if (Uart_Receive_List.Count > this.NET_Pack_Long)
                {
                    int i = 0;
                    //将串口数据 按 NET_Pack_Long 分割后 单独发送
                    for (i = 0; i < (Uart_Receive_List.Count / this.NET_Pack_Long); i++)
                    {
                        Byte[] Send_buff = new Byte[this.NET_Pack_Long];
                        Uart_Receive_List.CopyTo(i * this.NET_Pack_Long, Send_buff, 0, this.NET_Pack_Long);

                        MQTT_SendBuff(Send_buff);
                    }
                    //如果 串口数据大于 NET_Pack_Long  但是余数不是0说明还有一部分余数数据需要发送
                    if (Surplus != 0)
                    {
                        Byte[] Send_buff = new Byte[Surplus];
                        Uart_Receive_List.CopyTo(i * this.NET_Pack_Long, Send_buff, 0, Surplus);

                        MQTT_SendBuff(Send_buff);
                    }
                }
                else
                {
                    // Up to and including exactly 520 bytes, the whole list goes out as one
                    // buffer.
                    Byte[] Send_buff = Uart_Receive_List.ToArray();
                    MQTT_SendBuff(Send_buff);
                }

                // Clearing inside the lock means bytes appended after the flush starts wait for
                // the next frame.
                Uart_Receive_List.Clear();
            }
        }
        //MQTT发送下位机的数据
        private void MQTT_SendBuff(Byte[] msg)
        {
            //MQTT 透传Topic 格式       FEAA00为帧头     目标设备ID(17字节)     数据size(2字节)     data数据     crc(2字节)

            //根据 透传 Topic 的协议计算出 发送数据总长度
            int SendBuff_Length = 22 + msg.Length + 2;

            // Until the device settings arrive there is no device ID; nothing is published then,
            // but the monitor still gets the data.
            Byte[] DestID_buff = System.Text.Encoding.Default.GetBytes(MQTT_Deviceinfo?.pubtoptic ?? "");          //目标ID  即本地发送数据到哪个设备

            // Total length is 24 plus the data length; 10 data bytes give a 34-byte frame with
            // size bytes 0x00 0x0A.
            byte[] SendBuff_buff = new byte[SendBuff_Length];

            //填充包头的 FEAA
            SendBuff_buff[0] = 0xFE;
            SendBuff_buff[1] = 0xAA;
            SendBuff_buff[2] = 0x00;

            //将Topic 目标ID   填充到数据头中(3位置为 目标ID的起始位置)
            Array.Copy(DestID_buff, 0, SendBuff_buff, 3, DestID_buff.Length);

            //填充数据区的大小size
            SendBuff_buff[20] = (byte)(msg.Length >> 8);
            // Size is written big-endian, matching the check in the receive handler.
            SendBuff_buff[21] = (byte)(msg.Length);
            Array.Copy(msg, 0, SendBuff_buff, 22, msg.Length);

            // CRC is computed over the data only and stored low byte first.
            ushort Crc = CRC16(msg);

            //将Crc 填充到数组末尾
            SendBuff_buff[SendBuff_Length - 2] = (byte)(Crc);
            SendBuff_buff[SendBuff_Length - 1] = (byte)(Crc >> 8);

            // Frames built while the broker is down are discarded; nothing is queued.
            if (this.VSPort_NetConnected == true)
            {
                this.MqttClient.Publish(MQTT_Deviceinfo.pubtoptic, SendBuff_buff);
            }
            if (IF_Monitor == true)
            {
                // The monitor gets the raw serial data, not the framed message.
                Monitor_Send2Console(msg, Stream_From.From_Uart);
            }
        }
        /// <summary>
        /// CRC-16 in reflected form (0xA001 is the bit-reversed polynomial), starting at 0xFFFF
        /// with no final XOR; each byte is XORed into the low bits and then shifted out one bit at
        /// a time, eight times.
        /// </summary>
        public static ushort CRC16(byte[] bytes)
        {
            //多项式  X16 +X15 +X2 +1
            ushort crc = 0xFFFF; // 初始化为0xFFFF
            ushort polynom = 0xA001; // 多项式A001h
            int step = 0;
            for (int k = 0; k < bytes.Length; k++)
            {
                crc = (ushort)(bytes[k] ^ crc);
                // step counts the eight bit shifts for one byte and is reset after each byte.
                while (step < 8)
                {
                    if ((crc % 2) == 1)
                    {
                        // crc is odd here, so decrementing then halving is a one-bit right shift
                        // that drops the low 1 before the polynomial is XORed in.
                        crc--;
                        crc = (ushort)(crc / 2);
                        step++;
                        crc = (ushort)(crc ^ polynom);
                    }
                    else
                    {
                        crc = (ushort)(crc / 2);
                        step++;
                    }
                }
                step = 0;
            }
            // For an empty array no byte is processed and 0xFFFF is returned.
            return crc;

        }
    }
}
