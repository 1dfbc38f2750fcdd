/*
 * Runs the service as a separate process against loopback sockets, serial device files in the
 * service folder and the runtime XML files it writes, and checks each port mode end to end. The
 * TCP server, TCP client, UDP and MQTT modes each get a test that sends data both ways and reads
 * the counters and line settings back through `service.Field`. Console commands add, remove,
 * monitor and clear ports while the service runs, and a UDP socket bound by the test receives the
 * monitor's copies. The cloud tests put a stub configuration server behind an `http_proxy` setting
 * and use the mosquitto command-line clients to publish and subscribe to framed messages.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using WindowsService1;
using Xunit;

namespace Tests
{
    public class ServiceTests
    {
        [Fact]
        public void TcpServerPortRelaysBothWaysAndReportsTheSerialLine()
        {
            // The port is chosen before the service starts, so the same number can go into both
            // entries and into the client's connect.
            int port = Build.FreePort();
            // COM5 named twice, as two adds of one name leave it, is made once.
            using (Service service = new Service(Service.Tcps("COM5", port) + Service.Tcps("COM5", port)))
            using (Socket client = Net.Connect(port))
            {
                // The runtime file appears only once the service has set the port up, so the test
                // waits for it before connecting or reading fields.
                Build.WaitFor(() => File.Exists(service.Info("FENRENIA_VCOM5.XML")), "COM5's runtime file");
                Assert.True(File.Exists(service.Info("Monitor.XML")));
                // Runtime files are looked up through `service.Info`, and this folder must not
                // also be created under the service directory.
                Assert.False(Directory.Exists(service.Dir + "COM_Info"));
                Net.Send(client, "abc");
                // "abc" is 3 bytes, and it is counted before any serial app has opened COM5, so
                // network data is counted while the serial side is closed.
                Build.WaitFor(() => service.Field("COM5", "NET_RecevCnt") == "3", "NET_RecevCnt 3", 1500);

                using (SerialApp app = new SerialApp(Path.Combine(service.Dir, "COM5")))
                {
                    // The port reads as open only after the serial app opens the device, and the
                    // test expects 9600 baud and 8 data bits then.
                    Build.WaitFor(() => service.Field("COM5", "IsOpen") == "True" && service.Field("COM5", "BaudRate") == "9600"
                        && service.Field("COM5", "Databits") == "8", "the open port's line settings", 1500);
                    app.Write("hello");
                    Assert.Equal("hello", Net.Read(client));
                    // "hello" is 5 bytes, so the UART counter reaches 5 only after the relayed
                    // write.
                    Build.WaitFor(() => service.Field("COM5", "Uart_RecevCnt") == "5", "Uart_RecevCnt 5");
                    Net.Send(client, "xyz");
                    Assert.Equal("xyz", app.Read());
                }
                // Disposing the serial app closes the device, and the service has to report that
                // within 1.5 seconds.
                Build.WaitFor(() => service.Field("COM5", "IsOpen") == "False", "IsOpen False", 1500);
            }
        }

        [Fact]
        public void TcpClientPortConnectsRelaysAndReconnects()
        {
            // Port 0 lets the OS pick a free port, which is then read back and written into the
            // TCPC entry as RemotePort.
            TcpListener server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            int port = ((IPEndPoint)server.LocalEndpoint).Port;
            string entry = $"<COM6><Work_Mode>TCPC</Work_Mode><Remark_Name>c</Remark_Name><SimBaudRate>0</SimBaudRate><SynBaudRate>0</SynBaudRate><RemoteIP>127.0.0.1</RemoteIP><RemotePort>{port}</RemotePort></COM6>";
            using (Service service = new Service(entry))
            using (SerialApp app = new SerialApp(Path.Combine(service.Dir, "COM6")))
            {
                // This blocks until the service dials out, so a hang here means COM6 never
                // connected.
                Socket peer = server.AcceptSocket();
                // After 300 ms any second connection from the service would be queued, and
                // `Pending` would report it.
                Thread.Sleep(300);
                Assert.False(server.Pending(), "the port linked twice");
                Build.WaitFor(() => service.Field("COM6", "NET_Connected") == "1" && service.Field("COM6", "IsOpen") == "True", "the link and the open port");
                Net.Send(peer, "down");
                Assert.Equal("down", app.Read());
                app.Write("up");
                Assert.Equal("up", Net.Read(peer));

                // A server that drops the link is connected to again.
                peer.Close();
                // Poll takes microseconds, so this waits up to 5 seconds, and a readable listening
                // socket means a new connection is queued.
                Assert.True(server.Server.Poll(5000000, SelectMode.SelectRead), "no reconnect");
                peer = server.AcceptSocket();
                Net.Send(peer, "again");
                Assert.Equal("again", app.Read());
                peer.Close();
            }
            server.Stop();
        }

        [Fact]
        public void UdpPortThatNeverSentCanBeRemovedAndAddedBack()
        {
            int local = Build.FreePort();
            using (Socket peer = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                // Held without address reuse, so the port can't be bound a second time.
                peer.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
                // Port 0 gives the peer a free port, which becomes the remote port of COM8.
                peer.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                int remote = ((IPEndPoint)peer.LocalEndPoint).Port;
                // The argument order is remote IP and port, then local IP and port, which is why
                // the peer sends to `local` and COM8 answers to `remote`.
                string add = $"add COM8 UDP 127.0.0.1 {remote} 127.0.0.1 {local}";
                using (Service service = new Service(""))
                {
                    service.Console(add);
                    Build.WaitFor(() => File.Exists(service.Info("FENRENIA_VCOM8.XML")), "COM8's runtime file");
                    service.Console("remove COM8");
                    Build.WaitFor(() => !File.Exists(service.Info("FENRENIA_VCOM8.XML")), "COM8's runtime file to go");
                    // Removal counts only once the service has let go of the local UDP port, which
                    // `IsFree` finds by binding it.
                    Build.WaitFor(() => IsFree(local), "the UDP port to be freed");

                    service.Console(add);
                    Build.WaitFor(() => File.Exists(service.Info("FENRENIA_VCOM8.XML")), "COM8's runtime file again");
                    using (SerialApp app = new SerialApp(Path.Combine(service.Dir, "COM8")))
                    {
                        Build.WaitFor(() => service.Field("COM8", "IsOpen") == "True", "the open port");
                        peer.SendTo(Encoding.ASCII.GetBytes("ping"), new IPEndPoint(IPAddress.Loopback, local));
                        Assert.Equal("ping", app.Read());
                        app.Write("pong");
                        Assert.Equal("pong", Net.Read(peer));
                    }

                    // A port whose local UDP port is taken leaves the service running.
                    service.Console($"add COM9 UDP 127.0.0.1 {local} 127.0.0.1 {remote}");
                    Build.WaitFor(() => File.Exists(service.Info("FENRENIA_VCOM9.XML")), "COM9's runtime file");
                    // The wait gives a failing bind time to take the process down before
                    // `HasExited` is checked.
                    Thread.Sleep(500);
                    Assert.False(service.Process.HasExited, "the service ended");
                }
            }
        }

        /// <summary>
        /// Binding succeeds only if nothing else holds the port, and the using block releases the
        /// probe at once so it does not hold the port itself.
        /// </summary>
        static bool IsFree(int udpPort)
        {
            using (Socket probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                try
                {
                    probe.Bind(new IPEndPoint(IPAddress.Loopback, udpPort));
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            }
        }

        [Fact]
        public void ConsoleFilesSteerMonitorCountersAndPorts()
        {
            int port = Build.FreePort();
            using (Service service = new Service(""))
            using (Socket monitor = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                // The monitor socket gets an OS-chosen port, which is then handed to the service
                // as `Console_BlindPort`.
                monitor.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                service.Console($"add COM7 TCPS 127.0.0.1 {port}");
                Socket client = Net.Connect(port);

                // A monitor stopped before any traffic sends nothing more, and starts again.
                service.Console("monitor Console_BlindPort " + ((IPEndPoint)monitor.LocalEndPoint).Port);
                service.Console("monitor VSPort_Name COM7");
                service.Console("monitor VSPort_Name 0");
                Net.Send(client, "after-stop");
                // An empty read after the one-second timeout shows that no copy of "after-stop"
                // was sent.
                Assert.Equal("", Net.Read(monitor, 1000));
                service.Console("monitor VSPort_Name COM7");
                Net.Send(client, "net");
                // Data from the network side comes tagged 177 and data written by the serial app
                // comes tagged 178.
                Assert.Equal("177 net", Tagged(monitor));
                using (SerialApp app = new SerialApp(Path.Combine(service.Dir, "COM7")))
                {
                    Build.WaitFor(() => service.Field("COM7", "IsOpen") == "True", "the open port");
                    app.Write("uart");
                    Assert.Equal("178 uart", Tagged(monitor));
                }

                // 13 is "after-stop" (10 bytes) plus "net" (3 bytes), so both sends were counted
                // even while the monitor was stopped.
                Build.WaitFor(() => service.Field("COM7", "NET_RecevCnt") == "13", "NET_RecevCnt 13");
                // The clear request goes through `Clear_Cnt.XML`, and the service writes "Done"
                // back after zeroing both counters.
                service.Console("clear COM7");
                Build.WaitFor(() => service.Field("COM7", "NET_RecevCnt") == "0" && service.Field("COM7", "Uart_RecevCnt") == "0", "cleared counters");
                Assert.Contains("Done", File.ReadAllText(service.Info("Clear_Cnt.XML")));
                Assert.Contains("NET_RecevCnt 0", service.Console("status COM7"));

                // Removing a port whose client is still linked leaves the service running.
                service.Console("remove COM7");
                Build.WaitFor(() => !File.Exists(service.Info("FENRENIA_VCOM7.XML")), "COM7's runtime file to go");
                Thread.Sleep(500);
                Assert.False(service.Process.HasExited, "the service ended");

                // With the monitored port gone, another port can be monitored.
                int port8 = Build.FreePort();
                // Adding COM8 after COM7 is removed shows that the monitor no longer holds on to
                // the name of the removed port.
                service.Console($"add COM8 TCPS 127.0.0.1 {port8}");
                Socket client8 = Net.Connect(port8);
                service.Console("monitor VSPort_Name COM8");
                Net.Send(client8, "net8");
                Assert.Equal("177 net8", Tagged(monitor));
            }
        }

        // A monitor datagram as its tag byte and the text after it.
        static string Tagged(Socket monitor)
        {
            // With the 2-second timeout, a missing datagram makes `Receive` throw instead of
            // hanging the test.
            monitor.ReceiveTimeout = 2000;
            byte[] buff = new byte[1024];
            int n = monitor.Receive(buff);
            // The tag is the first byte written as a decimal number, and the text is the ASCII
            // bytes that follow it.
            return buff[0] + " " + Encoding.ASCII.GetString(buff, 1, n - 1);
        }

        [Fact]
        public void CloudPortFramesSerialDataAndTakesOnlyValidFramesFromOthers()
        {
            int configPort = Build.FreePort();
            // The stub configuration server runs under mono on a free port, from its own folder.
            Process config = Build.Start("mono", "DeviceConfigServer.exe " + configPort, Build.Folder("stubs/DeviceConfigServer"));
            // COM10's serial number is not in the stub's data file, so COM10 never gets device
            // settings.
            string entries = Cloud("COM9", "DTU-SN-0001") + Cloud("COM10", "NOT-IN-THE-DATA-FILE");
            try
            {
                // The `http_proxy` setting sends the service's configuration requests to the stub.
                using (Service service = new Service(entries, "http_proxy=http://127.0.0.1:" + configPort))
                using (SerialApp app = new SerialApp(Path.Combine(service.Dir, "COM9")))
                using (Socket monitor = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    // A port with no device settings yet still copies what it gets to the monitor.
                    monitor.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                    service.Console("monitor Console_BlindPort " + ((IPEndPoint)monitor.LocalEndPoint).Port);
                    service.Console("monitor VSPort_Name COM10");
                    using (SerialApp app10 = new SerialApp(Path.Combine(service.Dir, "COM10")))
                    {
                        Build.WaitFor(() => service.Field("COM10", "IsOpen") == "True", "the open port");
                        app10.Write("early");
                        Assert.Equal("178 early", Tagged(monitor));
                    }

                    // COM9 has to fetch its settings and reach the broker first, so the wait here
                    // is 10 seconds.
                    Build.WaitFor(() => service.Field("COM9", "NET_Connected") == "1" && service.Field("COM9", "IsOpen") == "True", "COM9 to connect", 10000);
                    // `-C 1` ends after one message, `-W 5` gives up after 5 seconds, and `-F %x`
                    // prints the payload as hex.
                    Process sub = Build.Start("mosquitto_sub", "-C 1 -W 5 -t DTU00000000000001 -F %x", service.Dir);
                    // The pause lets the subscriber attach before "hi!" is written, since a
                    // message sent before that would not reach it.
                    Thread.Sleep(1000);
                    app.Write("hi!");
                    // The serial write comes out as one frame under COM9's device ID, and it is
                    // compared in the same lowercase hex that `Hex` produces.
                    Assert.Equal(Hex(Frame("DTU00000000000001", "hi!", false)), sub.StandardOutput.ReadToEnd().Trim());

                    Publish(Frame("SRV00000000000001", "bad-crc", true));
                    Publish(Frame("DTU00000000000001", "own-id", false));
                    Publish(Frame("SRV00000000000001", "good", false));
                    // The bad-CRC frame and the frame carrying COM9's own ID are published first,
                    // so reading "good" shows both were dropped.
                    Assert.Equal("good", app.Read());
                    Assert.Equal("0", service.Field("COM10", "NET_Connected"));
                    Assert.False(service.Process.HasExited);
                }
            }
            finally
            {
                config.Kill();
            }
        }

        [Fact]
        public void CloudPortAsksAgainAfterAServerErrorAndRetriesABrokerThatDrops()
        {
            // Both listeners take OS-chosen ports, the broker's going into the JSON answer and the
            // config port into `http_proxy`.
            TcpListener broker = new TcpListener(IPAddress.Loopback, 0), config = new TcpListener(IPAddress.Loopback, 0);
            broker.Start();
            config.Start();
            string body = "{\"serverIP\":\"127.0.0.1\",\"serverPort\":" + ((IPEndPoint)broker.LocalEndpoint).Port + ",\"pubtoptic\":\"P\",\"subtoptic\":\"S\"}";
            // The stub's certificate file is loaded with an empty password and serves the TLS side
            // of the tunnel.
            X509Certificate2 certificate = new X509Certificate2(Path.Combine(Build.Folder("stubs/DeviceConfigServer"), "server.pfx"), "");
            // Through the tunnel that the service asks for, the first answer is a server error, the
            // next ones name a broker that drops each connection.
            new Thread(() =>
            {
                try
                {
                    // The first request gets a 500 and every later one a 200, and the loop ends
                    // only when `AcceptSocket` throws.
                    for (string status = "500 Internal Server Error"; ; status = "200 OK")
                    {
                        using (Socket request = config.AcceptSocket())
                        using (SslStream tls = new SslStream(new NetworkStream(request)))
                        {
                            Thread.Sleep(300);
                            // This reads the proxy CONNECT request and answers it in plain text,
                            // and TLS starts on the same socket only after that.
                            request.Receive(new byte[4096]);
                            request.Send(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
                            tls.AuthenticateAsServer(certificate);
                            Thread.Sleep(300);
                            tls.Read(new byte[4096], 0, 4096);
                            string text = status.StartsWith("200") ? body : "";
                            // Content-Length is the character count, which equals the byte count
                            // because the text is ASCII.
                            byte[] answer = Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Length: {text.Length}\r\nConnection: close\r\n\r\n{text}");
                            tls.Write(answer, 0, answer.Length);
                        }
                    }
                }
                catch (Exception)
                {
                    // config.Stop() at the end of the test, or a handshake that failed.
                }
            }) { IsBackground = true }.Start();
            using (Service service = new Service(Cloud("COM9", "SN"), "http_proxy=http://127.0.0.1:" + ((IPEndPoint)config.LocalEndpoint).Port))
            {
                // Two accepted-and-closed connections show the service tried the broker again
                // after it dropped, and reaching it at all shows a retry after the 500.
                for (int i = 0; i < 2; i++)
                {
                    // This waits up to 10 seconds, since Poll counts in microseconds.
                    Assert.True(broker.Server.Poll(10000000, SelectMode.SelectRead), "no try to reach the broker");
                    broker.AcceptSocket().Close();
                }
                Assert.False(service.Process.HasExited, "the service ended");
            }
            broker.Stop();
            config.Stop();
        }

        [Fact]
        public void FrameCrcIsModbusCrc16()
        {
            // "123456789" is the usual CRC check string, and an empty input returns the starting
            // value 0xFFFF unchanged.
            Assert.Equal(0x4B37, VSPort_MQTT_Class.CRC16(Encoding.ASCII.GetBytes("123456789")));
            Assert.Equal(0xFFFF, VSPort_MQTT_Class.CRC16(new byte[0]));
        }

        /// <summary>
        /// Builds an MQTT-mode entry with zero baud-rate flags and the given serial number.
        /// </summary>
        static string Cloud(string name, string sn) =>
            $"<{name}><Work_Mode>MQTT</Work_Mode><Remark_Name>m</Remark_Name><SimBaudRate>0</SimBaudRate><SynBaudRate>0</SynBaudRate><Device_SN_NUM>{sn}</Device_SN_NUM></{name}>";

        // FE AA 00, a 17-byte device ID, a 2-byte length, the data and its CRC16, low byte first.
        static byte[] Frame(string id, string data, bool wrongCrc)
        {
            // Example: for "hi!" the frame is 3 + 17 + 2 + 3 + 2 = 27 bytes, and its length field
            // is 00 03, high byte first.
            byte[] bytes = Encoding.ASCII.GetBytes(data);
            // With `wrongCrc` set, XOR with 1 flips the lowest CRC bit, so the check fails while
            // the rest of the frame stays intact.
            ushort crc = (ushort)(VSPort_MQTT_Class.CRC16(bytes) ^ (wrongCrc ? 1 : 0));
            return new byte[] { 0xFE, 0xAA, 0x00 }.Concat(Encoding.ASCII.GetBytes(id.PadRight(17, '\0')))
                .Concat(new[] { (byte)(bytes.Length >> 8), (byte)bytes.Length }).Concat(bytes)
                .Concat(new[] { (byte)crc, (byte)(crc >> 8) }).ToArray();
        }

        /// <summary>
        /// Lowercase two-digit hex per byte matches the `%x` output of mosquitto_sub.
        /// </summary>
        static string Hex(byte[] bytes) => string.Concat(bytes.Select(b => b.ToString("x2")));

        static void Publish(byte[] message)
        {
            // `-s` reads the message from standard input, so the raw frame bytes, including zero
            // padding, are published unchanged.
            Process pub = Build.Start("mosquitto_pub", "-t SRV00000000000001 -s", "/");
            pub.StandardInput.BaseStream.Write(message, 0, message.Length);
            pub.StandardInput.Close();
            // Waiting for exit makes each publish finish before the next one, which keeps the
            // three frames in order.
            pub.WaitForExit();
        }
    }
}
