/*
 * Runs as a Windows Installer custom action at removal time: it reads the product's install folder
 * from the registry and empties it. The folder and a file named pver are kept, and pver is also
 * copied to pver.xtool. CustomAction1 chooses the registry path from the processor address width
 * that WMI reports, then hands the folder to UnInstall, which recurses through RemoveSubDirectory.
 * Each deletion is logged through WriteLog, and a summary block is appended to the same fixed log
 * file. Failures inside the main try go into that summary and the action still returns Success.
 */
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.IO;
using Microsoft.Win32;
using System.Text;
using System.Management;

namespace Diagnosis.CustomAction.UnInstall
{
    public class CustomActions
    {
        public static string Installpath = string.Empty;
        /// <summary>
        /// Fixed log location shared by CustomAction1 and every WriteLog call made from UnInstall.
        /// </summary>
        public static string logFilePath = @"C:\DiagnosisAppSolution\InstallerLog.txt";

        [CustomAction]
        public static ActionResult CustomAction1(Session session)
        {
            // Manufacturer and ProductName build the key SOFTWARE\<Manufacturer>\<ProductName>,
            // with Wow6432Node inserted when the width is "64".
            var Manufacturer = session["Manufacturer"];
            var ProductName = session["ProductName"];
            var isx64 = Distinguish64or32System();

            var root = Registry.LocalMachine;
            RegistryKey rootReg;
            // An empty result from Distinguish64or32System, meaning the query failed, falls
            // through to the non-Wow6432Node path.
            if (isx64 == "64")
            {
                //x64 OS and x86 program registry must be "Wow6432Node"
                rootReg = root.OpenSubKey(@"SOFTWARE\Wow6432Node\" + Manufacturer + "\\" + ProductName);
            }
            else
            {
                rootReg = root.OpenSubKey(@"SOFTWARE\" + Manufacturer + "\\" + ProductName);
            }

            string InstallPath = string.Empty;


            string errorMsg=string.Empty;
            bool isLog = true;
            try
            {
                // The folder and file are created first so the later appends have a target.
                if (isLog)
                {
                    string folderPath = Path.GetDirectoryName(logFilePath);
                    if (!Directory.Exists(folderPath))
                    {
                        Directory.CreateDirectory(folderPath);
                    }
                    if (!File.Exists(logFilePath))
                    {
                        File.Create(logFilePath).Close();
                    }
                }

                // If the key was not found (rootReg null) or has no Path value, this throws. The
                // catch records the message and no deletion happens.
                InstallPath = rootReg.GetValue("Path").ToString();
                // Trailing separators are trimmed, so "D:\App\" becomes "D:\App".
                InstallPath = InstallPath.TrimEnd('\\');
                Installpath = InstallPath;
                DirectoryInfo rootDir = new DirectoryInfo(InstallPath);
                // A missing folder skips deletion, and only the summary block is written.
                if (rootDir.Exists)
                {
                    string nowTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    if (isLog)
                    {
                        File.AppendAllLines(logFilePath, new string[] { "UnInstall start "+nowTime });
                    }
                    // Passing true keeps the root folder and the pver files instead of deleting
                    // the whole tree.
                    UnInstall(rootDir,true);
                    if (isLog)
                    {
                        File.AppendAllLines(logFilePath, new string[] { "UnInstall Completed " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") });
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message is kept, and it appears on the Error line of the summary.
                errorMsg = ex.Message;
            }

            if (isLog)
            {
                // Errors while writing the summary are swallowed, so they cannot change the
                // returned result.
                try
                {
                    //write log file
                    using (StreamWriter sw = new StreamWriter(logFilePath, append: true, encoding: Encoding.UTF8))
                    {
                        string nowTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        sw.WriteLine(nowTime);
                        sw.WriteLine("Manufacturer:" + Manufacturer);
                        sw.WriteLine("ProductName:" + ProductName);
                        sw.WriteLine("Installpath:" + InstallPath);
                        sw.WriteLine("Error:" + errorMsg);
                        sw.WriteLine("Systembit:" + isx64);
                        sw.WriteLine();
                        sw.WriteLine();
                        sw.Flush();
                        sw.Close();
                    }
                }
                catch { }
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Creates the folder and file on demand, then appends one UTF-8 line. Failures are not
        /// caught here, so an error aborts UnInstall and reaches CustomAction1's catch.
        /// </summary>
        private static void WriteLog(string log, string logFilePath)
        {
            string folderPath = Path.GetDirectoryName(logFilePath);
            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }
            if (!File.Exists(logFilePath))
            {
                File.Create(logFilePath).Close();
            }
            File.AppendAllLines(logFilePath, new string[] { log }, Encoding.UTF8);
        }

        /// <summary>
        /// delete sub directory
        /// </summary>
        private static void RemoveSubDirectory(DirectoryInfo uper)
        {
            // Files go first, then each subfolder is emptied recursively before its Delete, which
            // needs it empty. The folder passed in is not deleted here; the caller does that.
            foreach (FileInfo f in uper.GetFiles())
            {
                f.Delete();
            }
            foreach (DirectoryInfo d in uper.GetDirectories())
            {
                // This check only avoids a needless recursion, since an empty folder can be
                // deleted directly.
                if (d.GetFiles().Length != 0 || d.GetDirectories().Length != 0)
                {
                    RemoveSubDirectory(d);
                }
                d.Delete();
            }
        }


        /// <summary>
        /// get OS bitness
        /// </summary>
        private static string Distinguish64or32System()
        {
            try
            {
                // Returns the AddressWidth of the last processor enumerated, e.g. "64". It returns
                // an empty string when WMI returns no rows or throws.
                string s = string.Empty;
                System.Management.ConnectionOptions options = new System.Management.ConnectionOptions();
                ManagementScope ms = new ManagementScope("//localhost", options);
                ObjectQuery objQuery = new ObjectQuery("select AddressWidth from Win32_Processor");
                ManagementObjectSearcher objSearcher = new ManagementObjectSearcher(ms, objQuery);
                foreach (ManagementObject processor in objSearcher.Get())
                {
                    s = processor["AddressWidth"].ToString();
                }
                return s;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// With saveActiveInfo true, every top-level file except pver and pver.xtool is deleted and
        /// every subfolder is removed, but the root stays. With false, the root and everything
        /// under it are deleted.
        /// </summary>
        private static void UnInstall(DirectoryInfo root, bool saveActiveInfo)
        {
            try
            {
                if (saveActiveInfo)
                {
                    foreach (FileInfo f in root.GetFiles())
                    {
                        // Names are matched exactly. pver.xtool is skipped in this loop, and when
                        // pver is reached, any existing pver.xtool is deleted and recreated as a
                        // fresh copy of pver.
                        if (Path.GetFileName(f.FullName) != "pver" && Path.GetFileName(f.FullName) != "pver.xtool")
                        {
                            f.Delete();
                            WriteLog("删除文件：" + f.FullName, logFilePath);
                        }else if (Path.GetFileName(f.FullName)=="pver")
                        {
                            string newPath = f.FullName + ".xtool";
                            if (File.Exists(newPath))
                            {
                                File.Delete(newPath);
                                WriteLog("删除旧文件：" + newPath, logFilePath);
                            }
                            File.Copy(f.FullName, newPath,true);
                            WriteLog("文件重命名：" + newPath, logFilePath);

                        }
                    }

                    // Subfolders are removed whatever their names or contents.
                    foreach (DirectoryInfo d in root.GetDirectories())
                    {
                        if (d.GetFiles().Length != 0 || d.GetDirectories().Length != 0)
                        {
                            RemoveSubDirectory(d);
                        }
                        d.Delete();
                    }
                }
                else
                {
                    RemoveSubDirectory(root);
                    root.Delete();
                }
            }
            catch (Exception ex)
            {
                // The rethrow sends the failure to CustomAction1, whose catch logs the message.
                throw ex;
            }
        }
    }
}
