/*
 * Keeps the application's settings and runtime state in XML files under a COM_Info folder next to
 * the application. A main config file lists virtual serial ports with their network mode settings.
 * One runtime file per port holds receive counters and serial parameters, and two small files hold
 * monitor and clear-count values. Init_Environment should run first so the folder and default
 * files exist. Config edits load, change and save the whole document, runtime updates rewrite the
 * file on a background thread under one shared lock, and readers take child elements by position,
 * so every writer's element order must match its reader.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using System.Threading;

namespace XMLParsing_Library
{
    /// <summary>
    /// 虚拟COM口平台和虚拟COM口的Vcom配置文件和虚拟COM口运行时信息XML文件类
    /// 解析信息包括串口号/工作模式/TCPClient服务器IP-端口/TCPServer本地IP-端口/Uart接收计数/Net接收计数/串口配置参数
    /// </summary>
    public static class XML_Parsing
    {
        /// <summary>
        /// Mode labels in the same order as VSPort_Work_Mode_Enum's numbers 0 to 3, so a mode cast
        /// to int indexes its label; for example TCPS (1) gives "TCPS". The append and traverse
        /// methods here do not use this array, and the config file stores the fourth mode as the
        /// text "MQTT".
        /// </summary>
        public static string[] VSPort_Work_Mode_Value =
        {
            "TCPC","TCPS","UDP","Cloud"
        };

        #region--结构体、枚举类型定义
        //串口工作结构体
        public struct XML_InfoStruct
        {
            /// <summary>
            /// Becomes the element name of the port's entry in the config file, so it must be a
            /// valid XML name such as COM3. A name that starts with a digit or holds a space makes
            /// CreateElement throw.
            /// </summary>
            public string Port_Name;//串口号
            /// <summary>
            /// Decides which of the fields below are written and read. TCPC uses the remote IP and
            /// port, TCPS uses the local IP, port and KeepAlive, UDP uses all four UDP fields, and
            /// MQTT uses only the device serial number.
            /// </summary>
            public VSPort_Work_Mode_Enum VSPort_Mode;//工作模式
            public string TCPC_RemoteIP;//远程IP地址
            public int TCPC_RemotePort;//远程端口号
            public string TCPS_LocalIP;//本地IP地址
            public int TCPS_LocalPort;//本地端口号
            public string UDP_RemoteIP;
            public int UDP_RemotePort;
            public string UDP_LocalIP;
            public int UDP_LocalPort;
            public int TCPS_IF_KeepAlive;//KeepAlive活动
            public uint VSPort_IF_SimBaudRate;//虚拟串口与应用软件间波特率
            public uint VSPort_IF_SynBaudRate;//虚拟串口与应用软件间波特率
            public string VSPort_RemarkName;//备注名称
            public string MQTT_DeviceSN_Num;//节点设备序列号
        };
        //XML中一个虚拟串口的结构体
        public struct XML_VcomInfoStruct
        {
            /// <summary>
            /// Becomes both the root element name of the port's runtime file and part of its file
            /// name; Get_VcomInfo fills it from the root element's name.
            /// </summary>
            public string Port_Name;//串口号
            /// <summary>
            /// Stored as decimal text and parsed back with Convert.ToUInt64, so the full unsigned
            /// 64-bit range round-trips.
            /// </summary>
            public UInt64 Uart_RecevCnt;//串口接收计数
            public UInt64 NET_RecevCnt;//网络接收计数
            public int Databits;
            public int BaudRate;
            public int StopBits;
            public int parity;
            /// <summary>
            /// Stored as "True" or "False" by bool.ToString, which Convert.ToBoolean accepts when
            /// reading.
            /// </summary>
            public Boolean IsOpen;
            public int NET_Connected;
        };
        //监视通道结构体
        public struct MonitorInfo_Struct
        {
            /// <summary>
            /// Read from the first child of the Monitor root. The paired port value comes from the
            /// second child, which is named Console_BlindPort in the file.
            /// </summary>
            public string VSPort_Name;//开机时端口号
            public int Console_Monitor_BlindPort;//Console服务报告端口
        };
        //虚拟串口工作模式
        public enum VSPort_Work_Mode_Enum
        {
            /// <summary>
            /// The numbers here matter only for indexing the label array. The config file stores
            /// each mode as text, and Traverse_VSPortXML_Path maps that text back to these values.
            /// </summary>
            VSPort_Work_Mode_TCPC = 0,/*TCP客户端模式*/
            VSPort_Work_Mode_TCPS = 1,/*TCP服务器端模式*/
            VSPort_Work_Mode_UDP  = 2,/*UDP服务器模式*/
            VSport_Work_Mode_Mqtt = 3,
        };
        //虚拟串口通信参数
        public enum VSPort_Para_StopBits
        {
            VSPort_StopBits_1,
            VSPort_StopBits_1_5,
            VSPort_StopBits_2
        };
        public enum VSPort_Para_ParityEnum
        {
            VSPort_Parity_NONE = 0,
            VSPort_Parity_ODD = 1,
            VSPort_Parity_EVEN = 2,
            VSPort_Parity_MARK = 3,
            VSPort_Parity_SPACE = 4,
        };
        #endregion

        #region---配置文件XMLPath的默认路径并执行初始化
        /*XML配置文件Import地址*/
        public static string ConfigPath_Import = Path.Combine(System.AppDomain.CurrentDomain.SetupInformation.ApplicationBase,
            @"COM_Info\FenreniaVcom_Config.evc");
        /*XML配置文件地址*/
        public static string ConfigPath = Path.Combine(System.AppDomain.CurrentDomain.SetupInformation.ApplicationBase,
            @"COM_Info\VSPort_ini.XML");
        /*XML配置文件夹地址*/
        public static string ConfigPath_Folder = Path.Combine(System.AppDomain.CurrentDomain.SetupInformation.ApplicationBase,
            @"COM_Info");
        /*监视通道配置文件地址*/
        public static string MonitorPath = Path.Combine(System.AppDomain.CurrentDomain.SetupInformation.ApplicationBase,
            @"COM_Info\Monitor.XML");
        /*接收清零配置文件地址*/
        public static string ClearCntPath = Path.Combine(System.AppDomain.CurrentDomain.SetupInformation.ApplicationBase,
            @"COM_Info\Clear_Cnt.XML");

        //多任务保护
        private static object FileLock = new object();//定义一个锁对象

        /*Init环境*/
        public static void Init_Environment()
        {
            // The folder must exist before any File.Create below, because File.Create does not
            // create missing directories.
            if (!Directory.Exists(ConfigPath_Folder))
            {
                Directory.CreateDirectory(ConfigPath_Folder);
            }

            // An existing monitor or clear-count file is kept as it is. Only a missing file gets
            // defaults: an empty port name and port 0, or "Done".
            FileInfo TmpFileInfo = new FileInfo(MonitorPath);
            if (!TmpFileInfo.Exists)//如果不存在则创建
                Creat_Monitor_XMLInfo(MonitorPath);

            FileInfo TmpFileInfo2 = new FileInfo(ClearCntPath);
            if (!TmpFileInfo2.Exists)//如果不存在则创建
                Creat_ClearCnt_XMLInfo(ClearCntPath);

            // Runs last; it creates the port config with an empty VSPort_Library root only if the
            // file is missing.
            Init_ConfigFile_Path(ConfigPath);//初始化虚拟串口配置文件
        }

        /*如果XML文件不存在，则新建XML文件*/
        public static void Init_ConfigFile_Path(string path)
        {
            FileInfo TmpFileInfo = new FileInfo(path);
            if (!TmpFileInfo.Exists)//如果不存在则创建
            {
                // File.Create makes an empty file and Dispose closes it at once. Save below then
                // overwrites it with the declaration and root.
                File.Create(path).Dispose();//创建一个XML文件
                XmlDocument xmlDoc = new XmlDocument();
                XmlNode xmlNode = xmlDoc.CreateXmlDeclaration("1.0", "utf-8", "");//创建XML文件副本
                xmlDoc.AppendChild(xmlNode);//将XML文件添加xmlNode文件

                // Every reader and editor of this file selects this root name, so it must stay
                // VSPort_Library.
                XmlNode root = xmlDoc.CreateElement("VSPort_Library");//添加模块根节点
                xmlDoc.AppendChild(root);//添加模块根节点
                try
                {
                    // A failed save is ignored. The empty file from File.Create then stays on
                    // disk, and loading an empty document throws.
                    xmlDoc.Save(path);//保存XML文件
                }
                catch
                {

                }
            }
        }
        #endregion
        #region---虚拟COM口配置文件XMLInfo增删改查部分代码
        //Append增加方法
        /*根据XML_InfoStruct结构体信息确定调用对虚拟COM的config不同的增加方法*/
        public static void Append_VSPortConfig_XMLInfo(XML_InfoStruct netInfo,string configPath)
        {
            // Makes sure the file exists before the helpers Load it. A mode outside the four
            // handled values appends nothing. Nothing checks for an existing entry, so adding the
            // same Port_Name twice creates two sibling elements.
            Init_ConfigFile_Path(configPath);
            if (netInfo.VSPort_Mode == VSPort_Work_Mode_Enum.VSPort_Work_Mode_TCPC)
            {
                Append_VSPortXMLInfo_TCPC(netInfo, configPath);
            }
            else if (netInfo.VSPort_Mode == VSPort_Work_Mode_Enum.VSPort_Work_Mode_TCPS)
            {
                Append_VSPortXMLInfo_TCPS(netInfo, configPath);
            }
            else if (netInfo.VSPort_Mode == VSPort_Work_Mode_Enum.VSPort_Work_Mode_UDP)
            {
                Append_VSPortXMLInfo_UDP(netInfo, configPath);
            }
            else if(netInfo.VSPort_Mode == VSPort_Work_Mode_Enum.VSport_Work_Mode_Mqtt)
            {
                Append_VSPortXMLInfo_Mqtt(netInfo, configPath);
            }
        }
        /*向VSPort_ini_XML文件中增加一个虚拟串口的MQTT网络配置*/
        private static void Append_VSPortXMLInfo_Mqtt(XML_InfoStruct netInfo,string configPath)
        {
            XmlDocument xmlDoc = new XmlDocument();
            // With no resolver, Load does not fetch external DTDs or entities. Load sits outside
            // the try, so a missing or malformed file throws to the caller, and only Save failures
            // are swallowed.
            xmlDoc.XmlResolver = null;
            xmlDoc.Load(configPath);
            XmlNode root = xmlDoc.SelectSingleNode("VSPort_Library");					//defined node

            // Children follow in the fixed order Work_Mode, Remark_Name, SimBaudRate, SynBaudRate,
            // Device_SN_NUM, which Traverse_VSPortXML_Path reads by index 0 to 4.
            XmlNode node = xmlDoc.CreateElement(netInfo.Port_Name);						//create name node
            root.AppendChild(node);

            XmlElement e1 = xmlDoc.CreateElement("Work_Mode");							//added subclass
            // Traverse_VSPortXML_Path matches this exact, case-sensitive text to restore the MQTT
            // mode.
            e1.InnerText = "MQTT";
            node.AppendChild(e1);

            XmlElement e2 = xmlDoc.CreateElement("Remark_Name");						//added subclass
            e2.InnerText = netInfo.VSPort_RemarkName;
            node.AppendChild(e2);

            XmlElement e3 = xmlDoc.CreateElement("SimBaudRate");						//added subclass
            e3.InnerText = netInfo.VSPort_IF_SimBaudRate.ToString();
            node.AppendChild(e3);

            XmlElement e4 = xmlDoc.CreateElement("SynBaudRate");						//added subclass
            e4.InnerText = netInfo.VSPort_IF_SynBaudRate.ToString();
            node.AppendChild(e4);

            XmlElement e5 = xmlDoc.CreateElement("Device_SN_NUM");						//added subclass
            e5.InnerText = netInfo.MQTT_DeviceSN_Num;
            node.AppendChild(e5);
            try
            {
                // If saving fails, the new entry is lost and the caller gets no error.
                xmlDoc.Save(configPath);
            }
            catch
            {

            }
        }
        /*向VSPort_ini_XML文件中增加一个虚拟串口的UDP网络配置*/
        private static void Append_VSPortXMLInfo_UDP(XML_InfoStruct netInfo,string configPath)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            xmlDoc.Load(configPath);
            XmlNode root = xmlDoc.SelectSingleNode("VSPort_Library");					//defined node

            // After the four common children, the UDP entry adds RemoteIP, RemotePort, LocalIP and
            // LocalPort at indexes 4 to 7, the order the traverse method reads them in.
            XmlNode node = xmlDoc.CreateElement(netInfo.Port_Name);						//create name node
            root.AppendChild(node);

            XmlElement e1 = xmlDoc.CreateElement("Work_Mode");							//added subclass
            e1.InnerText = "UDP";
            node.AppendChild(e1);

            XmlElement e2 = xmlDoc.CreateElement("Remark_Name");						//added subclass
            e2.InnerText = netInfo.VSPort_RemarkName;
            node.AppendChild(e2);

            XmlElement e3 = xmlDoc.CreateElement("SimBaudRate");						//added subclass
            e3.InnerText = netInfo.VSPort_IF_SimBaudRate.ToString();
            node.AppendChild(e3);

            XmlElement e4 = xmlDoc.CreateElement("SynBaudRate");						//added subclass
            e4.InnerText = netInfo.VSPort_IF_SynBaudRate.ToString();
            node.AppendChild(e4);

            XmlElement e5 = xmlDoc.CreateElement("RemoteIP");							//added subclass
            e5.InnerText = netInfo.UDP_RemoteIP;
            node.AppendChild(e5);

            XmlElement e6 = xmlDoc.CreateElement("RemotePort");						//added subclass
            e6.InnerText = netInfo.UDP_RemotePort.ToString();
            node.AppendChild(e6);

            XmlElement e7 = xmlDoc.CreateElement("LocalIP");							//added subclass
            e7.InnerText = netInfo.UDP_LocalIP;
            node.AppendChild(e7);

            XmlElement e8 = xmlDoc.CreateElement("LocalPort");						//added subclass
            e8.InnerText = netInfo.UDP_LocalPort.ToString();
            node.AppendChild(e8);
            try
            {
                xmlDoc.Save(configPath);
            }
            catch
            {

            }
        }
        /*向VSPort_ini_XML文件中增加一个虚拟串口的TCPC网络配置*/
        private static void Append_VSPortXMLInfo_TCPC(XML_InfoStruct netInfo,string configPath)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            xmlDoc.Load(configPath);
            XmlNode root = xmlDoc.SelectSingleNode("VSPort_Library");					//defined node

            // The TCPC entry puts RemoteIP and RemotePort at indexes 4 and 5, after the common
            // Work_Mode, Remark_Name and two baud rates.
            XmlNode node = xmlDoc.CreateElement(netInfo.Port_Name);						//create name node
            root.AppendChild(node);

            XmlElement e1 = xmlDoc.CreateElement("Work_Mode");							//added subclass
            e1.InnerText = "TCPC";
            node.AppendChild(e1);

            XmlElement e2 = xmlDoc.CreateElement("Remark_Name");						//added subclass
            e2.InnerText = netInfo.VSPort_RemarkName;
            node.AppendChild(e2);

            XmlElement e3 = xmlDoc.CreateElement("SimBaudRate");						//added subclass
            e3.InnerText = netInfo.VSPort_IF_SimBaudRate.ToString();
            node.AppendChild(e3);

            XmlElement e4 = xmlDoc.CreateElement("SynBaudRate");						//added subclass
            e4.InnerText = netInfo.VSPort_IF_SynBaudRate.ToString();
            node.AppendChild(e4);

            XmlElement e5 = xmlDoc.CreateElement("RemoteIP");							//added subclass
            e5.InnerText = netInfo.TCPC_RemoteIP;
            node.AppendChild(e5);

            XmlElement e6 = xmlDoc.CreateElement("RemotePort");						//added subclass
            e6.InnerText = netInfo.TCPC_RemotePort.ToString();
            node.AppendChild(e6);
            try
            {
                xmlDoc.Save(configPath);
            }
            catch
            {

            }
        }
        /*向VSPort_ini_XML文件中增加一个虚拟串口的TCPS网络配置*/
        private static void Append_VSPortXMLInfo_TCPS(XML_InfoStruct netInfo, string configPath)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            xmlDoc.Load(configPath);
            XmlNode root = xmlDoc.SelectSingleNode("VSPort_Library");					//defined node

            // The TCPS entry puts LocalIP, LocalPort and IF_KeepAlive at indexes 4 to 6; it is the
            // only mode with seven children.
            XmlNode node = xmlDoc.CreateElement(netInfo.Port_Name);						//create name node
            root.AppendChild(node);

            XmlElement e1 = xmlDoc.CreateElement("Work_Mode");							//added subclass
            e1.InnerText = "TCPS";
            node.AppendChild(e1);

            XmlElement e2 = xmlDoc.CreateElement("Remark_Name");						//added subclass
            e2.InnerText = netInfo.VSPort_RemarkName;
            node.AppendChild(e2);

            XmlElement e3 = xmlDoc.CreateElement("SimBaudRate");						//added subclass
            e3.InnerText = netInfo.VSPort_IF_SimBaudRate.ToString();
            node.AppendChild(e3);

            XmlElement e4 = xmlDoc.CreateElement("SynBaudRate");						//added subclass
            e4.InnerText = netInfo.VSPort_IF_SynBaudRate.ToString();
            node.AppendChild(e4);

            XmlElement e5 = xmlDoc.CreateElement("LocalIP");							//added subclass
            e5.InnerText = netInfo.TCPS_LocalIP;
            node.AppendChild(e5);

            XmlElement e6 = xmlDoc.CreateElement("LocalPort");						//added subclass
            e6.InnerText = netInfo.TCPS_LocalPort.ToString();
            node.AppendChild(e6);

            XmlElement e7 = xmlDoc.CreateElement("IF_KeepAlive");						//added subclass
            // The int is stored as decimal text and read back with Convert.ToInt32.
            e7.InnerText = netInfo.TCPS_IF_KeepAlive.ToString();
            node.AppendChild(e7);
            try
            {
                xmlDoc.Save(configPath);
            }
            catch
            {

            }
        }

        //Creat增加方法
        /*对一个虚拟串口新建重置一个虚拟串口XML运行时信息*/
        public static void Creat_Service_XMLInfo(string VSPortInfo_XML_PortName)
        {
            // The runtime file name is the fixed prefix, then the port name, then .XML; port COM3
            // gives COM_Info\ followed by that prefix, COM3 and .XML. Get_VcomInfo,
            // Delete_Service_XMLInfo and the background writer build the same path.
            string path = Path.Combine(System.AppDomain.CurrentDomain.SetupInformation.ApplicationBase,
            @"COM_Info\" + @"FENRENIA_V" + VSPortInfo_XML_PortName + ".XML");
            FileInfo TmpFileInfo_XML = new FileInfo(path);
            // Deleting any existing file makes this call a reset, so earlier counters and
            // parameters are lost.
            if (TmpFileInfo_XML.Exists)//如果该虚拟串口运行时XML文件存在，则删除XML文件
            {
                TmpFileInfo_XML.Delete();
            }

            File.Create(path).Dispose();//创建虚拟串口信息XML
            XmlDocument xmlDoc = new XmlDocument();
            XmlNode xmlNode = xmlDoc.CreateXmlDeclaration("1.0", "utf-8", "");
            xmlDoc.AppendChild(xmlNode);
            // Get_VcomInfo selects the root by this name with a case-sensitive XPath, so the same
            // exact port name must be used there.
            XmlNode root = xmlDoc.CreateElement(VSPortInfo_XML_PortName);//创建工程模块根节点
            xmlDoc.AppendChild(root);

            // There are eight children in a fixed order. Get_VcomInfo reads them by position 0 to
            // 7 and Modify_Service_XMLInfo_Dele writes the same order, so any added or reordered
            // element must be mirrored in both.
            XmlElement e5 = xmlDoc.CreateElement("Uart_RecevCnt");//添加子节点
            e5.InnerText = "0";
            root.AppendChild(e5);

            XmlElement e5_1 = xmlDoc.CreateElement("NET_RecevCnt");//添加子节点
            e5_1.InnerText = "0";
            root.AppendChild(e5_1);

            XmlElement e5_2 = xmlDoc.CreateElement("Databits");//添加子节点
            e5_2.InnerText = "0";
            root.AppendChild(e5_2);

            XmlElement e5_3 = xmlDoc.CreateElement("BaudRate");//添加子节点
            e5_3.InnerText = "0";
            root.AppendChild(e5_3);

            XmlElement e5_4 = xmlDoc.CreateElement("StopBits");//添加子节点
            e5_4.InnerText = "0";
            root.AppendChild(e5_4);

            XmlElement e5_5 = xmlDoc.CreateElement("parity");//添加子节点
            e5_5.InnerText = "0";
            root.AppendChild(e5_5);

            XmlElement e5_6 = xmlDoc.CreateElement("IsOpen");//添加子节点
            // "False" parses with Convert.ToBoolean; an empty text would make that conversion
            // throw.
            e5_6.InnerText = "False";
            root.AppendChild(e5_6);

            XmlElement e5_7 = xmlDoc.CreateElement("NET_Connected");//添加子节点
            e5_7.InnerText = "0";
            root.AppendChild(e5_7);
            try
            {
                // If saving fails, the empty file from File.Create remains. Get_VcomInfo then
                // fails to load it and returns the default struct.
                xmlDoc.Save(path);//保存XML文档
            }
            catch { }
        }
        #endregion

        #region--虚拟串口运行时XMLInfo删改查部分代码
        //Get查找方法
        /*查找对应虚拟串口运行时XML信息*/
        public static XML_VcomInfoStruct Get_VcomInfo(String VSPortInfo_XML_PortName)
        {
            // The runtime file for a port lives at COM_Info\FENRENIA_V plus the port name plus
            // .XML. The port name is also the root element name that SelectSingleNode looks up
            // below.
            string path = Path.Combine(System.AppDomain.CurrentDomain.SetupInformation.ApplicationBase, @"COM_Info\" + @"FENRENIA_V" + VSPortInfo_XML_PortName + ".XML");
            FileInfo TmpFileInfo = new FileInfo(path);
            XML_VcomInfoStruct ReadXMLElement;//当前XML中读到的数据以结构体形式返回
            ReadXMLElement = new XML_VcomInfoStruct();
            // A missing file returns the default struct: Port_Name null, counters and parameters
            // 0, IsOpen false.
            if (!TmpFileInfo.Exists)
            {
                return ReadXMLElement;
            }
            XmlDocument xmldoc = new XmlDocument();
            XmlReader reader = null;
            try
            {
                // The reader opens inside the try, so open, parse and conversion errors all end in
                // the catch below.
                reader = XmlReader.Create(path);
                xmldoc.Load(reader);
                // If the root has another name, SelectSingleNode returns null and HasChildNodes
                // throws. The catch then returns the default struct.
                XmlNode xmlnode = xmldoc.SelectSingleNode(VSPortInfo_XML_PortName);
                if (xmlnode.HasChildNodes)//如果存在结点
                {
                    XmlNodeList nodelist = xmlnode.ChildNodes;
                    ReadXMLElement.Port_Name = xmlnode.Name;
                    // Values are taken by position, not by name. If a child is missing, Item
                    // returns null and the access throws. Fields assigned before that point stay
                    // set in the returned struct; with "120" and "5" as the first two texts, the
                    // counters read 120 and 5.
                    ReadXMLElement.Uart_RecevCnt = Convert.ToUInt64(nodelist.Item(0).InnerText);
                    ReadXMLElement.NET_RecevCnt = Convert.ToUInt64(nodelist.Item(1).InnerText);
                    ReadXMLElement.Databits = Convert.ToInt32(nodelist.Item(2).InnerText);
                    ReadXMLElement.BaudRate = Convert.ToInt32(nodelist.Item(3).InnerText);
                    ReadXMLElement.StopBits = Convert.ToInt32(nodelist.Item(4).InnerText);
                    ReadXMLElement.parity = Convert.ToInt32(nodelist.Item(5).InnerText);
                    ReadXMLElement.IsOpen = Convert.ToBoolean(nodelist.Item(6).InnerText);
                    ReadXMLElement.NET_Connected = Convert.ToInt32(nodelist.Item(7).InnerText);
                    reader.Close();
                    return ReadXMLElement;
                }
            }
            catch
            {
                // Returns whatever fields were filled before the failure, with the rest at their
                // defaults.
                if (reader != null) reader.Close();
                return ReadXMLElement;
            }
            // Reached only when the root exists but has no children; Port_Name then stays null.
            if (reader != null) reader.Close();
            return ReadXMLElement;
        }

        /*读取VSPort_ini库中所有的虚拟串口*/
        public static List<XML_InfoStruct> Traverse_VSPortXML_Path(string configPath)
        {
            // Callers must handle both null and an empty list. A missing file, a root without
            // children or any read failure gives null. A root whose entries all have unrecognised
            // modes gives an empty list.
            FileInfo TmpFileInfo = new FileInfo(configPath);
            if (!TmpFileInfo.Exists)
            {
                return null;
            }

            List<XML_InfoStruct> netInfo = new List<XML_InfoStruct>();
            XmlDocument xmldoc = new XmlDocument();

            // The reader is created before the try, so an error opening the file is not caught
            // here.
            XmlReader reader = XmlReader.Create(configPath);
            
            XML_InfoStruct infoElement;//当前XML中读到的数据以结构体形式返回
            // List.Add stores a copy of the struct value, so assigning fields for the next entry
            // does not change entries already in the list.
            infoElement = new XML_InfoStruct();
            try
            {
                xmldoc.Load(reader);
                XmlNode xmlnode = xmldoc.SelectSingleNode("VSPort_Library");
                if (xmlnode.HasChildNodes)//如果存在结点
                {
                    XmlNodeList nodelist = xmlnode.ChildNodes;
                    foreach (XmlNode level1node in nodelist)//遍历当前xmlnode节点下所有通道
                    {
                        infoElement.Port_Name = level1node.Name;//串口号
                        XmlNodeList level1nodelist = level1node.ChildNodes;
                        // Work_Mode must be the first child, and the comparison is case-sensitive.
                        // An entry whose text matches none of TCPC, TCPS, UDP or MQTT is skipped.
                        String workmode = level1nodelist.Item(0).InnerText;
                        if (workmode == "TCPC")
                        {
                            infoElement.VSPort_Mode = VSPort_Work_Mode_Enum.VSPort_Work_Mode_TCPC;//工作模式
                            infoElement.VSPort_RemarkName = level1nodelist.Item(1).InnerText;//备注名称
                            // Convert.ToUInt32 throws on negative or non-numeric text. That ends
                            // the whole traversal through the catch, so one bad entry makes the
                            // method return null rather than a shorter list.
                            infoElement.VSPort_IF_SimBaudRate = Convert.ToUInt32(level1nodelist.Item(2).InnerText);
                            infoElement.VSPort_IF_SynBaudRate = Convert.ToUInt32(level1nodelist.Item(3).InnerText);
                            infoElement.TCPC_RemoteIP = level1nodelist.Item(4).InnerText;//远程端IP地址
                            infoElement.TCPC_RemotePort = Convert.ToInt32(level1nodelist.Item(5).InnerText);//远程端TCP端口号
                            netInfo.Add(infoElement);//添加到列表中
                        }
                        else if (workmode == "TCPS")
                        {
                            infoElement.VSPort_Mode = VSPort_Work_Mode_Enum.VSPort_Work_Mode_TCPS;//工作模式
                            infoElement.VSPort_RemarkName = level1nodelist.Item(1).InnerText;//备注名称
                            infoElement.VSPort_IF_SimBaudRate = Convert.ToUInt32(level1nodelist.Item(2).InnerText);
                            infoElement.VSPort_IF_SynBaudRate = Convert.ToUInt32(level1nodelist.Item(3).InnerText);
                            infoElement.TCPS_LocalIP = level1nodelist.Item(4).InnerText;//本地端IP地址
                            infoElement.TCPS_LocalPort = Convert.ToInt32(level1nodelist.Item(5).InnerText);//本地端TCP端口号
                            // Index 6 exists only in TCPS entries; the append method for TCPS
                            // writes IF_KeepAlive there.
                            infoElement.TCPS_IF_KeepAlive = Convert.ToInt32(level1nodelist.Item(6).InnerText);
                            netInfo.Add(infoElement);//添加到列表中
                        }
                        else if (workmode == "UDP")
                        {
                            infoElement.VSPort_Mode = VSPort_Work_Mode_Enum.VSPort_Work_Mode_UDP;//工作模式
                            infoElement.VSPort_RemarkName = level1nodelist.Item(1).InnerText;//备注名称
                            infoElement.VSPort_IF_SimBaudRate = Convert.ToUInt32(level1nodelist.Item(2).InnerText);
                            infoElement.VSPort_IF_SynBaudRate = Convert.ToUInt32(level1nodelist.Item(3).InnerText);
                            // Indexes 4 to 7 follow the append order RemoteIP, RemotePort,
                            // LocalIP, LocalPort.
                            infoElement.UDP_RemoteIP = level1nodelist.Item(4).InnerText;//远程端IP地址
                            infoElement.UDP_RemotePort = Convert.ToInt32(level1nodelist.Item(5).InnerText);//远程端UDP端口号
                            infoElement.UDP_LocalIP = level1nodelist.Item(6).InnerText;//本地端IP地址
                            infoElement.UDP_LocalPort = Convert.ToInt32(level1nodelist.Item(7).InnerText);//本地端UDP端口号
                            netInfo.Add(infoElement);//添加到列表中
                        }
                        else if(workmode == "MQTT")
                        {
                            infoElement.VSPort_Mode = VSPort_Work_Mode_Enum.VSport_Work_Mode_Mqtt;//工作模式
                            infoElement.VSPort_RemarkName = level1nodelist.Item(1).InnerText;//备注名称
                            infoElement.VSPort_IF_SimBaudRate = Convert.ToUInt32(level1nodelist.Item(2).InnerText);
                            infoElement.VSPort_IF_SynBaudRate = Convert.ToUInt32(level1nodelist.Item(3).InnerText);
                            // An MQTT entry has only five children, so index 4 is its last.
                            infoElement.MQTT_DeviceSN_Num = level1nodelist.Item(4).InnerText;//节点设备序列号
                            netInfo.Add(infoElement);//添加到列表中
                        }
                    }
                }
                else
                {
                    // A root with no entries returns null, not an empty list.
                    reader.Close();
                    return null;
                }

            }
            catch
            {
                // Any exception from Load, a missing child or a conversion discards every entry
                // already read and returns null.
                reader.Close();
                return null;
            }
            reader.Close();
            return netInfo;
        }


        //Delete删方法
        /*删除对应虚拟串口运行时XML信息*/
        public static Boolean Delete_Service_XMLInfo(string fileName)
        {
            // Uses the same prefix-plus-port path as Creat_Service_XMLInfo, so the same port name
            // must be passed.
            string path = Path.Combine(System.AppDomain.CurrentDomain.SetupInformation.ApplicationBase, @"COM_Info\" + @"FENRENIA_V" + fileName + ".XML");
            FileInfo TmpFileInfo = new FileInfo(path);
            // A missing file counts as success, so deleting twice returns true both times.
            if (!TmpFileInfo.Exists)
            {
                return true;
            }
            try
            {
                TmpFileInfo.Delete();//删除当前虚拟串口XML文件
            }
            catch
            {
                // False only when Delete throws, for example on an I/O or access error.
                return false;
            }
            return true;
        }
        /*删除Console XML主配置文件中的节点*/
        public static void Delete_Console_XML_Node(string nodeName)
        {
            // This method always edits ConfigPath, whereas the append methods take the config path
            // as a parameter.
            string path = ConfigPath;
            FileInfo TmpFileInfo = new FileInfo(path);
            if (!TmpFileInfo.Exists)
            {
                return;
            }
            XmlDocument xmldoc = new XmlDocument();
            xmldoc.XmlResolver = null;
            try
            {
                xmldoc.Load(path);
                XmlNode xmlnode = xmldoc.SelectSingleNode("VSPort_Library");
                if (xmlnode.HasChildNodes)//如果存在结点
                {
                    // nodeName is evaluated as an XPath below the root, and only the first match
                    // is removed, so duplicate entries need repeated calls. If nothing matches,
                    // RemoveChild gets null and throws; the catch leaves the file unchanged.
                    XmlNode xmlnodel1 = xmlnode.SelectSingleNode(nodeName);
                    xmlnode.RemoveChild(xmlnodel1);
                    xmldoc.Save(path);//用新写入的数据更新XML
                }
                else
                {
                    // A root with no children is saved back with the same content.
                    xmldoc.Save(path);
                    return;
                }

            }
            catch
            {

            }
        }

        //Modify修改方法
        /*修改虚拟串口运行时信息*/
        public static void Modify_Service_XMLInfo1(XML_VcomInfoStruct RuntimeStruct)
        {
            //虚拟串口的运行状态刷新较快，请勿多线程调用此函数
            Thread Thread_Write_Xml;
            // Each call starts a new thread and returns at once, so the file is written later. A
            // Get_VcomInfo right after the call may still read the old values. Waiting threads are
            // not ordered by lock, so two quick updates for one port may finish in either order.
            // Failures inside are swallowed.
            Thread_Write_Xml = new Thread(() => Modify_Service_XMLInfo_Dele(RuntimeStruct));
            Thread_Write_Xml.Start();
        }

        private static void Modify_Service_XMLInfo_Dele(XML_VcomInfoStruct RuntimeStruct)
        {
            // Declared outside the try so the catch can close a writer that was opened before the
            // failure.
            XmlWriter writer = null;
            try
            {
                // Writers of every port share FileLock from the check to Close, so a second update
                // waits for the first instead of failing to open the file.
                lock (FileLock)
                {
                    String path = Path.Combine(System.AppDomain.CurrentDomain.SetupInformation.ApplicationBase,
                            @"COM_Info\" + @"FENRENIA_V" + RuntimeStruct.Port_Name + ".XML");
                    FileInfo TmpFileInfo = new FileInfo(path);
                    // Creating the file here only ensures it exists. XmlWriter.Create below
                    // replaces its whole content anyway. Because this runs inside FileLock, the
                    // create step does not race other writers in this class.
                    if (!TmpFileInfo.Exists)
                    {
                        Creat_Service_XMLInfo(RuntimeStruct.Port_Name);
                    }
                    XmlWriterSettings settings = new XmlWriterSettings();
                    settings.Indent = true;
                    settings.NewLineOnAttributes = false;
                    // Opening by path truncates the file, so the result depends only on
                    // RuntimeStruct, not on the previous content.
                    writer = XmlWriter.Create(path, settings);
                    writer.WriteStartDocument();
                    // The root must be the exact port name Get_VcomInfo selects. An empty or
                    // invalid Port_Name makes the writer throw, and nothing is written.
                    writer.WriteStartElement(RuntimeStruct.Port_Name);
                    // Same element order as Creat_Service_XMLInfo, matching Get_VcomInfo's indexes
                    // 0 to 7.
                    writer.WriteElementString("Uart_RecevCnt", RuntimeStruct.Uart_RecevCnt.ToString());
                    writer.WriteElementString("NET_RecevCnt", RuntimeStruct.NET_RecevCnt.ToString());
                    writer.WriteElementString("Databits", RuntimeStruct.Databits.ToString());
                    writer.WriteElementString("BaudRate", RuntimeStruct.BaudRate.ToString());
                    writer.WriteElementString("StopBits", RuntimeStruct.StopBits.ToString());
                    writer.WriteElementString("parity", RuntimeStruct.parity.ToString());
                    writer.WriteElementString("IsOpen", RuntimeStruct.IsOpen.ToString());
                    writer.WriteElementString("NET_Connected", RuntimeStruct.NET_Connected.ToString());
                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                    writer.Flush();
                    // Closing inside the lock releases the file before the next waiting writer
                    // enters.
                    writer.Close();
                }
            }
            catch
            {
                // Any failure only closes the writer; the caller thread has already returned and
                // gets no result.
                if (writer != null) writer.Close();
            }
        }
        #endregion

        #region--监视通道XML配置文件编写
        /*修改监视通道XML消息*/
        public static void Modify_Monitor_XMLInfo(string nodeName, string text)
        {
            string path = MonitorPath;
            FileInfo TmpFileInfo = new FileInfo(path);
            if (!TmpFileInfo.Exists)//如果不存在则创建
            {
                // Recreates the defaults so the edit below has a file to load.
                Creat_Monitor_XMLInfo(path);
            }
            XmlDocument xmldoc = new XmlDocument();
            xmldoc.XmlResolver = null;
            try
            {
                xmldoc.Load(path);
                XmlNode xmlnode = xmldoc.SelectSingleNode("Monitor");//定义当前串口节点

                if (xmlnode.HasChildNodes)//如果存在串口结点
                {
                    // nodeName is a child name such as VSPort_Name or Console_BlindPort. An
                    // unknown name returns null and the assignment throws; the catch leaves the
                    // file unchanged.
                    XmlNode xmlnodel1 = xmlnode.SelectSingleNode(nodeName);
                    // Text is stored as given. Get_Monitor_XMLInfo parses the second child as an
                    // int, so non-numeric text there makes it return port 0.
                    xmlnodel1.InnerText = text;
                    xmldoc.Save(path);//用新会入的数据更新XML
                }
                else
                {
                    return;
                }
            }
            catch
            {

            }
        }
        /*监视通道XML消息文件哦没有则创建*/
        public static void Creat_Monitor_XMLInfo(string path)
        {
            // Overwrites any existing file without a check, so callers test for existence first,
            // as Init_Environment and Modify_Monitor_XMLInfo do.
            File.Create(path).Dispose();//创建虚拟串口信息XML
            XmlDocument xmlDoc = new XmlDocument();
            XmlNode xmlNode = xmlDoc.CreateXmlDeclaration("1.0", "utf-8", "");
            xmlDoc.AppendChild(xmlNode);
            XmlNode root = xmlDoc.CreateElement("Monitor");//创建监视通道根节点
            xmlDoc.AppendChild(root);

            // Order matters: Get_Monitor_XMLInfo reads VSPort_Name at index 0 and
            // Console_BlindPort at index 1.
            XmlElement e5 = xmlDoc.CreateElement("VSPort_Name");//添加子节点
            e5.InnerText = "";
            root.AppendChild(e5);

            XmlElement e6 = xmlDoc.CreateElement("Console_BlindPort");//添加子节点
            e6.InnerText = "0";
            root.AppendChild(e6);
            try
            {
                xmlDoc.Save(path);//保存XML文档
            }
            catch { }

        }
        /*获取当前监视通道XML配置信息*/
        public static MonitorInfo_Struct Get_Monitor_XMLInfo()
        {
            // Every call waits 20 ms before reading.
            Thread.Sleep(20);
            string path = MonitorPath;

            MonitorInfo_Struct ReadXML;//当前XML中读到的数据以结构体形式返回
            ReadXML = new MonitorInfo_Struct();
            XmlDocument xmldoc = new XmlDocument();
            // The reader is created before the try and without an existence check, so an error
            // opening the file reaches the caller.
            XmlReader reader = XmlReader.Create(path);
            try
            {
                xmldoc.Load(reader);
                XmlNode xmlnode = xmldoc.SelectSingleNode("Monitor");                       //xmlnode节点定义在Root节点
                if (xmlnode.HasChildNodes)//如果存在结点
                {
                    XmlNodeList nodelist = xmlnode.ChildNodes;                          //定义xmlnode下面的子节点

                    ReadXML.VSPort_Name = nodelist.Item(0).InnerText;//开机串口号
                    // If this child's text is not numeric, ToInt32 throws. The catch then returns
                    // the struct with VSPort_Name already filled and the port left at 0.
                    ReadXML.Console_Monitor_BlindPort = Convert.ToInt32(nodelist.Item(1).InnerText);//监视目标端口

                    reader.Close();
                    return ReadXML;
                }
            }
            catch
            {
                reader.Close();
                return ReadXML;
            }
            reader.Close();
            return ReadXML;
        }
        #endregion

        #region--接收清零XML配置文件编写
        /*修改接收清零通道XML消息*/
        public static void Modify_ClearCnt_XMLInfo(String PortName)
        {
            string path = ClearCntPath;
            FileInfo TmpFileInfo = new FileInfo(path);
            if (!TmpFileInfo.Exists)//如果不存在则创建
            {
                // Recreates the file holding "Done" so there is a node to overwrite.
                Creat_ClearCnt_XMLInfo(path);
            }
            XmlDocument xmldoc = new XmlDocument();
            xmldoc.XmlResolver = null;
            try
            {
                xmldoc.Load(path);
                XmlNode xmlnode = xmldoc.SelectSingleNode("Clear_Cnt");//定义当前串口节点

                if (xmlnode.HasChildNodes)//如果存在串口结点
                {
                    // Always writes to the VSPort_Name child, whatever name is passed; the
                    // argument is only the value stored.
                    XmlNode xmlnodel1 = xmlnode.SelectSingleNode("VSPort_Name");
                    xmlnodel1.InnerText = PortName;
                    xmldoc.Save(path);//用新会入的数据更新XML
                }
                else
                {
                    return;
                }
            }
            catch
            {

            }
        }
        /*创建接收清零配置XML文件*/
        public static void Creat_ClearCnt_XMLInfo(string path)
        {
            // Overwrites any existing file without a check; Init_Environment and
            // Modify_ClearCnt_XMLInfo call it only when the file is missing.
            File.Create(path).Dispose();//创建清零信息XML
            XmlDocument xmlDoc = new XmlDocument();
            XmlNode xmlNode = xmlDoc.CreateXmlDeclaration("1.0", "utf-8", "");
            xmlDoc.AppendChild(xmlNode);
            XmlNode root = xmlDoc.CreateElement("Clear_Cnt");//创建清零通道根节点
            xmlDoc.AppendChild(root);

            XmlElement e5 = xmlDoc.CreateElement("VSPort_Name");//添加子节点
            // "Done" stays the stored value until Modify_ClearCnt_XMLInfo replaces it with a port
            // name.
            e5.InnerText = "Done";
            root.AppendChild(e5);
            try
            {
                xmlDoc.Save(path);//保存XML文档
            }
            catch
            {
            }
        }
        /*获取当前清零XML配置信息*/
        public static string Get_ClearCnt_XMLInfo()
        {
            string path = ClearCntPath;

            // An empty string is returned when the root has no children or reading fails after the
            // reader opened.
            String ReadXML = "";//当前XML中读到的数据
            
            // The reader is created before the try, so an error opening a missing file is not
            // caught here.
            XmlReader reader = XmlReader.Create(path);
            XmlDocument xmldoc = new XmlDocument();
            try
            {
                xmldoc.Load(reader);
                XmlNode xmlnode = xmldoc.SelectSingleNode("Clear_Cnt");                       //xmlnode节点定义在Root节点
                if (xmlnode.HasChildNodes)//如果存在结点
                {
                    XmlNodeList nodelist = xmlnode.ChildNodes;                          //定义xmlnode下面的子节点

                    // Takes the first child by position, which is VSPort_Name in files made by
                    // Creat_ClearCnt_XMLInfo.
                    ReadXML = nodelist.Item(0).InnerText;//清零串口号
                    reader.Close();
                    return ReadXML;
                }
            }
            catch
            {
                reader.Close();
                return ReadXML;
            }
            reader.Close();
            return ReadXML;
        }
        #endregion
    }
}
