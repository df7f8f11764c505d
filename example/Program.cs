using System;
using System.IO;
using Alnenix.LGP;
using Alnenix.SecureLockdown.Utilities;
using Microsoft.Win32;

namespace Alnenix.SecureLockdown.Example
{
    /// <summary>
    /// Does the Secure Lockdown program's part: records an edition and a few Chrome lockdown options the way
    /// its installer and settings would, applies the state given on the command line (enable, disable or
    /// clean) and prints the user Registry.pol that results.
    /// </summary>
    class Program
    {
        private const string _edition = "SecureLockdown_v2_CM";

        static void Main(string[] args)
        {
            recordSettings();

            new ChromeFuncs().SetChromeLockdown(args.Length > 0 ? args[0] : "enable");

            string polPath = Path.Combine(new ComputerGroupPolicyObject().GetPathTo(GroupPolicySection.User), "Registry.pol");
            PolFile polFile = new PolFile();
            polFile.LoadFile(polPath);

            foreach (PolEntry entry in polFile.Entries)
                Console.WriteLine(entry.KeyName + "\\" + entry.ValueName + " = " + (entry.Type == 4 ? BitConverter.ToUInt32(entry.Data, 0).ToString() : entry.StringValue));

            Console.WriteLine(polFile.Entries.Count + " entries in " + polPath);
        }

        private static void recordSettings()
        {
            // Installer
            using (RegistryKey alnenixKey = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Alnenix"))
                alnenixKey.SetValue("Edition", _edition);

            // Settings: options are DWORDs, 1 meaning on
            using (RegistryKey optsKey = Registry.CurrentUser.CreateSubKey("Software\\Alnenix\\" + _edition + "\\ChromeLockdownOpts"))
            {
                optsKey.SetValue("NoPrinting", 1);
                optsKey.SetValue("NoIncognitoMode", 1);
                optsKey.SetValue("NoSavePasswords", 1);
                optsKey.SetValue("NoChromeUpdates", 1);

                using (RegistryKey homepageKey = optsKey.CreateSubKey("HomepageURLs"))
                    homepageKey.SetValue("MainHomepageURL", "https://www.example.com/");
            }
        }
    }
}
