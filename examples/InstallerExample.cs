using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using Library;

namespace Examples
{
    // Does the setup's part for Customsteps: installer TARGET_FOLDER
    static class InstallerExample
    {
        public static void Run(string[] args)
        {
            // The setup makes the target folder and puts the program's files there before its custom step.
            Directory.CreateDirectory(args[0]);
            // The setup passes Windows paths that end with a backslash; /target has a "/" after it.
            string folder = Path.GetFullPath(args[0]).Replace('/', '\\').TrimEnd('\\') + @"\";
            Customsteps steps = new SetupCustomsteps();
            // Set as the setup's /targetdir= and /target= would set them: Mono's InstallContext
            // keeps the "/" in a parameter's name and lowercases its value.
            steps.Context = new InstallContext();
            steps.Context.Parameters["targetdir"] = folder;
            steps.Context.Parameters["target"] = folder + "/";
            steps.Install(new Hashtable());
            string shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "FenreniaVcom.lnk");
            Console.WriteLine("Install done; " + shortcut + (File.Exists(shortcut) ? " holds:\n" + File.ReadAllText(shortcut) : " is missing"));
            steps.Uninstall(null);
            Console.WriteLine("Uninstall done");
            Console.WriteLine("CreateDesktopShortcut: " + steps.CreateDesktopShortcut("FenreniaVcom_Console.exe", folder));
        }

        // Mono's Installer.Install is empty; .NET Framework's runs the steps around the install,
        // as this does, so that OnAfterInstall runs.
        class SetupCustomsteps : Customsteps
        {
            public override void Install(IDictionary stateSaver)
            {
                OnBeforeInstall(stateSaver);
                base.Install(stateSaver);
                OnAfterInstall(stateSaver);
            }
        }
    }
}
