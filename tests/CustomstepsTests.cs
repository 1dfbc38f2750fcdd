/*
 * Runs the installer example twice in a child Mono process, with HOME set to a fresh temporary
 * folder. The first run checks three things: install writes the desktop shortcut, install deletes
 * the installer file, and uninstall undoes the shortcut. The second run checks that
 * CreateDesktopShortcut reports False when there is no Desktop folder.
 */
using System.IO;
using Xunit;

namespace Tests
{
    // Customsteps as the setup runs it, through the example that does the installer's part.
    public class CustomstepsTests
    {
        [Fact]
        public void InstallMakesTheShortcutAndCleansUpAndUninstallRemovesIt()
        {
            string root = Path.Combine(Path.GetTempPath(), "setup-" + System.Guid.NewGuid().ToString("N"));
            string target = Path.Combine(root, "app");
            string desktop = Path.Combine(root, "Desktop");
            Directory.CreateDirectory(target);
            Directory.CreateDirectory(desktop);
            // An empty file under this name; after the run it must be gone.
            File.WriteAllText(Path.Combine(target, "vspax_7.0.sfx.exe"), "");

            string output = Run(target, root);

            Assert.Contains("FenreniaVcom.lnk holds:", output);
            // The example passes the folder with a trailing backslash, so the shortcut target
            // shows two backslashes: \tmp\setup-…\app\ followed by \FenreniaVcom_Console.exe.
            Assert.Contains(@"\app\\FenreniaVcom_Console.exe", output);
            Assert.False(File.Exists(Path.Combine(target, "vspax_7.0.sfx.exe")));
            Assert.False(File.Exists(Path.Combine(desktop, "FenreniaVcom.lnk")));
            Assert.Contains("Uninstall!", File.ReadAllText(Path.Combine(target, "log.txt")));
            Assert.Contains("CreateDesktopShortcut: True", output);
            Assert.Contains("FenreniaVcom_Console.exe", File.ReadAllText(Path.Combine(desktop, "云虚拟串口.lnk")));

            Directory.Delete(desktop, true);
            Assert.Contains("CreateDesktopShortcut: False", Run(Path.Combine(root, "new"), root));
            Directory.Delete(root, true);
        }

        static string Run(string target, string home)
        {
            // Mono finds the desktop folder under HOME, so HOME=root puts the shortcuts in
            // root/Desktop. The example runs from the service's build folder, where Examples.exe
            // sits.
            var example = Build.Start("mono", "Examples.exe installer " + target, Build.Folder("WindowsService1"), "HOME=" + home);
            string output = example.StandardOutput.ReadToEnd();
            example.WaitForExit();
            return output;
        }
    }
}
