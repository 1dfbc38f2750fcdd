using System;
using static XMLParsing_Library.XML_Parsing;

namespace Examples
{
    // The console side of the files that the service in this folder watches:
    //   xml add NAME TCPC REMOTE_IP REMOTE_PORT | TCPS LOCAL_IP LOCAL_PORT
    //                | UDP REMOTE_IP REMOTE_PORT LOCAL_IP LOCAL_PORT | MQTT DEVICE_SN
    //   xml remove NAME      xml clear NAME      xml status NAME
    //   xml monitor Console_BlindPort UDP_PORT      xml monitor VSPort_Name NAME|0
    // Each command is one call, so one save: the service acts on every second change event, and
    // a second save soon after the first can reach it as one event.
    static class XMLParsingExample
    {
        public static void Run(string[] args)
        {
            string name = args[1];
            Init_Environment();
            switch (args[0])
            {
                case "add":
                    XML_InfoStruct port = new XML_InfoStruct { Port_Name = name, VSPort_RemarkName = name };
                    switch (args[2])
                    {
                        case "TCPC":
                            port.VSPort_Mode = VSPort_Work_Mode_Enum.VSPort_Work_Mode_TCPC;
                            port.TCPC_RemoteIP = args[3];
                            port.TCPC_RemotePort = int.Parse(args[4]);
                            break;
                        case "TCPS":
                            port.VSPort_Mode = VSPort_Work_Mode_Enum.VSPort_Work_Mode_TCPS;
                            port.TCPS_LocalIP = args[3];
                            port.TCPS_LocalPort = int.Parse(args[4]);
                            break;
                        case "UDP":
                            port.VSPort_Mode = VSPort_Work_Mode_Enum.VSPort_Work_Mode_UDP;
                            port.UDP_RemoteIP = args[3];
                            port.UDP_RemotePort = int.Parse(args[4]);
                            port.UDP_LocalIP = args[5];
                            port.UDP_LocalPort = int.Parse(args[6]);
                            break;
                        case "MQTT":
                            port.VSPort_Mode = VSPort_Work_Mode_Enum.VSport_Work_Mode_Mqtt;
                            port.MQTT_DeviceSN_Num = args[3];
                            break;
                    }
                    Append_VSPortConfig_XMLInfo(port, ConfigPath);
                    break;
                case "remove":
                    Delete_Console_XML_Node(name);
                    break;
                case "monitor":
                    Modify_Monitor_XMLInfo(name, args[2]);
                    break;
                case "clear":
                    Modify_ClearCnt_XMLInfo(name);
                    break;
                case "status":
                    XML_VcomInfoStruct info = Get_VcomInfo(name);
                    Console.WriteLine("Port_Name {0}\nUart_RecevCnt {1}\nNET_RecevCnt {2}\nDatabits {3}\nBaudRate {4}\nStopBits {5}\nparity {6}\nIsOpen {7}\nNET_Connected {8}",
                        info.Port_Name, info.Uart_RecevCnt, info.NET_RecevCnt, info.Databits, info.BaudRate, info.StopBits, info.parity, info.IsOpen, info.NET_Connected);
                    break;
            }
        }
    }
}
