// Stand-in for the device-config web service that VSPort_MQTT_Class.Post() asks for a device's
// MQTT settings. An HTTP server on 127.0.0.1 at the port given on its command line: it answers
// POST .../api/index/devconfig?id=<SN>&ver=1.0&cmd=1 with that SN's Deviceinfo from devices.json
// beside it, and with {} (no serverIP) for an SN that it doesn't know. The service reaches it
// through the http_proxy environment variable: for its https URL it asks for a tunnel with
// CONNECT, and the stand-in then speaks TLS in it with server.pfx beside it, a certificate for
// the service's host name that test.sh makes and has Mono trust.
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

static class DeviceConfigServer
{
    static void Main(string[] args)
    {
        JObject devices = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "devices.json")));
        X509Certificate2 certificate = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server.pfx"), "");
        TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        while (true)
        {
            using (TcpClient client = listener.AcceptTcpClient())
            {
                try
                {
                    Stream stream = client.GetStream();
                    StreamReader reader = new StreamReader(stream, Encoding.UTF8);
                    string requestLine = reader.ReadLine() ?? "";
                    int length = ReadHeaders(reader);
                    if (requestLine.StartsWith("CONNECT "))
                    {
                        byte[] established = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
                        stream.Write(established, 0, established.Length);
                        SslStream tls = new SslStream(stream);
                        tls.AuthenticateAsServer(certificate);
                        stream = tls;
                        reader = new StreamReader(stream, Encoding.UTF8);
                        requestLine = reader.ReadLine() ?? "";
                        length = ReadHeaders(reader);
                    }
                    reader.ReadBlock(new char[length], 0, length);
                    Match id = Regex.Match(requestLine, @"^POST \S*/api/index/devconfig\?id=([^&\s]*)");
                    string body = id.Success ? (devices[Uri.UnescapeDataString(id.Groups[1].Value)] ?? new JObject()).ToString() : "";
                    byte[] content = Encoding.UTF8.GetBytes(body);
                    byte[] head = Encoding.ASCII.GetBytes((id.Success ? "HTTP/1.1 200 OK" : "HTTP/1.1 404 Not Found")
                        + "\r\nContent-Type: application/json\r\nContent-Length: " + content.Length + "\r\nConnection: close\r\n\r\n");
                    stream.Write(head, 0, head.Length);
                    stream.Write(content, 0, content.Length);
                    stream.Flush();
                    Console.WriteLine(requestLine + " -> " + (id.Success ? content.Length + " bytes" : "404"));
                }
                catch (Exception e)
                {
                    // A client that drops the link or refuses the certificate ends only its own request.
                    Console.WriteLine(e.Message);
                }
            }
        }
    }

    // Reads the header lines up to the blank line; returns the Content-Length.
    static int ReadHeaders(StreamReader reader)
    {
        int length = 0;
        for (string header; !string.IsNullOrEmpty(header = reader.ReadLine());)
        {
            if (header.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
            {
                length = int.Parse(header.Substring(15).Trim());
            }
        }
        return length;
    }
}
