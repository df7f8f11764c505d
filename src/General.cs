using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Alnenix.SecureLockdown.Utilities
{
    /// <summary>
    /// General helpers shared by the Secure Lockdown functions: registry, Windows version, folders and processes
    /// </summary>
    public class General
    {
        #region Registry

        /// <summary>
        /// Determines if a key exists under HKEY_CURRENT_USER
        /// </summary>
        /// <param name="regPath">Key path below HKCU</param>
        /// <returns></returns>
        public static bool IsHKCURegkeyExist(string regPath)
        {
            using (RegistryKey insetKeyNode = Registry.CurrentUser.OpenSubKey(regPath, false))
                return insetKeyNode != null;
        }

        /// <summary>
        /// Gets a value of a HKEY_CURRENT_USER key as T. Options are DWORDs where 1 means on.
        /// </summary>
        /// <param name="regPath">Key path below HKCU</param>
        /// <param name="valueName">Value name</param>
        /// <returns>The value, or default(T) when the key or value is missing (an empty string for string)</returns>
        public static T GetRegVal<T>(string regPath, string valueName)
        {
            using (RegistryKey insetKeyNode = Registry.CurrentUser.OpenSubKey(regPath, false))
            {
                object value = insetKeyNode == null ? null : insetKeyNode.GetValue(valueName);

                if (value == null)
                    return typeof(T) == typeof(string) ? (T)(object)string.Empty : default(T);

                return (T)Convert.ChangeType(value, typeof(T));
            }
        }

        #endregion

        #region Windows Version

        /// <summary>
        /// Windows version as a number: 7 for Windows 7, 8 for 8, 8.1 for 8.1, 10 for 10 and later, 0 when
        /// Windows records none. Read from HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion.
        /// </summary>
        public static double _OSVer
        {
            get
            {
                using (RegistryKey insetKeyNode = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", false))
                {
                    if (insetKeyNode == null)
                        return 0;

                    // Windows 10 and later record the major and minor numbers, and keep CurrentVersion at "6.3"
                    object major = insetKeyNode.GetValue("CurrentMajorVersionNumber");
                    string ntVersion = major != null
                        ? major + "." + insetKeyNode.GetValue("CurrentMinorVersionNumber", 0)
                        : (string)insetKeyNode.GetValue("CurrentVersion", "0");

                    switch (ntVersion)
                    {
                        case "6.1": return 7D;
                        case "6.2": return 8D;
                        case "6.3": return 8.1D;
                        default: return double.Parse(ntVersion, CultureInfo.InvariantCulture);
                    }
                }
            }
        }

        /// <summary>
        /// Determines if the operating system is 64-bit
        /// </summary>
        /// <returns></returns>
        public static bool Is64Bit()
        {
            return Environment.Is64BitOperatingSystem;
        }

        #endregion

        #region Folders

        /// <summary>
        /// Denies the current user Modify on a folder, or removes that rule again
        /// </summary>
        /// <param name="folderPath">Folder to lock</param>
        /// <param name="deny">true to add the rule, false to remove it</param>
        public static void DenyFolderModify(string folderPath, bool deny)
        {
            try
            {
                DirectoryInfo di = new DirectoryInfo(folderPath);
                DirectorySecurity ds = di.GetAccessControl();
                FileSystemAccessRule rule = new FileSystemAccessRule(WindowsIdentity.GetCurrent().Name, FileSystemRights.Modify,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Deny);

                if (deny)
                    ds.AddAccessRule(rule);
                else
                    ds.RemoveAccessRule(rule);

                di.SetAccessControl(ds);
            }
            catch (Exception e)
            {
                EventLog elog = new EventLog("Application");
                elog.Source = "Secure Lockdown";
                elog.WriteEntry("Could not change the access rules of folder '" + folderPath + "': " + e.Message, EventLogEntryType.Error, 0x4b0);
            }
        }

        /// <summary>
        /// Copies a folder's files, and its subfolders when asked
        /// </summary>
        /// <param name="sourceDirName"></param>
        /// <param name="destDirName"></param>
        /// <param name="copySubDirs"></param>
        public static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs)
        {
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);
            DirectoryInfo[] subDirs = dir.GetDirectories();

            Directory.CreateDirectory(destDirName);

            foreach (FileInfo file in dir.GetFiles())
                file.CopyTo(Path.Combine(destDirName, file.Name), false);

            if (copySubDirs)
            {
                foreach (DirectoryInfo subDir in subDirs)
                    DirectoryCopy(subDir.FullName, Path.Combine(destDirName, subDir.Name), copySubDirs);
            }
        }

        #endregion

        /// <summary>
        /// Returns the text with its first letter in upper case
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static string UppercaseFirst(string s)
        {
            if (string.IsNullOrEmpty(s))
                return string.Empty;

            return char.ToUpper(s[0]) + s.Substring(1);
        }

        #region Processes

        /// <summary>
        /// Asks each process of that name in the current user's session to close its main window, and gives it a moment to exit
        /// </summary>
        /// <param name="processName">Process name, with or without ".exe"</param>
        public static void CloseUserUIProcess(string processName)
        {
            foreach (Process process in getProcesses(processName, true))
            {
                if (process.CloseMainWindow())
                    process.WaitForExit(3000);
            }
        }

        /// <summary>
        /// Determines if a process of that name is running
        /// </summary>
        /// <param name="processName">Process name, with or without ".exe"</param>
        /// <param name="currentUserOnly">Only look in the current user's session</param>
        /// <returns></returns>
        public static bool isProcessRunning(string processName, bool currentUserOnly)
        {
            return getProcesses(processName, currentUserOnly).Any(process => !process.HasExited);
        }

        /// <summary>
        /// Kills each process of that name in the current user's session
        /// </summary>
        /// <param name="processName">Process name, with or without ".exe"</param>
        public static void KillCurrentUserProcess(string processName)
        {
            foreach (Process process in getProcesses(processName, true))
            {
                try
                {
                    process.Kill();
                }
                catch (Exception e)
                {
                    EventLog elog = new EventLog("Application");
                    elog.Source = "Secure Lockdown";
                    elog.WriteEntry("Could not kill process '" + processName + "': " + e.Message, EventLogEntryType.Error, 0x4b1);
                }
            }
        }

        private static List<Process> getProcesses(string processName, bool currentUserOnly)
        {
            int sessionId = Process.GetCurrentProcess().SessionId;

            return Process.GetProcessesByName(Regex.Replace(processName, @"\.exe$", string.Empty, RegexOptions.IgnoreCase))
                .Where(process => !currentUserOnly || process.SessionId == sessionId)
                .ToList();
        }

        #endregion
    }
}
