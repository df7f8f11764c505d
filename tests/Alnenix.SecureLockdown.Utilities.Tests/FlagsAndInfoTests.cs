/*
 * Checks that the lockdown flags are read from the edition's option values, and that GetChromeInfo
 * finds Chrome through its App Paths registry entries. Each test starts from the registry state
 * that LockdownTestBase clears.
 */
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace Alnenix.SecureLockdown.Utilities.Tests
{
    /// <summary>
    /// Lockdown flags from the registry, and Chrome's version and path
    /// </summary>
    public class FlagsAndInfoTests : LockdownTestBase
    {
        /// <summary>
        /// Both the native and the Wow6432Node App Paths keys are written, so the lookup finds the
        /// path in either view.
        /// </summary>
        private static readonly string[] _appPathsKeys = new[] { @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe", @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe" };

        [Fact]
        public void FlagsAreReadFromTheOptions()
        {
            // After the base class clears the registry, no option is set and the flag reads false.
            Assert.False(ChromeFuncs.IsChromeKioskMode());

            // ResetDelay 5 with RestartChrome 1 is enough for reset-close while the lockdown is
            // on.
            SetOptions("KioskMode", 1, "NoCustomize", 1, "DeleteCache", 1, "ResetDelay", 5, "RestartChrome", 1);
            // EnableCrmLockdown sits under the edition key itself, not under ChromeLockdownOpts.
            SetValues(Registry.CurrentUser, "Software\\Alnenix\\" + Edition, "EnableCrmLockdown", 1);

            Assert.True(ChromeFuncs.IsChromeKioskMode());
            Assert.True(ChromeFuncs.IsNoChromeMenus());
            Assert.True(ChromeFuncs.IsChromeDeleteCache());
            Assert.True(ChromeFuncs.IsChromeLockdownEnabled());
            Assert.True(ChromeFuncs.IsChromeBrowserResetClose());

            // Reset-close needs the lockdown itself to be on
            SetValues(Registry.CurrentUser, "Software\\Alnenix\\" + Edition, "EnableCrmLockdown", 0);
            Assert.False(ChromeFuncs.IsChromeBrowserResetClose());
        }

        [Fact]
        public void ChromeInfoComesFromItsAppPathsEntry()
        {
            Assert.Equal("not installed", ChromeFuncs.GetChromeInfo());

            string exePath = typeof(ChromeFuncs).Assembly.Location;
            // The empty value name sets the key's default value, which holds the exe path.
            foreach (string key in _appPathsKeys)
                SetValues(Registry.LocalMachine, key, "", exePath);

            // With no parameter the file version of the exe at that path is returned, here that of
            // the assembly holding ChromeFuncs.
            Assert.Equal("1.0.0.0", ChromeFuncs.GetChromeInfo());
            Assert.Equal(exePath, ChromeFuncs.GetChromeInfo("ExePath"));
            Assert.Equal("invalid parameter", ChromeFuncs.GetChromeInfo("size"));

            foreach (string key in _appPathsKeys)
                SetValues(Registry.LocalMachine, key, "", Path.Combine(Path.GetTempPath(), "missing", "chrome.exe"));
            // The parameter name matches without regard to case, and a path to a file that does
            // not exist gives "not installed".
            Assert.Equal("not installed", ChromeFuncs.GetChromeInfo("exepath"));
        }
    }
}
