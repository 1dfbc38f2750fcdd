/*
 * Shared test helpers. Build finds sibling build folders and starts Mono processes. Service copies
 * the service's build into a temporary folder, writes its port list, and runs it under
 * mono-service until its first runtime file appears. SerialApp opens a virtual port's link as a
 * raw serial line, and Net talks to a port's TCP side. These processes, files and ports are
 * shared, so the assembly turns off xUnit's parallel runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    static class Build
    {
        // The build folder of a project beside this one, in the configuration these tests were built in.
        public static string Folder(string project)
        {
            // Mono's base folder ends in '/', which is trimmed so the name is not empty. For
            // …/Tests/bin/Debug/net48/ the folder is net48 and its parent gives Debug. Four levels
            // up leads beside Tests, so Folder("WindowsService1") gives
            // …/WindowsService1/bin/Debug/net48.
            DirectoryInfo net48 = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/'));
            return Path.GetFullPath(Path.Combine(net48.FullName, "../../../..", project, "bin", net48.Parent.Name, "net48"));
        }

        public static int FreePort()
        {
            // Port 0 lets the system choose a port. The listener is stopped at once so the caller
            // can bind that port itself.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static void WaitFor(Func<bool> condition, string what, int milliseconds = 5000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                // Once the time is up the assertion throws, so a condition that never holds fails
                // the test instead of hanging it. The condition is checked about every 50 ms.
                Assert.True(watch.ElapsedMilliseconds < milliseconds, "timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }

        public static Process Start(string file, string arguments, string folder, params string[] environment)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, arguments)
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            // Turns on Mono's path mapping, so Windows-style paths and file names in another case
            // still find their files.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            foreach (string pair in environment)
            {
                // Each pair splits at its first '=', so a value may itself contain '='. A pair
                // replaces any inherited variable of that name.
                info.EnvironmentVariables[pair.Split('=')[0]] = pair.Substring(pair.IndexOf('=') + 1);
            }
            return Process.Start(info);
        }
    }

    // The service as users start it: mono-service in a copy of its build folder, with COM_Info/VSPort_ini.XML.
    sealed class Service : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "vcom-" + Guid.NewGuid().ToString("N"));
        public readonly Process Process;

        public Service(string ports, params string[] environment)
        {
            string build = Build.Folder("WindowsService1");
            Directory.CreateDirectory(Path.Combine(Dir, "COM_Info"));
            foreach (string file in Directory.GetFiles(build))
            {
                File.Copy(file, Path.Combine(Dir, Path.GetFileName(file)));
            }
            File.WriteAllText(Info("VSPort_ini.XML"), "<?xml version=\"1.0\" encoding=\"utf-8\"?><VSPort_Library>" + ports + "</VSPort_Library>");
            // --no-daemon keeps mono-service in the foreground, so Process is the service itself.
            // The lock file sits in Dir, so each Service has its own.
            Process = Build.Start("mono-service", "--no-daemon -l:" + Path.Combine(Dir, "service.lock") + " WindowsService1.exe", Dir, environment);
            // Clear_Cnt.XML appearing is taken as the sign that the service has started; the wait
            // allows up to 20 seconds.
            Build.WaitFor(() => File.Exists(Info("Clear_Cnt.XML")), "the service to start", 20000);
        }

        public static string Tcps(string name, int port) =>
            $"<{name}><Work_Mode>TCPS</Work_Mode><Remark_Name>{name}</Remark_Name><SimBaudRate>0</SimBaudRate><SynBaudRate>0</SynBaudRate><LocalIP>127.0.0.1</LocalIP><LocalPort>{port}</LocalPort><IF_KeepAlive>1</IF_KeepAlive></{name}>";

        public string Info(string file) => Path.Combine(Dir, "COM_Info", file);

        // One field of a port's runtime file, or null while the file is missing or being rewritten.
        public string Field(string port, string field)
        {
            try
            {
                // For port "COM3" this reads COM_Info/FENRENIA_VCOM3.XML. A parse error on a
                // half-written file lands in the catch and gives null.
                return XDocument.Parse(File.ReadAllText(Info("FENRENIA_V" + port + ".XML"))).Root.Element(field)?.Value;
            }
            catch (Exception)
            {
                return null;
            }
        }

        // Runs the XMLParsing example from the service's folder, as the console side would.
        public string Console(string arguments)
        {
            // Both the program and the working folder are Dir's copy, so the example works on this
            // service's files.
            Process example = Build.Start("mono", "Examples.exe xml " + arguments, Dir);
            string output = example.StandardOutput.ReadToEnd();
            example.WaitForExit();
            // Gives the service 700 ms to act on the saved file before the test looks at the
            // result.
            Thread.Sleep(700);
            return output;
        }

        public void Dispose()
        {
            // The service must be gone before its folder is deleted.
            if (!Process.HasExited)
            {
                Process.Kill();
            }
            Process.WaitForExit();
            Directory.Delete(Dir, true);
        }
    }

    // An application that opens a virtual port as a raw serial line at 9600 baud, 8N1.
    sealed class SerialApp : IDisposable
    {
        [DllImport("libc")] static extern int open(string path, int flags);
        [DllImport("libc")] static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] static extern int tcsetattr(int fd, int action, byte[] termios);
        [DllImport("libc")] static extern void cfmakeraw(byte[] termios);
        [DllImport("libc")] static extern int cfsetspeed(byte[] termios, uint speed);
        [DllImport("libc")] static extern IntPtr read(int fd, byte[] buf, IntPtr count);
        [DllImport("libc")] static extern IntPtr write(int fd, byte[] buf, IntPtr count);
        [DllImport("libc")] static extern int close(int fd);

        readonly int fd;

        public SerialApp(string path)
        {
            Build.WaitFor(() => File.Exists(path), path);
            // The open is nonblocking, so Read can poll without waiting. O_NOCTTY keeps the port
            // from becoming the test's controlling terminal.
            fd = open(path, 0x2 | 0x100 | 0x800); // O_RDWR | O_NOCTTY | O_NONBLOCK
            Assert.True(fd >= 0, "cannot open " + path);
            byte[] termios = new byte[64];
            tcgetattr(fd, termios);
            // Raw mode turns off echo and line editing, so bytes pass unchanged both ways.
            cfmakeraw(termios);
            cfsetspeed(termios, 13); // B9600
            // Action 0 is TCSANOW, so the settings apply at once.
            tcsetattr(fd, 0, termios);
        }

        public void Write(string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            write(fd, bytes, (IntPtr)bytes.Length);
        }

        // What arrives first, or an empty string when nothing comes within the given time.
        public string Read(int milliseconds = 1500)
        {
            StringBuilder text = new StringBuilder();
            byte[] buff = new byte[1024];
            // Polls every 20 ms and stops at the first empty read after data has arrived, so it
            // returns one burst. For example, "hello" arriving in one piece comes back about 20 ms
            // later, not after the whole wait.
            for (Stopwatch watch = Stopwatch.StartNew(); watch.ElapsedMilliseconds < milliseconds; Thread.Sleep(20))
            {
                int n = (int)read(fd, buff, (IntPtr)buff.Length);
                if (n > 0)
                {
                    text.Append(Encoding.ASCII.GetString(buff, 0, n));
                }
                else if (text.Length > 0)
                {
                    break;
                }
            }
            return text.ToString();
        }

        public void Dispose() => close(fd);
    }

    static class Net
    {
        // A client of a port's TCP server, once the port listens.
        public static Socket Connect(int port)
        {
            Socket client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Retries every 50 ms, for up to 5 s, while the port's server is not yet listening.
            Build.WaitFor(() =>
            {
                try
                {
                    client.Connect(IPAddress.Loopback, port);
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            }, "port " + port + " to listen");
            return client;
        }

        public static string Read(Socket socket, int milliseconds = 1500)
        {
            // One Receive returns what arrives first, up to 1024 bytes. A timeout throws
            // SocketException and gives "". A closed connection receives 0 bytes and also gives
            // "".
            socket.ReceiveTimeout = milliseconds;
            byte[] buff = new byte[1024];
            try
            {
                return Encoding.ASCII.GetString(buff, 0, socket.Receive(buff));
            }
            catch (SocketException)
            {
                return "";
            }
        }

        public static void Send(Socket socket, string text) => socket.Send(Encoding.ASCII.GetBytes(text));
    }
}
