/*
 * Custom installer actions run by the setup program. After install, it reads the install folder
 * from the install context and puts a desktop shortcut to the console executable there. It then
 * deletes a bundled setup archive and a log file from that folder. On uninstall, it deletes that
 * shortcut and, if a separate uninstaller exists at a fixed path, runs it and waits for it to
 * finish. path1, set in OnAfterInstall, is the folder LogWrite appends timestamped lines to, so
 * logging depends on that method running first.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using IWshRuntimeLibrary;
using System.Diagnostics;

namespace Library
{
    /// <summary>
    /// RunInstaller(true) lets the installer tooling find this class and run it as a custom action.
    /// </summary>
    [RunInstaller(true)]
    public class Customsteps : Installer
    {
        /// <summary>
        /// Install folder parsed in OnAfterInstall; LogWrite builds its log path from it, and it
        /// stays null until that method assigns it.
        /// </summary>
        string path1; 
        private IContainer components;

        public Customsteps()
        {

            InitializeComponent();

          

        }

        /// <summary>
        /// Returns true once the shortcut is saved and false on any exception. exePath is joined to
        /// FileName and to the icon name without a separator, so it must end with one.
        /// </summary>
        public bool CreateDesktopShortcut(string FileName, string exePath)

        {

            try
            {
                string deskTopDir = Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + @"\" ;
                // An existing shortcut with the same name is deleted first so the new one replaces
                // it.
                if (System.IO.File.Exists(deskTopDir + @"云虚拟串口.lnk"))
                {
                    System.IO.File.Delete(deskTopDir + @"云虚拟串口.lnk");
                }

                //生成Shortcut对象，之后就可以对快捷方式的各种属性进行配置了。  
                  WshShell shell =new  WshShell();//类型
                  IWshRuntimeLibrary.IWshShortcut shortcut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(deskTopDir + @"云虚拟串口.lnk");//创建快捷方式对象

                shortcut.TargetPath = exePath + FileName;//指定目标路径
                // The program starts in its own folder.
                shortcut.WorkingDirectory = exePath;//设置起始位置
                shortcut.WindowStyle = 1;//设置运行方式，默认为常规窗口
                shortcut.Description = FileName;   //设置备注
                shortcut.IconLocation = exePath + "favicon1.ico"; //设置图标路径
                shortcut.Arguments = ""; //设置参数
                shortcut.Save();  //保存快捷方式


                return true;
            }
            catch (Exception)
            {

                return false;
            }

        }
        /// <summary>
        /// Deletes the shortcut that Creat_Desktop_link made, then runs the external uninstaller
        /// and blocks until it exits, before logging and handing over to the base Uninstall.
        /// </summary>
        public override void Uninstall(IDictionary savedState)
        {
            string deskTopDir = Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + @"\";
            if (System.IO.File.Exists(deskTopDir + @"FenreniaVcom.lnk"))
            {
                System.IO.File.Delete(deskTopDir + @"FenreniaVcom.lnk");
            }
            
            string unin = @"C:\Program Files\Eltima Software\VSP AX DEMO 7.2\unins000.exe";
            if (System.IO.File.Exists(unin))
            {
                Process p = new Process();
                p.StartInfo.FileName = unin;
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.CreateNoWindow = false;
                p.StartInfo.WorkingDirectory = @"C:\Program Files\Eltima Software\VSP AX DEMO 7.2";
                p.Start();
                p.WaitForExit();
                p.Dispose();
            }

            LogWrite ("Uninstall!");
            //处理用户在对话框上点击卸载按钮的动作
            base.Uninstall(savedState);
         }

        protected override void OnAfterInstall(IDictionary savedState)
        {

            string path = Context.Parameters["targetdir"];
            path1 = Context.Parameters["target"];
            // Keeps only the text before the first "/", so "X:\App\/opt" gives "X:\App\".
            path1 = path1.Substring(0, path1.IndexOf("/"));
          
           
            LogWrite("path1=" + path1);
            LogWrite("path=" + path);

            // Failures are swallowed inside Creat_Desktop_link, so the cleanup below still runs.
            Creat_Desktop_link(path1);

            string bat;
            try
            {
                // path1 is joined here without a separator, while LogWrite and Creat_Desktop_link
                // add a backslash themselves.
                bat = path1 + @"vspax_7.0.sfx.exe";
                if (System.IO.File.Exists(bat))
                {
                    System.IO.File.Delete(bat);
                    LogWrite("删除vs完成！");
                }
            }
            catch
            {
                LogWrite("删除vs失败！");
            }
            // A separate try keeps a failed archive delete from skipping this step.
            try
            {
                bat = path1 + @"log.txt";
                if (System.IO.File.Exists(bat))
                {
                    System.IO.File.Delete(bat);
                }
            }
            catch
            {
            }

            
            base.OnAfterInstall(savedState);
            
         }

        /// <summary>
        /// Unlike CreateDesktopShortcut, this method reports nothing, because every exception is
        /// caught and dropped. The path must not end with a backslash, since one is added before
        /// each file name.
        /// </summary>
        public void Creat_Desktop_link(string path)
        {

            try
            {
                string deskTopDir = Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + @"\";
                if (System.IO.File.Exists(deskTopDir + @"FenreniaVcom.lnk"))
                {
                    System.IO.File.Delete(deskTopDir + @"FenreniaVcom.lnk");
                }

                //生成Shortcut对象，之后就可以对快捷方式的各种属性进行配置了。  
                WshShell shell = new WshShell();//类型
                IWshRuntimeLibrary.IWshShortcut shortcut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(deskTopDir + @"FenreniaVcom.lnk");//创建快捷方式对象

                shortcut.TargetPath = path + @"\FenreniaVcom_Console.exe";//指定目标路径
                shortcut.WorkingDirectory = path;//设置起始位置
                shortcut.WindowStyle = 1;//设置运行方式，默认为常规窗口
                shortcut.Description = "FenreniaVcom";   //设置备注
                shortcut.IconLocation = path + @"\favicon1.ico"; //设置图标路径
                shortcut.Arguments = ""; //设置参数
                shortcut.Save();  //保存快捷方式


            }
            catch (Exception)
            {

            }




        }
        public void LogWrite(string str)
        {
            using (StreamWriter writer = new StreamWriter(path1 + @"\log.txt", true))
            {
                // Opened with append set to true, so each call adds one line prefixed with local
                // time and creates the file if it is absent.
                writer.WriteLine(DateTime.Now.ToString("[yyyy-MM-dd HH:mm:ss] ") + str + "\n");
            }
        }

        /// <summary>
        /// Disposes the container made in InitializeComponent only on explicit disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
        }
    }
}
