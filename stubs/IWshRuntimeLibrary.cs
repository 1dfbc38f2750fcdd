// Stand-in for WshShell, the Windows Script Host COM class that makes shell shortcuts and exists
// only on Windows. A shortcut here is a plain text file at the shortcut's path holding its target,
// arguments, working folder, icon, description and window style, one to a line.
using System.IO;

namespace IWshRuntimeLibrary
{
    public class WshShell
    {
        public object CreateShortcut(string PathLink)
        {
            return new WshShortcut(PathLink);
        }
    }

    class WshShortcut : IWshShortcut
    {
        public WshShortcut(string fullName)
        {
            FullName = fullName;
        }

        public string FullName { get; }
        public string Arguments { get; set; }
        public string Description { get; set; }
        public string IconLocation { get; set; }
        public string TargetPath { get; set; }
        public int WindowStyle { get; set; }
        public string WorkingDirectory { get; set; }

        // The interface's vtable gaps: nothing here calls them.
        void IWshShortcut._VtblGap1_2() { }
        void IWshShortcut._VtblGap2_1() { }
        void IWshShortcut._VtblGap3_1() { }

        public void Save()
        {
            File.WriteAllLines(FullName, new[] { TargetPath, Arguments, WorkingDirectory, IconLocation, Description, WindowStyle.ToString() });
        }
    }
}
