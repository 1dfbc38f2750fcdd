/*
 * Calls the XML library directly to check how it writes and reads back the port list, the monitor
 * settings, the clear-count request and each port's runtime file. Each test starts from a fresh
 * folder made by the constructor, so default file contents can be asserted. Ports are appended to
 * `ConfigPath` and read back with `Traverse_VSPortXML_Path`, which returns null for a missing or
 * broken file. A runtime file is created, modified, read back and deleted by port name.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using static XMLParsing_Library.XML_Parsing;

namespace Tests
{
    // The library as the service and the console use it, in COM_Info beside these tests.
    public class XMLParsingTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test runs after the folder is wiped
        /// and `Init_Environment` has written fresh defaults.
        /// </summary>
        public XMLParsingTests()
        {
            if (Directory.Exists(ConfigPath_Folder))
            {
                Directory.Delete(ConfigPath_Folder, true);
            }
            Init_Environment();
        }

        [Fact]
        public void EntriesOfAllFourModesReadBackAsWritten()
        {
            // Each entry sets only the fields of its own mode, and the reads below check that
            // those fields come back.
            Append_VSPortConfig_XMLInfo(new XML_InfoStruct { Port_Name = "COM1", VSPort_Mode = VSPort_Work_Mode_Enum.VSPort_Work_Mode_TCPC, VSPort_RemarkName = "c", TCPC_RemoteIP = "10.0.0.1", TCPC_RemotePort = 1001 }, ConfigPath);
            Append_VSPortConfig_XMLInfo(new XML_InfoStruct { Port_Name = "COM2", VSPort_Mode = VSPort_Work_Mode_Enum.VSPort_Work_Mode_TCPS, VSPort_IF_SimBaudRate = 1, TCPS_LocalIP = "127.0.0.1", TCPS_LocalPort = 1002, TCPS_IF_KeepAlive = 1 }, ConfigPath);
            Append_VSPortConfig_XMLInfo(new XML_InfoStruct { Port_Name = "COM3", VSPort_Mode = VSPort_Work_Mode_Enum.VSPort_Work_Mode_UDP, VSPort_IF_SynBaudRate = 1, UDP_RemoteIP = "10.0.0.3", UDP_RemotePort = 1003, UDP_LocalIP = "127.0.0.1", UDP_LocalPort = 2003 }, ConfigPath);
            Append_VSPortConfig_XMLInfo(new XML_InfoStruct { Port_Name = "COM4", VSPort_Mode = VSPort_Work_Mode_Enum.VSport_Work_Mode_Mqtt, MQTT_DeviceSN_Num = "SN4" }, ConfigPath);

            var ports = Traverse_VSPortXML_Path(ConfigPath);

            Assert.Equal(new[] { "COM1", "COM2", "COM3", "COM4" }, ports.Select(p => p.Port_Name).ToArray());
            Assert.Equal(new[] { VSPort_Work_Mode_Enum.VSPort_Work_Mode_TCPC, VSPort_Work_Mode_Enum.VSPort_Work_Mode_TCPS, VSPort_Work_Mode_Enum.VSPort_Work_Mode_UDP, VSPort_Work_Mode_Enum.VSport_Work_Mode_Mqtt }, ports.Select(p => p.VSPort_Mode).ToArray());
            Assert.Equal(("c", "10.0.0.1", 1001), (ports[0].VSPort_RemarkName, ports[0].TCPC_RemoteIP, ports[0].TCPC_RemotePort));
            Assert.Equal((1u, "127.0.0.1", 1002, 1), (ports[1].VSPort_IF_SimBaudRate, ports[1].TCPS_LocalIP, ports[1].TCPS_LocalPort, ports[1].TCPS_IF_KeepAlive));
            Assert.Equal((1u, "10.0.0.3", 1003, "127.0.0.1", 2003), (ports[2].VSPort_IF_SynBaudRate, ports[2].UDP_RemoteIP, ports[2].UDP_RemotePort, ports[2].UDP_LocalIP, ports[2].UDP_LocalPort));
            Assert.Equal("SN4", ports[3].MQTT_DeviceSN_Num);
        }

        [Fact]
        public void MissingOrBrokenConfigReadsAsNullAndUnknownModesAreSkipped()
        {
            // A missing file and a truncated document both give null rather than an empty list.
            Assert.Null(Traverse_VSPortXML_Path(Path.Combine(ConfigPath_Folder, "none.XML")));
            File.WriteAllText(ConfigPath, "<VSPort_Library><COM1>");
            Assert.Null(Traverse_VSPortXML_Path(ConfigPath));
            // A well-formed file whose only mode is unknown gives an empty list, not null.
            File.WriteAllText(ConfigPath, "<VSPort_Library><COM1><Work_Mode>Cloud</Work_Mode></COM1></VSPort_Library>");
            Assert.Empty(Traverse_VSPortXML_Path(ConfigPath));
        }

        [Fact]
        public void DeletingAConsoleNodeRemovesThatPortAndAnUnknownNameNothing()
        {
            Append_VSPortConfig_XMLInfo(new XML_InfoStruct { Port_Name = "COM1", VSPort_Mode = VSPort_Work_Mode_Enum.VSport_Work_Mode_Mqtt, MQTT_DeviceSN_Num = "1" }, ConfigPath);
            Append_VSPortConfig_XMLInfo(new XML_InfoStruct { Port_Name = "COM2", VSPort_Mode = VSPort_Work_Mode_Enum.VSport_Work_Mode_Mqtt, MQTT_DeviceSN_Num = "2" }, ConfigPath);

            Delete_Console_XML_Node("COM1");
            // COM9 was never added, so deleting it must leave COM2 untouched.
            Delete_Console_XML_Node("COM9");

            Assert.Equal(new[] { "COM2" }, Traverse_VSPortXML_Path(ConfigPath).Select(p => p.Port_Name));
        }

        [Fact]
        public void MonitorFileKeepsNameAndPortAndReadsANonNumericPortAsZero()
        {
            // A fresh monitor file holds an empty name and port 0.
            Assert.Equal(("", 0), Monitor());
            Modify_Monitor_XMLInfo("Console_BlindPort", "50000");
            Modify_Monitor_XMLInfo("VSPort_Name", "COM7");
            // An unknown key changes neither the name nor the port.
            Modify_Monitor_XMLInfo("Unknown", "x");
            Assert.Equal(("COM7", 50000), Monitor());
            // The port text "abc" does not parse, so it reads back as 0 while the name stays.
            Modify_Monitor_XMLInfo("Console_BlindPort", "abc");
            Assert.Equal(("COM7", 0), Monitor());
        }

        static (string, int) Monitor()
        {
            MonitorInfo_Struct monitor = Get_Monitor_XMLInfo();
            return (monitor.VSPort_Name, monitor.Console_Monitor_BlindPort);
        }

        [Fact]
        public void ClearCountFileStartsDoneAndHoldsThePortToClear()
        {
            // A fresh clear-count file holds "Done", the same value the service writes back after
            // clearing.
            Assert.Equal("Done", Get_ClearCnt_XMLInfo());
            Modify_ClearCnt_XMLInfo("COM7");
            Assert.Equal("COM7", Get_ClearCnt_XMLInfo());
        }

        [Fact]
        public void RuntimeFileStartsAtZeroTakesTheStatusAndIsDeleted()
        {
            Creat_Service_XMLInfo("COM7");
            // A new runtime file holds only the port name, with every counter and setting at its
            // default.
            Assert.Equal(new XML_VcomInfoStruct { Port_Name = "COM7" }, Get_VcomInfo("COM7"));

            XML_VcomInfoStruct status = new XML_VcomInfoStruct { Port_Name = "COM7", Uart_RecevCnt = 1, NET_RecevCnt = 2, Databits = 8, BaudRate = 9600, StopBits = 2, parity = 1, IsOpen = true, NET_Connected = 3 };
            Modify_Service_XMLInfo1(status);
            // The change may not be visible at once, so this polls up to 100 times at 20 ms, about
            // 2 seconds, before the final assert.
            for (int i = 0; i < 100 && !Get_VcomInfo("COM7").Equals(status); i++)
            {
                Thread.Sleep(20);
            }
            Assert.Equal(status, Get_VcomInfo("COM7"));

            Assert.True(Delete_Service_XMLInfo("COM7"));
            // Reading a deleted runtime file returns a struct whose `Port_Name` is null.
            Assert.Null(Get_VcomInfo("COM7").Port_Name);
            // Deleting an already deleted file still returns true.
            Assert.True(Delete_Service_XMLInfo("COM7"));
        }
    }
}
