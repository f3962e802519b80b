using System;
using Microsoft.Win32;
using Xunit;

namespace Program.Tests
{
    public class KioskModeTests
    {
        const string Policies = "Software\\Microsoft\\Windows\\CurrentVersion\\Policies";
        static readonly string[] SystemValues = { "DisableLockWorkstation", "HideFastUserSwitching", "DisableChangePassword", "DisableTaskMgr" };
        static readonly string[] ExplorerValues = { "NoDesktop", "NoLogoff" };

        public KioskModeTests()
        {
            // Windows always has the Policies key; a fresh Mono registry doesn't.
            Registry.CurrentUser.DeleteSubKeyTree(Policies, false);
            Registry.CurrentUser.CreateSubKey(Policies).Dispose();
        }

        // Mono caches registry keys per AppDomain, so each read happens in a fresh one to see what the program wrote.
        static object Value(string key, string name)
        {
            var domain = AppDomain.CreateDomain("registry", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory });
            try
            {
                domain.SetData("path", "HKEY_CURRENT_USER\\" + Policies + "\\" + key + "|" + name);
                domain.DoCallBack(ReadValue);
                return domain.GetData("value");
            }
            finally { AppDomain.Unload(domain); }
        }

        static void ReadValue()
        {
            var path = ((string)AppDomain.CurrentDomain.GetData("path")).Split('|');
            AppDomain.CurrentDomain.SetData("value", Registry.GetValue(path[0], path[1], null));
        }

        [Fact]
        public void NoArgumentsPrintsUsageAndChangesNothing()
        {
            var output = MonoProcess.Run("KioskMode.exe");

            Assert.Contains("KioskMode valid arguments: -m:[install || remove]", output);
            Assert.Null(Value("System", "DisableTaskMgr"));
        }

        [Fact]
        public void InstallSetsPoliciesAndRemoveDeletesThemRepeatably()
        {
            Registry.CurrentUser.CreateSubKey(Policies + "\\Explorer").Dispose();

            Assert.Contains("KioskMode set to install", MonoProcess.Run("KioskMode.exe", "-m:install"));
            foreach (var name in SystemValues)
                Assert.Equal(1, Value("System", name));
            foreach (var name in ExplorerValues)
                Assert.Equal(1, Value("Explorer", name));

            MonoProcess.Run("KioskMode.exe", "-m:remove");
            var again = MonoProcess.Run("KioskMode.exe", "-m:remove");

            Assert.DoesNotContain("Exception", again);
            foreach (var name in SystemValues)
                Assert.Null(Value("System", name));
            foreach (var name in ExplorerValues)
                Assert.Null(Value("Explorer", name));
        }

        [Fact]
        public void ModeIsReadWithoutRegardToCaseAndUninstallRemoves()
        {
            MonoProcess.Run("KioskMode.exe", "-m:Install");
            Assert.Equal(1, Value("System", "DisableTaskMgr"));

            MonoProcess.Run("KioskMode.exe", "-m:uninstall");
            Assert.Null(Value("System", "DisableTaskMgr"));
        }

        [Fact]
        public void InstallLeavesAMissingExplorerKeyAlone()
        {
            MonoProcess.Run("KioskMode.exe", "-m:install");

            Assert.Equal(1, Value("System", "DisableTaskMgr"));
            Assert.Null(Registry.CurrentUser.OpenSubKey(Policies + "\\Explorer"));
        }
    }
}
