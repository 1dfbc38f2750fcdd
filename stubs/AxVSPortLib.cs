// Stand-in for AxVSPortLib, the virtual-serial-port ActiveX control (a Windows device driver that
// these machines don't have). Each port is a Linux pseudo-terminal: CreatePort opens a pty pair and
// links <service folder>/<port name> to its slave, so any program can open that link as a serial
// port. Only the members that the service calls are here; bytes are not paced to the baud rate.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace AxVSPortLib
{
    public class _IVSPortAxEvents_OnRxCharEvent
    {
        public int count;
        public _IVSPortAxEvents_OnRxCharEvent(int count) { this.count = count; }
    }

    public class _IVSPortAxEvents_OnLineControlEvent
    {
        public int wordLength;
        public int stopBits;
        public int parity;
        public _IVSPortAxEvents_OnLineControlEvent(int wordLength, int stopBits, int parity)
        {
            this.wordLength = wordLength;
            this.stopBits = stopBits;
            this.parity = parity;
        }
    }

    public class _IVSPortAxEvents_OnOpenCloseEvent
    {
        public bool opened;
        public _IVSPortAxEvents_OnOpenCloseEvent(bool opened) { this.opened = opened; }
    }

    public class _IVSPortAxEvents_OnBaudRateEvent
    {
        public int baudrate;
        public _IVSPortAxEvents_OnBaudRateEvent(int baudrate) { this.baudrate = baudrate; }
    }

    public delegate void _IVSPortAxEvents_OnRxCharEventHandler(object sender, _IVSPortAxEvents_OnRxCharEvent e);
    public delegate void _IVSPortAxEvents_OnLineControlEventHandler(object sender, _IVSPortAxEvents_OnLineControlEvent e);
    public delegate void _IVSPortAxEvents_OnOpenCloseEventHandler(object sender, _IVSPortAxEvents_OnOpenCloseEvent e);
    public delegate void _IVSPortAxEvents_OnBaudRateEventHandler(object sender, _IVSPortAxEvents_OnBaudRateEvent e);

    /// <summary>
    /// The wrappers that the Windows Forms ActiveX importer generates derive from AxHost and host a
    /// real control. This one derives from plain Control and hosts no control; it does all its work
    /// itself on a Linux pseudo-terminal.
    /// </summary>
    public class AxVSPortAx : Control, ISupportInitialize
    {
        [StructLayout(LayoutKind.Sequential)]
        struct PollFd { public int fd; public short events; public short revents; }

        [DllImport("libc")] static extern int openpty(out int master, out int slave, IntPtr name, IntPtr termp, IntPtr winp);
        [DllImport("libc")] static extern IntPtr ptsname(int fd);
        [DllImport("libc")] static extern int close(int fd);
        [DllImport("libc")] static extern IntPtr read(int fd, byte[] buf, IntPtr count);
        [DllImport("libc")] static extern IntPtr write(int fd, byte[] buf, IntPtr count);
        [DllImport("libc")] static extern int poll(ref PollFd fds, UIntPtr nfds, int timeout);
        [DllImport("libc")] static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] static extern uint cfgetospeed(byte[] termios);
        [DllImport("libc")] static extern int symlink(string target, string linkpath);
        [DllImport("libc")] static extern int unlink(string path);

        const short POLLIN = 0x1, POLLHUP = 0x10;
        // c_cflag bits of Linux termios (the same on x86_64 and arm64).
        const uint CSIZE = 0x30, CSTOPB = 0x40, PARENB = 0x100, PARODD = 0x200, CMSPAR = 0x40000000;
        // Baud rates by speed_t code: B0 to B38400, then B57600 to B4000000 (0x1001 to 0x100F).
        static readonly int[] Bauds = { 0, 50, 75, 110, 134, 150, 200, 300, 600, 1200, 1800, 2400, 4800, 9600, 19200, 38400 };
        static readonly int[] HighBauds = { 0, 57600, 115200, 230400, 460800, 500000, 576000, 921600, 1000000, 1152000, 1500000, 2000000, 2500000, 3000000, 3500000, 4000000 };

        int master = -1;
        string linkPath;
        Thread pump;
        volatile bool running;
        readonly List<byte> received = new List<byte>();

        public event _IVSPortAxEvents_OnRxCharEventHandler OnRxChar;
        public event _IVSPortAxEvents_OnLineControlEventHandler OnLineControl;
        public event _IVSPortAxEvents_OnOpenCloseEventHandler OnOpenClose;
        public event _IVSPortAxEvents_OnBaudRateEventHandler OnBaudRate;

        public bool DeleteOnExit { get; set; }

        public bool StrictBaudrate { get; private set; }

        public void BeginInit() { }

        public void EndInit() { }

        public void SetStrictBaudrate(bool strict) { StrictBaudrate = strict; }

        public bool CreatePort(string name)
        {
            if (openpty(out master, out int slave, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) != 0)
            {
                return false;
            }
            string slavePath = Marshal.PtrToStringAnsi(ptsname(master));
            close(slave);
            linkPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
            unlink(linkPath);
            if (symlink(slavePath, linkPath) != 0)
            {
                close(master);
                return false;
            }
            running = true;
            pump = new Thread(Pump) { IsBackground = true };
            pump.Start();
            return true;
        }

        // This stand-in holds no port made by another process.
        public bool Attach(string name) { return false; }

        public object ReadArray(int count)
        {
            lock (received)
            {
                count = Math.Min(count, received.Count);
                byte[] data = received.GetRange(0, count).ToArray();
                received.RemoveRange(0, count);
                return data;
            }
        }

        public void WriteArray(object data)
        {
            byte[] rest = (byte[])data;
            while (rest.Length > 0)
            {
                int n = (int)write(master, rest, (IntPtr)rest.Length);
                if (n <= 0)
                {
                    return;
                }
                rest = rest.Skip(n).ToArray();
            }
        }

        public void Delete()
        {
            running = false;
            pump?.Join(1000);
            close(master);
            unlink(linkPath);
        }

        // Reads what the application writes to the port, and tells when it opens or closes the
        // port (POLLHUP while nobody holds the slave open) or changes its line settings.
        void Pump()
        {
            byte[] buff = new byte[4096];
            byte[] termios = new byte[64];
            bool opened = false;
            int baudrate = -1;
            uint line = uint.MaxValue;
            while (running)
            {
                PollFd pfd = new PollFd { fd = master, events = POLLIN };
                poll(ref pfd, (UIntPtr)1, 50);
                bool open = (pfd.revents & POLLHUP) == 0;
                if (open && !opened)
                {
                    opened = true;
                    OnOpenClose?.Invoke(this, new _IVSPortAxEvents_OnOpenCloseEvent(true));
                }
                if ((pfd.revents & POLLIN) != 0)
                {
                    int n = (int)read(master, buff, (IntPtr)buff.Length);
                    if (n > 0)
                    {
                        lock (received)
                        {
                            received.AddRange(new ArraySegment<byte>(buff, 0, n));
                        }
                        OnRxChar?.Invoke(this, new _IVSPortAxEvents_OnRxCharEvent(n));
                    }
                }
                if (!open)
                {
                    if (opened)
                    {
                        opened = false;
                        baudrate = -1;
                        line = uint.MaxValue;
                        OnOpenClose?.Invoke(this, new _IVSPortAxEvents_OnOpenCloseEvent(false));
                    }
                    Thread.Sleep(50);
                    continue;
                }
                if (tcgetattr(master, termios) != 0)
                {
                    continue;
                }
                uint speed = cfgetospeed(termios);
                int baud = speed < 16 ? Bauds[speed] : HighBauds[speed & 0xF];
                if (baud != baudrate)
                {
                    baudrate = baud;
                    OnBaudRate?.Invoke(this, new _IVSPortAxEvents_OnBaudRateEvent(baud));
                }
                uint cflag = BitConverter.ToUInt32(termios, 8) & (CSIZE | CSTOPB | PARENB | PARODD | CMSPAR);
                if (cflag != line)
                {
                    line = cflag;
                    int wordLength = 5 + (int)((cflag & CSIZE) >> 4);
                    // Two stop bits with five data bits are one and a half on a real line.
                    int stopBits = (cflag & CSTOPB) == 0 ? 0 : wordLength == 5 ? 1 : 2;
                    int parity = (cflag & PARENB) == 0 ? 0
                        : (cflag & CMSPAR) != 0 ? ((cflag & PARODD) != 0 ? 3 : 4)
                        : (cflag & PARODD) != 0 ? 1 : 2;
                    OnLineControl?.Invoke(this, new _IVSPortAxEvents_OnLineControlEvent(wordLength, stopBits, parity));
                }
            }
        }
    }
}
