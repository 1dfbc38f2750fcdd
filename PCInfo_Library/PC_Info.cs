/*
 * Answers questions about the local machine: which network ports are occupied, the first IPv4
 * address of the host, whether a serial port name is absent from the system, and whether a string
 * has the form of a dotted IPv4 address. Both port methods take a fresh snapshot of TCP listeners,
 * UDP listeners and active TCP connections on every call, so results can change between calls and
 * nothing is kept in fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.IO.Ports;

using System.Text.RegularExpressions;

namespace PCInfo_Library
{
    public static class PC_Info
    {
        /// <summary>
        /// 查询最小可用Port
        /// </summary>
        public static int Get_FirstAvailable_Port()
        {
            IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
            IPEndPoint[] ipEndpoints = ipGlobalProperties.GetActiveTcpListeners();
            IPEndPoint[] udpEndpoints = ipGlobalProperties.GetActiveUdpListeners();
            TcpConnectionInformation[] tcpConnections = ipGlobalProperties.GetActiveTcpConnections();
            // Ports from all three snapshots go into one list, so a port used by UDP only still
            // counts as taken for this search.
            List<int> portArray = new List<int>();
            foreach (IPEndPoint endpoint in ipEndpoints)
            {
                portArray.Add(endpoint.Port);
            }
            foreach (IPEndPoint endpoint in udpEndpoints)
            {
                portArray.Add(endpoint.Port);
            }
            foreach (TcpConnectionInformation connection in tcpConnections)
            {
                portArray.Add(connection.LocalEndPoint.Port);
            }
            // The scan runs upward from 5000 and stops before 65535, returning the first port not
            // in the list; with 5000 and 5001 in use it returns 5002.
            for (int port = 5000; port < 65535; port++)
            {
                bool Found = false;
                foreach (int usedPort in portArray)
                {
                    if (port == usedPort)
                    {
                        Found = true;
                        break;
                    }
                }
                if (Found == false)
                {
                    return port;
                }
            }

            // Reached only when every port from 5000 to 65534 is in the list, and then returns
            // 5000 regardless.
            return 5000;
        }

        /// <summary>
        /// port是否可用
        /// </summary>
        public static bool IsInterNetPort_Available(int port)
        {
            IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
            IPEndPoint[] ipEndpoints = ipGlobalProperties.GetActiveTcpListeners();
            IPEndPoint[] udpEndpoints = ipGlobalProperties.GetActiveUdpListeners();
            TcpConnectionInformation[] tcpConnections = ipGlobalProperties.GetActiveTcpConnections();

            List<int> portArray = new List<int>();
            foreach (IPEndPoint endpoint in ipEndpoints)
            {
                portArray.Add(endpoint.Port);
            }
            foreach (IPEndPoint endpoint in udpEndpoints)
            {
                portArray.Add(endpoint.Port);
            }
            foreach (TcpConnectionInformation connection in tcpConnections)
            {
                portArray.Add(connection.LocalEndPoint.Port);
            }

            // A port counts as in use if it appears in any snapshot, whatever the local address or
            // protocol, so a UDP listener on 53 makes 53 unavailable here.
            if (portArray.Contains(port) == true)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 获取可用IP
        /// </summary>
        public static string Get_LocalIPAddresseds()
        {
            try
            {
                // First throws when the host has no IPv4 address, and DNS lookups can throw; both
                // fall into the catch, so the caller receives null.
                return Dns.GetHostAddresses(Dns.GetHostName()).First(ip => ip.AddressFamily == AddressFamily.InterNetwork).ToString();
            }
            catch { }
            return null;
        }

        /// <summary>
        /// 是否存在可用的serialPort 端口号
        /// </summary>
        public static bool SerialPortAvailable(string port)
        {
            //获取. 第一个COM扩展名 . COM后的数字 判断数字合法范围
            try
            {
                // Contains is case-sensitive, so "com3" is rejected.
                if (port.Contains("COM") == false)
                {
                    return false;
                }

                // Every "COM" is removed before parsing, so "COM12" gives 12; a remainder that is
                // not a number throws and the catch returns false.
                int COM_val = Convert.ToInt32(port.Replace("COM", "").Trim());
                if (COM_val < 0 || COM_val > 255)
                {
                    return false;
                }

                string[] CurrentPorts_Array = SerialPort.GetPortNames();
                // True is returned only when the name is not among the ports the system reports.
                if (CurrentPorts_Array.Contains(port) == true)
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 测试是否为ip地址
        /// </summary>
        public static bool IsMatchIPAddress(string ip)
        {
            Regex regex = new Regex(@"^[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}$");
            if (regex.IsMatch(ip) == false)
            {
                return false;
            }

            string[] Split_Array = ip.Split('.');
            foreach(string part in Split_Array)
            {
                int value = Convert.ToInt32(part);
                if(value>255)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
