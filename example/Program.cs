/*
 * Runs the uninstall custom action outside Windows Installer. With three arguments it only sets
 * the log file and the Manufacturer and ProductName properties. A fourth argument first writes
 * that folder as the Path value under HKLM SOFTWARE\Manufacturer\ProductName. The action's result
 * is then printed.
 */
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.IO;
using Microsoft.Win32;

namespace Diagnosis.CustomAction.UnInstall
{
    /// <summary>
    /// does Windows Installer's part: mono Example.exe Manufacturer ProductName LogFile [InstallFolder]
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: mono Example.exe <Manufacturer> <ProductName> <LogFile> [<InstallFolder>]");
                // Exit code 2 marks wrong usage, and a completed run returns 0.
                return 2;
            }
            if (args.Length > 3)
            {
                // as the product's install does
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\" + args[0] + "\\" + args[1]))
                {
                    key.SetValue("Path", Path.GetFullPath(args[3]));
                }
            }
            CustomActions.logFilePath = Path.GetFullPath(args[2]);
            Session session = new Session();
            session["Manufacturer"] = args[0];
            session["ProductName"] = args[1];
            Console.WriteLine(CustomActions.CustomAction1(session));
            return 0;
        }
    }
}
