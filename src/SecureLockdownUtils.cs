using Microsoft.Win32;

namespace Alnenix.SecureLockdown.Utilities
{
    /// <summary>
    /// Secure Lockdown installation details
    /// </summary>
    public class SecureLockdownUtils
    {
        /// <summary>
        /// Gets the installed edition, which names the "Software\Alnenix\&lt;edition&gt;" settings key.
        /// The installer records it as the 'Edition' value of HKLM\SOFTWARE\Alnenix.
        /// </summary>
        /// <returns>Edition name, or an empty string when none is recorded</returns>
        public static string GetEdition()
        {
            using (RegistryKey insetKeyNode = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Alnenix", false))
            {
                if (insetKeyNode == null)
                    return string.Empty;

                return (string)insetKeyNode.GetValue("Edition", string.Empty);
            }
        }
    }
}
