/*
 * Checks PC_Info's text checks on valid, out-of-range and malformed input, and checks its port
 * queries against a port the test holds open.
 */
using System.Net;
using System.Net.Sockets;
using PCInfo_Library;
using Xunit;

namespace Tests
{
    public class PCInfoTests
    {
        [Fact]
        public void IpAddressTextNeedsFourNumbersUpTo255()
        {
            Assert.True(PC_Info.IsMatchIPAddress("127.0.0.1"));
            Assert.True(PC_Info.IsMatchIPAddress("255.255.255.255"));
            Assert.False(PC_Info.IsMatchIPAddress("300.1.1.1"));
            Assert.False(PC_Info.IsMatchIPAddress("1.2.3"));
            Assert.False(PC_Info.IsMatchIPAddress("a.b.c.d"));
        }

        [Fact]
        public void SerialPortNameNeedsComAndANumberUpTo255()
        {
            Assert.True(PC_Info.SerialPortAvailable("COM7"));
            Assert.False(PC_Info.SerialPortAvailable("COM"));
            Assert.False(PC_Info.SerialPortAvailable("COM256"));
            Assert.False(PC_Info.SerialPortAvailable("com3"));
        }

        [Fact]
        public void PortsInUseAreNotAvailable()
        {
            // Port 0 makes the system pick a free port, which stays busy until Stop.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int used = ((IPEndPoint)listener.LocalEndpoint).Port;
            Assert.False(PC_Info.IsInterNetPort_Available(used));
            int first = PC_Info.Get_FirstAvailable_Port();
            // Expects the first available port to be 5000 or above, and free by the library's own
            // check.
            Assert.True(first >= 5000 && PC_Info.IsInterNetPort_Available(first));
            listener.Stop();
        }
    }
}
