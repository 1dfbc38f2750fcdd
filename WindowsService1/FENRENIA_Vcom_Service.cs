/*
 * Runs a Windows service that builds one port object per entry in an XML configuration and keeps
 * them in MyVSPort_Dic, keyed by port name. On start it may first import a replacement
 * configuration, then sets up three file watchers and starts one STA thread per configured entry;
 * each thread creates its object by work mode and then runs a message loop. The watchers react to
 * edits of the config, monitor and clear-count files. Config edits start threads for new names and
 * delete objects whose names are gone, under NewLock. Monitor edits move monitoring between ports,
 * and clear-count edits reset one port's counts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using System.ServiceProcess;
using XMLParsing_Library;

namespace WindowsService1
{
    public class FENRENIA_Vcom_Service : ServiceBase
    {
        //系统参数类
        public List<XML_Parsing.XML_InfoStruct> xML_InfoStructsList;
        /// <summary>
        /// Filled by the creation threads under NewLock. The watcher handlers and OnStop also read
        /// and change it, and some of them do so without the lock.
        /// </summary>
        public Dictionary<string, abs_VSPort_Form> MyVSPort_Dic = new Dictionary<string, abs_VSPort_Form>();

        //功能变量类
        int ConfigWatcherCoint = 0;
        /// <summary>
        /// These counters, with ConfigWatcherCoint, alternate between 1 and 0, so each handler acts
        /// only on every second Changed event. For example, event 1 sets the count to 1 and
        /// returns; event 2 sets it to 2, resets it to 0 and acts.
        /// </summary>
        int ClearCntWatcherCoint = 0;
        int MonitorWatcherCoint = 0;
        /// <summary>
        /// Name of the port now being monitored, or "" when none is, so the monitor handler watches
        /// at most one port at a time.
        /// </summary>
        string Monitor_VsportName = "";

        private IContainer components;

        //线程锁
        private object NewLock = new object();

        public FENRENIA_Vcom_Service()
        {
            // Sets the service name and sets CanStop to false.
            InitializeComponent();

            // Create a timer and set a five second interval.
            System.Timers.Timer aTimer = new System.Timers.Timer();
            aTimer.Elapsed += new System.Timers.ElapsedEventHandler(TimedEvent);
            aTimer.Interval = 5000;
            aTimer.Enabled = false;

        }

        private void TimedEvent(object sender, System.Timers.ElapsedEventArgs e)
        {
  
        }

        //服务启动方法
        protected override void OnStart(string[] args)
        {
            Thread.Sleep(0);
            // Called before the import and the watchers, which both use XML_Parsing paths.
            XML_Parsing.Init_Environment();
            // The import rewrites ConfigPath before the watchers exist, so its writes do not reach
            // on_VSPortConfig_Changed.
            Task_IfImportVcom();
            Init_FileWatcher();

            // A null result starts no ports at all.
            xML_InfoStructsList = XML_Parsing.Traverse_VSPortXML_Path(XML_Parsing.ConfigPath);
            if (xML_InfoStructsList != null)
            {
                foreach (var item in xML_InfoStructsList)
                {
                    // Duplicate names in the list are dropped later by the dictionary check in
                    // Creat_VSPortAnd_MsgCycle.
                    GetVSPort_Instance_Method(item);
                }
            }
        }
        private void Task_IfImportVcom()
        {
            // An import file that is missing, unreadable or has no entries leaves the current
            // config untouched. Otherwise the config is deleted and rebuilt entry by entry from
            // the import.
            FileInfo fileInfo = new FileInfo(XML_Parsing.ConfigPath_Import);
            if (!fileInfo.Exists)
            {
                return;
            }
            List<XML_Parsing.XML_InfoStruct> xML_InfoStructs = XML_Parsing.Traverse_VSPortXML_Path(XML_Parsing.ConfigPath_Import);
            if (xML_InfoStructs == null || xML_InfoStructs.Count < 1)
            {
                return;
            }
            FileInfo fileInfo1 = new FileInfo(XML_Parsing.ConfigPath);
            if (fileInfo1.Exists)
            {
                fileInfo1.Delete();
            }
            Thread.Sleep(20);
            foreach (var item in xML_InfoStructs)
            {
                XML_Parsing.Append_VSPortConfig_XMLInfo(item, XML_Parsing.ConfigPath);
                Thread.Sleep(20);
            }
            // The import file is deleted only after every entry is appended, so it is not imported
            // again at the next start.
            fileInfo.Delete();
        }
        //服务停止方法
        protected override void OnStop()
        {
            // Deletes each port object and then empties the dictionary, without taking NewLock.
            foreach (var item in MyVSPort_Dic.Values)
            {
               Delete_VSPort(item);
            }
            MyVSPort_Dic.Clear();
        }

        //创建端口对象
        public void GetVSPort_Instance_Method(XML_Parsing.XML_InfoStruct StuInfo)
        {
            // Each port gets its own thread because the thread ends in a WinForms message loop.
            // This method returns at once and does not wait for the object to be created.
            Thread VcomThread = new Thread(() =>
            {
                Creat_VSPortAnd_MsgCycle(StuInfo);
            });

            // The apartment state must be set before Start.
            VcomThread.SetApartmentState(ApartmentState.STA);
            VcomThread.Start();
        }

        /// <summary>
        /// Builds the object matching the work mode and adds it, all inside NewLock.
        /// Application.Run is left outside the lock, because it blocks this thread, and holding the
        /// lock there would stall every other creation thread and the config handler.
        /// </summary>
        private void Creat_VSPortAnd_MsgCycle(XML_Parsing.XML_InfoStruct StuInfo)
        {
            // Serialises creation with the add and delete passes in on_VSPortConfig_Changed, since
            // the dictionary itself is not thread-safe.
            lock (NewLock)
            {
                // A name that an earlier thread has already registered is not made a second time.
                if (MyVSPort_Dic.ContainsKey(StuInfo.Port_Name))
                {
                    // A duplicate name ends the thread here without a message loop.
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // A work mode outside these four adds nothing, yet the thread still goes on into
                // Application.Run.
                if (StuInfo.VSPort_Mode == XML_Parsing.VSPort_Work_Mode_Enum.VSPort_Work_Mode_TCPC)
                {
                    VSPort_TCPC_Class _Dync_VSPort = new VSPort_TCPC_Class(StuInfo);
                    MyVSPort_Dic.Add(StuInfo.Port_Name, _Dync_VSPort);

                }
                else if (StuInfo.VSPort_Mode == XML_Parsing.VSPort_Work_Mode_Enum.VSPort_Work_Mode_TCPS)
                {

                    VSPort_TCPS_Class _DyncS_VSPort = new VSPort_TCPS_Class(StuInfo);

                    MyVSPort_Dic.Add(StuInfo.Port_Name, _DyncS_VSPort);
                }
                else if(StuInfo.VSPort_Mode == XML_Parsing.VSPort_Work_Mode_Enum.VSPort_Work_Mode_UDP)
                {
                    VSPort_UDP_Class _DyncU_VSPort = new VSPort_UDP_Class(StuInfo);

                     MyVSPort_Dic.Add(StuInfo.Port_Name, _DyncU_VSPort);
                }
                else if (StuInfo.VSPort_Mode == XML_Parsing.VSPort_Work_Mode_Enum.VSport_Work_Mode_Mqtt)
                {
                    VSPort_MQTT_Class _DyncM_VSPort = new VSPort_MQTT_Class(StuInfo);

                    MyVSPort_Dic.Add(StuInfo.Port_Name, _DyncM_VSPort);
                }
            }
            // With no form passed, the loop runs until this thread is told to exit.
            Application.Run();
        }

        //初始化文件监视系统
        public void Init_FileWatcher()
        {
            //init VSPort File Watcher
            FileSystemWatcher vsport_Watcher = new FileSystemWatcher()
            {
                Path = XML_Parsing.ConfigPath_Folder,
                Filter = "VSPort_ini.XML",
                NotifyFilter = NotifyFilters.LastWrite,
            };

            // Changed handlers run on thread-pool threads, so they can overlap the port creation
            // threads.
            vsport_Watcher.Changed += new FileSystemEventHandler(on_VSPortConfig_Changed);
            vsport_Watcher.EnableRaisingEvents = true;

            //init VSPot Monitor File Watcher
            FileSystemWatcher vsport_Monitor_Watcher = new FileSystemWatcher()
            {
                Path = XML_Parsing.ConfigPath_Folder,
                Filter = "Monitor.XML",
                NotifyFilter = NotifyFilters.LastWrite,
            };
            vsport_Monitor_Watcher.Changed += new FileSystemEventHandler(on_VSPortMonitor_Changed);
            vsport_Monitor_Watcher.EnableRaisingEvents = true;

            //init VSPort Clear_Cnt File Watcher
            FileSystemWatcher VSPort_Clearnt_Watcher = new FileSystemWatcher()
            {
                Path = XML_Parsing.ConfigPath_Folder,
                Filter = "Clear_Cnt.XML",
                NotifyFilter = NotifyFilters.LastWrite,
            };
            VSPort_Clearnt_Watcher.Changed += new FileSystemEventHandler(on_VSPortClearCnt_Changed);
            VSPort_Clearnt_Watcher.EnableRaisingEvents = true;
        }


        //当VSPort ClearCnt的XML文件被改变后执行该方法
        private void on_VSPortClearCnt_Changed(object sender, FileSystemEventArgs e)
        {
            ClearCntWatcherCoint++;
            if (ClearCntWatcherCoint == 1)
            {
                return;
            }
            ClearCntWatcherCoint = 0;
            // The value "Done" and names not in the dictionary are ignored.
            string vsport_name = XML_Parsing.Get_ClearCnt_XMLInfo();
            if (vsport_name != "Done" && MyVSPort_Dic.Keys.Contains(vsport_name))
            {
                MyVSPort_Dic.TryGetValue(vsport_name, out abs_VSPort_Form value);
                value.Clear_Cnt();
            }
        }

        //当VSPort Monitor的XML文件被改变后执行该方法
        private void on_VSPortMonitor_Changed(object sender, FileSystemEventArgs e)
        {
            MonitorWatcherCoint++;
            if (MonitorWatcherCoint == 1)
            {
                return;
            }
            MonitorWatcherCoint = 0;
            XML_Parsing.MonitorInfo_Struct monitorInfo_Struct = XML_Parsing.Get_Monitor_XMLInfo();
            // Cases: "0" while a port is monitored stops it; a known name while none is monitored
            // starts it; a known name while another known port is monitored stops the old one and
            // starts the new one. If "A" is monitored and the file names "A" again, the third case
            // stops and restarts A. Any other combination, such as a name not in the dictionary,
            // changes nothing.
            if (monitorInfo_Struct.VSPort_Name == "0" && Monitor_VsportName != "" && MyVSPort_Dic.Keys.Contains(Monitor_VsportName))
            {
                //notify normal closing monitor
                MyVSPort_Dic.TryGetValue(Monitor_VsportName, out abs_VSPort_Form value);
                value.Monitor_Stop();
                Monitor_VsportName = "";
            }
            else if (monitorInfo_Struct.VSPort_Name != "0" && Monitor_VsportName == "" && MyVSPort_Dic.Keys.Contains(monitorInfo_Struct.VSPort_Name))
            {
                //notify normal strart monitor
                MyVSPort_Dic.TryGetValue(monitorInfo_Struct.VSPort_Name, out abs_VSPort_Form value);
                // Console_Monitor_BlindPort from the file is passed through unchanged.
                value.Monitor_Strat(monitorInfo_Struct.Console_Monitor_BlindPort);
                Monitor_VsportName = monitorInfo_Struct.VSPort_Name;
            }
            else if (monitorInfo_Struct.VSPort_Name != "0" && Monitor_VsportName != "" && MyVSPort_Dic.Keys.Contains(monitorInfo_Struct.VSPort_Name)
                && MyVSPort_Dic.Keys.Contains(Monitor_VsportName))
            {
                //notify change port monitor
                MyVSPort_Dic.TryGetValue(Monitor_VsportName, out abs_VSPort_Form value);
                value.Monitor_Stop();
                MyVSPort_Dic.TryGetValue(monitorInfo_Struct.VSPort_Name, out abs_VSPort_Form value1);
                value1.Monitor_Strat(monitorInfo_Struct.Console_Monitor_BlindPort);
                Monitor_VsportName = monitorInfo_Struct.VSPort_Name;
            }
        }

        //删除某个端口实例方法
        private void Delete_VSPort(abs_VSPort_Form abs_VSPort)
        {
            // A deleted port is no longer monitored, so another port can be.
            if (abs_VSPort.VSPort_PortName == Monitor_VsportName)
            {
                Monitor_VsportName = "";
            }
            // The four work modes match the TCP client, TCP server, UDP and MQTT classes. Any other
            // value deletes nothing.
            if (abs_VSPort.VSPort_WorkMode == (uint)XML_Parsing.VSPort_Work_Mode_Enum.VSPort_Work_Mode_TCPC)
            {
                // Callers remove the dictionary entry themselves. The cast relies on each work
                // mode being paired with the class Creat_VSPortAnd_MsgCycle builds for that mode.
                VSPort_TCPC_Class VSPort_TCPC_Old = (VSPort_TCPC_Class)abs_VSPort;
                VSPort_TCPC_Old.VSPort_Deleted();
            }
            else if (abs_VSPort.VSPort_WorkMode == (uint)XML_Parsing.VSPort_Work_Mode_Enum.VSPort_Work_Mode_TCPS)
            {
                VSPort_TCPS_Class VSPort_TCPS_Old = (VSPort_TCPS_Class)abs_VSPort;
                VSPort_TCPS_Old.VSPort_Deleted(); 
            }
            else if (abs_VSPort.VSPort_WorkMode == (uint)XML_Parsing.VSPort_Work_Mode_Enum.VSPort_Work_Mode_UDP)
            {
                VSPort_UDP_Class VSPort_UDP_Old = (VSPort_UDP_Class)abs_VSPort;
                VSPort_UDP_Old.VSPort_Deleted();
            }
            else if (abs_VSPort.VSPort_WorkMode == (uint)XML_Parsing.VSPort_Work_Mode_Enum.VSport_Work_Mode_Mqtt)
            {
                VSPort_MQTT_Class VSPort_MQTT_Old = (VSPort_MQTT_Class)abs_VSPort;
                VSPort_MQTT_Old.VSPort_Deleted();
            }
        }


        /// <summary>
        /// Brings the running ports in line with the config by name only, so changed settings for a
        /// name that already exists are not applied. Example: the config lists A and B while the
        /// dictionary holds B and C. A gets a new thread, C is deleted and removed, and B stays as
        /// it was.
        /// </summary>
        private void on_VSPortConfig_Changed(object sender, FileSystemEventArgs e)
        {
            //避免第二次重复执行该方法
            ConfigWatcherCoint++;
            if (ConfigWatcherCoint == 1)
            {
                return;
            }
            ConfigWatcherCoint = 0;

            //获取相关xml参数
            List<XML_Parsing.XML_InfoStruct> xML_InfoStructsList = XML_Parsing.Traverse_VSPortXML_Path(XML_Parsing.ConfigPath);
            // A null result is taken as an empty config: every port is deleted and the dictionary
            // cleared, outside NewLock.
            if (xML_InfoStructsList == null)
            {
                if (MyVSPort_Dic.Count != 0)
                {
                    foreach (var item in MyVSPort_Dic.Values)
                    {
                        Delete_VSPort(item);
                    }
                    MyVSPort_Dic.Clear();
                }
                return;
            }

            //Caculate whether  creating port instance is needed
            lock (NewLock)
            {
                foreach (var xML_InfoStruct in xML_InfoStructsList)
                {
                    // New names start on their own threads. The threads block on the same lock, so
                    // they add to the dictionary only after both passes.
                    if (!MyVSPort_Dic.ContainsKey(xML_InfoStruct.Port_Name))
                    {
                        GetVSPort_Instance_Method(xML_InfoStruct);
                    }
                }

                //Caculate whether deleting port instance is needed
                // Names to remove are gathered first and removed after the loop, because removing from
                // a dictionary while enumerating its keys throws.
                List<string> Deleted_Names = new List<string>();
                foreach (var Port_Name in MyVSPort_Dic.Keys)
                {
                    bool NeedDelete = true;
                    // A name found anywhere in the config list is kept; the inner loop does not
                    // stop at the first match.
                    foreach (var xML_InfoStruct in xML_InfoStructsList)
                    {
                        if (Port_Name == xML_InfoStruct.Port_Name)
                        {
                            NeedDelete = false;
                        }
                    }

                    if (NeedDelete)
                    {
                        MyVSPort_Dic.TryGetValue(Port_Name, out abs_VSPort_Form value);
                        Delete_VSPort(value);
                        Deleted_Names.Add(Port_Name);
                    }
                }
                if (Deleted_Names.Count != 0)
                {
                    foreach (var item in Deleted_Names)
                    {
                        MyVSPort_Dic.Remove(item);
                    }
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.CanStop = false;
            this.ServiceName = "FenreniaVcomService";
        }
    }

    static class Program
    {
        /// <summary>
        /// ServiceBase.Run hands the service to the service control manager and blocks, so this
        /// process is meant to be started as a service.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new FENRENIA_Vcom_Service()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }

}
