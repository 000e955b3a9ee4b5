/*
 * Tests the uninstall custom action against a real folder tree in a temporary directory and a key
 * under HKLM SOFTWARE. The constructor sets the session properties and the log path. Each test
 * builds the tree, may register its Path, runs CustomAction1 and checks the folder and the log,
 * and Dispose removes the key and the directory.
 */
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace Diagnosis.CustomAction.UnInstall
{
    public class CustomActionsTests : IDisposable
    {
        private const string Manufacturer = "CustomActionsTests";
        /// <summary>
        /// xUnit constructs the class once per test, so each test gets a fresh name and the two
        /// tests' keys stay apart under the shared Manufacturer key.
        /// </summary>
        private readonly string ProductName = Guid.NewGuid().ToString("N");
        private readonly string tempDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly Session session = new Session();

        public CustomActionsTests()
        {
            session["Manufacturer"] = Manufacturer;
            session["ProductName"] = ProductName;
            CustomActions.logFilePath = Path.Combine(tempDir, "log", "InstallerLog.txt");
        }

        public void Dispose()
        {
            // Passing false lets cleanup succeed when the key was never created, as in the test
            // without a registry key.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\" + Manufacturer, false);
            Directory.Delete(tempDir, true);
        }

        private string MakeInstallFolder()
        {
            string folder = Path.Combine(tempDir, "app");
            Directory.CreateDirectory(Path.Combine(folder, "bin", "plugins"));
            Directory.CreateDirectory(Path.Combine(folder, "empty"));
            File.WriteAllText(Path.Combine(folder, "pver"), "2.1.0");
            File.WriteAllText(Path.Combine(folder, "pver.xtool"), "1.0.0");
            File.WriteAllText(Path.Combine(folder, "app.exe"), "app");
            File.WriteAllText(Path.Combine(folder, "bin", "plugins", "plugin.dll"), "plugin");
            return folder;
        }

        [Fact]
        public void CustomAction1_DeletesAllButVersionFilesAndBacksUpPver()
        {
            string folder = MakeInstallFolder();
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\" + Manufacturer + "\\" + ProductName))
            {
                key.SetValue("Path", folder);
            }

            Assert.Equal(ActionResult.Success, CustomActions.CustomAction1(session));

            // Only the two version files may remain at the top level, so the bin and empty folders
            // must be gone too. Ordinal ordering fixes the expected order.
            Assert.Equal(new[] { "pver", "pver.xtool" }, Directory.GetFileSystemEntries(folder).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            // pver.xtool now holds pver's contents, 2.1.0 instead of its original 1.0.0.
            Assert.Equal("2.1.0", File.ReadAllText(Path.Combine(folder, "pver.xtool")));
            string[] log = File.ReadAllLines(CustomActions.logFilePath);
            Assert.Contains(log, l => l.StartsWith("UnInstall Completed "));
            Assert.Contains(log, l => l.EndsWith(Path.Combine(folder, "app.exe")));
            Assert.Contains("Installpath:" + folder, log);
            // Here the log must have a line that is exactly Error:, with nothing after the prefix,
            // unlike the failing case below.
            Assert.Contains("Error:", log);
        }

        [Fact]
        public void CustomAction1_WithoutRegistryKey_LogsErrorAndDeletesNothing()
        {
            string folder = MakeInstallFolder();

            Assert.Equal(ActionResult.Success, CustomActions.CustomAction1(session));

            // Seven entries means nothing was removed: the bin, bin/plugins and empty folders plus
            // four files.
            Assert.Equal(7, Directory.GetFileSystemEntries(folder, "*", SearchOption.AllDirectories).Length);
            string error = File.ReadAllLines(CustomActions.logFilePath).Single(l => l.StartsWith("Error:"));
            Assert.True(error.Length > "Error:".Length);
        }
    }
}
