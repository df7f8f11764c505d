using System;
using System.IO;
using System.Linq;
using Alnenix.LGP;
using Microsoft.Win32;
using Xunit;

// The tests share the registry, the policy folder and the user's folders: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Alnenix.SecureLockdown.Utilities.Tests
{
    /// <summary>
    /// Records the edition as the installer does, and clears before and after each test what the tests write:
    /// the edition's settings, Chrome's registry keys and folders, and both Registry.pol files.
    /// </summary>
    public abstract class LockdownTestBase : IDisposable
    {
        protected const string Edition = "SecureLockdown_Test";
        protected const string OptsKey = "Software\\Alnenix\\" + Edition + "\\ChromeLockdownOpts";
        protected const string ChromePolicyKey = "SOFTWARE\\Policies\\Google\\Chrome";
        protected const string ForcelistKey = ChromePolicyKey + "\\ExtensionInstallForcelist";
        protected const string WindowsVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        protected const string ZonesKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings\Zones\3";
        protected static readonly string ChromeDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Chrome");
        protected static readonly string UserDataPath = Path.Combine(ChromeDataPath, "User Data");
        private static readonly string _downloadsParent = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Alnenix");

        protected LockdownTestBase()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Alnenix"))
                key.SetValue("Edition", Edition);
            clear();
        }

        public void Dispose()
        {
            clear();
        }

        private static void clear()
        {
            foreach (string key in new[] { "Software\\Alnenix", "Software\\Google", ZonesKey })
                Registry.CurrentUser.DeleteSubKeyTree(key, false);
            foreach (string key in new[] { WindowsVersionKey, @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe", @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe" })
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            foreach (GroupPolicySection section in new[] { GroupPolicySection.User, GroupPolicySection.Machine })
                File.Delete(PolPath(section));
            foreach (string folder in new[] { ChromeDataPath, _downloadsParent })
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }

        /// <summary>
        /// Sets name/value pairs on a registry key: int as DWORD, string as REG_SZ
        /// </summary>
        protected static void SetValues(RegistryKey root, string keyPath, params object[] namesAndValues)
        {
            using (RegistryKey key = root.CreateSubKey(keyPath))
                for (int i = 0; i < namesAndValues.Length; i += 2)
                    key.SetValue((string)namesAndValues[i], namesAndValues[i + 1]);
        }

        protected static void SetOptions(params object[] namesAndValues)
        {
            SetValues(Registry.CurrentUser, OptsKey, namesAndValues);
        }

        protected static object GetValue(RegistryKey root, string keyPath, string name)
        {
            using (RegistryKey key = root.OpenSubKey(keyPath))
                return key == null ? null : key.GetValue(name);
        }

        protected static string PolPath(GroupPolicySection section)
        {
            return Path.Combine(new ComputerGroupPolicyObject().GetPathTo(section), "Registry.pol");
        }

        protected static PolFile ReadPol(GroupPolicySection section = GroupPolicySection.User)
        {
            PolFile polFile = new PolFile();
            polFile.LoadFile(PolPath(section));
            return polFile;
        }

        /// <summary>
        /// Writes key/value/text triples into the user Registry.pol, over what it holds
        /// </summary>
        protected static void WritePol(params string[] keysValuesAndTexts)
        {
            new ComputerGroupPolicyObject().Save();
            PolFile polFile = ReadPol();
            for (int i = 0; i < keysValuesAndTexts.Length; i += 3)
                polFile.SetStringValue(keysValuesAndTexts[i], keysValuesAndTexts[i + 1], keysValuesAndTexts[i + 2]);
            polFile.SaveFile(PolPath(GroupPolicySection.User));
        }

        /// <summary>
        /// The value of a Registry.pol entry as text (a DWORD as its number), or null where there is none
        /// </summary>
        protected static string PolValue(PolFile polFile, string keyName, string valueName)
        {
            PolEntry entry = polFile.Entries.SingleOrDefault(n => string.Equals(n.KeyName, keyName, StringComparison.OrdinalIgnoreCase)
                                                               && string.Equals(n.ValueName, valueName, StringComparison.OrdinalIgnoreCase));
            if (entry == null) return null;
            return entry.Type == 4 ? BitConverter.ToUInt32(entry.Data, 0).ToString() : entry.StringValue;
        }

        /// <summary>
        /// The values of a Registry.pol key by value name, in file order
        /// </summary>
        protected static string[] PolList(PolFile polFile, string keyName)
        {
            return polFile.Entries.Where(n => string.Equals(n.KeyName, keyName, StringComparison.OrdinalIgnoreCase))
                                  .Select(n => n.ValueName + "=" + PolValue(polFile, keyName, n.ValueName)).ToArray();
        }

        protected static void WriteFile(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }
    }
}
