// Stand-in for the M2Mqtt client library (uPLibrary.Networking.M2Mqtt), which no registry here
// serves. A small MQTT 3.1 client over plain TCP with only what VSPort_MQTT_Class calls: connect
// with a clean session, subscribe, publish at QoS 0, and a receive thread that raises
// MqttMsgPublishReceived for each message from the broker.
using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using uPLibrary.Networking.M2Mqtt.Messages;

namespace uPLibrary.Networking.M2Mqtt
{
    /// <summary>
    /// M2Mqtt's enum also has None, SSLv3, TLSv1_1 and TLSv1_2; only the member that the service
    /// names is here.
    /// </summary>
    public enum MqttSslProtocols
    {
        TLSv1_0
    }

    /// <summary>
    /// M2Mqtt also has Version_3_1_1 (4), which sends the name MQTT instead of MQIsdp. Connect here
    /// always writes MQIsdp, whatever this is set to.
    /// </summary>
    public enum MqttProtocolVersion
    {
        Version_3_1 = 3
    }

    public class MqttClient
    {
        readonly string brokerHostName;
        readonly int brokerPort;
        TcpClient client;
        NetworkStream stream;
        ushort messageId;

        public event EventHandler<MqttMsgPublishEventArgs> MqttMsgPublishReceived;
        public event EventHandler<MqttMsgSubscribedEventArgs> MqttMsgSubscribed;
        public event EventHandler<MqttMsgPublishedEventArgs> MqttMsgPublished;
        public event EventHandler<MqttMsgUnsubscribedEventArgs> MqttMsgUnsubscribed;

        public MqttProtocolVersion ProtocolVersion { get; set; }

        public bool IsConnected { get; private set; }

        // Only plain TCP is spoken: the service passes secure false and no certificates.
        public MqttClient(string brokerHostName, int brokerPort, bool secure, MqttSslProtocols sslProtocol,
            X509Certificate caCert, X509Certificate clientCert)
        {
            this.brokerHostName = brokerHostName;
            this.brokerPort = brokerPort;
        }

        // Returns the CONNACK return code; 0 means accepted. Keep alive is 0, so the broker never
        // drops an idle session and no PINGREQ is needed.
        public byte Connect(string clientId, string username, string password)
        {
            // M2Mqtt's three-argument Connect sends a 60-second keep alive and pings the broker
            // itself.
            client = new TcpClient(brokerHostName, brokerPort);
            stream = client.GetStream();
            MemoryStream body = new MemoryStream();
            WriteString(body, "MQIsdp");
            body.WriteByte((byte)ProtocolVersion);
            body.WriteByte((byte)(0x02 | (username != null ? 0x80 : 0) | (password != null ? 0x40 : 0)));
            body.WriteByte(0);
            body.WriteByte(0);
            WriteString(body, clientId);
            if (username != null) WriteString(body, username);
            if (password != null) WriteString(body, password);
            Send(0x10, body.ToArray());
            byte[] connack = ReadPacket(out int header);
            byte returnCode = (header & 0xF0) == 0x20 ? connack[1] : (byte)0xFF;
            if (returnCode == 0)
            {
                IsConnected = true;
                new Thread(Receive) { IsBackground = true }.Start();
            }
            else
            {
                client.Close();
            }
            return returnCode;
        }

        public ushort Subscribe(string[] topics, byte[] qosLevels)
        {
            ushort id = ++messageId;
            MemoryStream body = new MemoryStream();
            body.WriteByte((byte)(id >> 8));
            body.WriteByte((byte)id);
            for (int i = 0; i < topics.Length; i++)
            {
                WriteString(body, topics[i]);
                body.WriteByte(qosLevels[i]);
            }
            Send(0x82, body.ToArray());
            return id;
        }

        /// <summary>
        /// Returns nothing here, while M2Mqtt's Publish returns the message identifier.
        /// </summary>
        public void Publish(string topic, byte[] message)
        {
            MemoryStream body = new MemoryStream();
            WriteString(body, topic);
            body.Write(message, 0, message.Length);
            Send(0x30, body.ToArray());
            MqttMsgPublished?.Invoke(this, new MqttMsgPublishedEventArgs());
        }

        public void Disconnect()
        {
            Send(0xE0, new byte[0]);
            IsConnected = false;
            client.Close();
        }

        /// <summary>
        /// QoS 1 and 2 messages get no PUBACK or PUBREC from this loop, while M2Mqtt acknowledges
        /// them as the protocol asks.
        /// </summary>
        void Receive()
        {
            try
            {
                while (true)
                {
                    byte[] body = ReadPacket(out int header);
                    if ((header & 0xF0) == 0x30)
                    {
                        int topicLength = (body[0] << 8) | body[1];
                        string topic = Encoding.UTF8.GetString(body, 2, topicLength);
                        // QoS 1 and 2 messages carry a packet identifier after the topic.
                        int start = 2 + topicLength + ((header & 0x06) != 0 ? 2 : 0);
                        byte[] message = new byte[body.Length - start];
                        Array.Copy(body, start, message, 0, message.Length);
                        MqttMsgPublishReceived?.Invoke(this, new MqttMsgPublishEventArgs(topic, message));
                    }
                    else if ((header & 0xF0) == 0x90)
                    {
                        MqttMsgSubscribed?.Invoke(this, new MqttMsgSubscribedEventArgs());
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            IsConnected = false;
            client.Close();
        }

        void Send(int header, byte[] body)
        {
            MemoryStream packet = new MemoryStream();
            packet.WriteByte((byte)header);
            int length = body.Length;
            do
            {
                packet.WriteByte((byte)((length % 128) | (length > 127 ? 0x80 : 0)));
                length /= 128;
            } while (length > 0);
            packet.Write(body, 0, body.Length);
            lock (this)
            {
                packet.WriteTo(stream);
            }
        }

        byte[] ReadPacket(out int header)
        {
            header = ReadByte();
            int length = 0;
            for (int shift = 0, b = 0x80; (b & 0x80) != 0; shift += 7)
            {
                b = ReadByte();
                length |= (b & 0x7F) << shift;
            }
            byte[] body = new byte[length];
            for (int read = 0, n; read < length; read += n)
            {
                n = stream.Read(body, read, length - read);
                if (n <= 0) throw new IOException("The broker closed the connection.");
            }
            return body;
        }

        int ReadByte()
        {
            int b = stream.ReadByte();
            if (b < 0) throw new IOException("The broker closed the connection.");
            return b;
        }

        static void WriteString(MemoryStream stream, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            stream.WriteByte((byte)(bytes.Length >> 8));
            stream.WriteByte((byte)bytes.Length);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}

namespace uPLibrary.Networking.M2Mqtt.Messages
{
    public class MqttMsgPublishEventArgs : EventArgs
    {
        public MqttMsgPublishEventArgs(string topic, byte[] message)
        {
            Topic = topic;
            Message = message;
        }

        public string Topic { get; }

        public byte[] Message { get; }
    }

    /// <summary>
    /// M2Mqtt's event arguments carry the message identifier, and for a subscription the granted
    /// QoS levels; these three carry nothing.
    /// </summary>
    public class MqttMsgSubscribedEventArgs : EventArgs
    {
    }

    public class MqttMsgPublishedEventArgs : EventArgs
    {
    }

    public class MqttMsgUnsubscribedEventArgs : EventArgs
    {
    }
}
