/*
 * Turns per-user lockdown flags from the edition's ChromeLockdownOpts registry key into Chrome
 * policy values in the local group policy Registry.pol files, and also edits Chrome's User Data
 * folder directly. SetChromeLockdown checks the pol files through validateLGPFiles and writes or
 * deletes policies with PolFile. It sends the update policy to the machine file, then fills the
 * numbered URL lists, passing counts on so that value names "1".."n" continue across helpers.
 * Static helpers find the current profile from Local State, reset crash markers in Preferences,
 * read extension manifests, and zip or unzip the profile. Many failures are logged to the
 * Application event log and returned as false, 0 or empty results rather than thrown.
 */
using System;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.ComponentModel;
using System.IO;
using Alnenix.LGP;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Alnenix.SecureLockdown.Utilities
{
    /// <summary>
    /// All Chrome related functionality for Secure Lockdown - new design
    /// </summary>
    public class ChromeFuncs
    {
        /// <summary>
        /// Read once per process from the edition; every "Software\Alnenix\&lt;edition&gt;" key
        /// path in this class is built from this value.
        /// </summary>
        private static string _AppName = SecureLockdownUtils.GetEdition();
        /// <summary>
        /// Chrome's per-user User Data folder under local application data. Both static and
        /// instance methods build the profile, lockfile, Local State and Preferences paths from
        /// this one value, so it must match where Chrome keeps that folder for the current user.
        /// </summary>
        private static string _chromeUserDataPath = (Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Google\\Chrome\\User Data");
        /// <summary>
        /// Full path of the user-section Registry.pol. It stays empty until validateLGPFiles fills
        /// it, and the instance methods that load or save it reach that check first, either
        /// directly or through the method that calls them.
        /// </summary>
        private string _lgpPath;
        /// <summary>
        /// Machine-section Registry.pol path, filled lazily by validateLGPFiles in the same way as
        /// _lgpPath. Only setLocalMachineSettings loads and saves it; every other policy write goes
        /// to the user file.
        /// </summary>
        private string _lgpLMPath;
        private bool _isNoChromeMenus;
        /// <summary>
        /// One Application log writer shared by the instance methods. Each write site assigns
        /// Source immediately before WriteEntry, so an entry always carries a source no matter
        /// which path reaches it first.
        /// </summary>
        private EventLog eventLog;

        /// <summary>
        /// Both pol paths start empty so that the first validateLGPFiles call resolves them.
        /// CleanChromePreferences creates a throwaway instance of this class just to reach the
        /// instance helpers and this event log.
        /// </summary>
        public ChromeFuncs()
        {
            _lgpPath = string.Empty;
            _lgpLMPath = string.Empty;
            _isNoChromeMenus = IsChromeKioskMode() || IsNoChromeMenus();
            eventLog = new EventLog("Application");
        }

        #region public funcs

        /// <summary>
        /// Saves all changes to local group policy. This method is needed if using the Alnenix.LGP.dll library.
        /// </summary>
        /// <returns></returns>
        public static bool SaveLocalGroupPolicy()
        {
            // Saves a fresh ComputerGroupPolicyObject. The callers that use it run it after their
            // PolFile SaveFile calls. On any exception the message is logged as an error and false
            // is returned, so the caller sees a flag instead of an exception.
            try
            {
                var lGPO = new ComputerGroupPolicyObject();
                lGPO.Save();
            }
            catch (Exception e)
            {
                EventLog elog = new EventLog("Application");
                elog.Source = "Secure Lockdown";
                elog.WriteEntry("Could not save Group Policy: " + e.Message, EventLogEntryType.Error, 0x49d);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Common code in functions to validate the group policy files
        /// </summary>
        /// <returns></returns>
        private bool validateLGPFiles()
        {
            // Resolves each pol path once per instance from the group policy object's section
            // folder with Registry.pol appended. When that file does not exist yet, the object is
            // saved before any PolFile reads the path. A failure logs and returns false, and every
            // caller then skips its policy work, so an unavailable policy store turns the public
            // setters into no-ops.
            try
            {
                // Because the test is against string.Empty, a path that has been resolved is never
                // recomputed for this instance, even if the file later disappears.
                if (_lgpPath == string.Empty)
                {
                    ComputerGroupPolicyObject lGPO = new ComputerGroupPolicyObject();
                    _lgpPath = Path.Combine(lGPO.GetPathTo(GroupPolicySection.User), "Registry.pol");
                    if (!File.Exists(_lgpPath)) lGPO.Save();
                }
                if (_lgpLMPath == string.Empty)
                {
                    ComputerGroupPolicyObject lGPO = new ComputerGroupPolicyObject();
                    _lgpLMPath = Path.Combine(lGPO.GetPathTo(GroupPolicySection.Machine), "Registry.pol");
                    if (!File.Exists(_lgpLMPath)) lGPO.Save();
                }
            }
            catch (Exception e)
            {
                eventLog.Source = "Secure Lockdown";
                eventLog.WriteEntry("Malformed or missing local group policy file: " + e.Message, EventLogEntryType.Error, 0x4a0);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sets minimal Chrome Lockdown settings if user is engineer (aka backdoor)
        /// </summary>
        public void SetChromeLockdownBrief()
        {
            // Writes only BackgroundModeEnabled = 0 to the user pol file and then saves the group
            // policy object. It never reads the ChromeLockdownOpts flags, so it runs even when
            // that key is missing.
            if (!validateLGPFiles()) return;
            
            string strRegPolKeySuite = "SOFTWARE\\Policies\\Google\\Chrome";

            // Set backdoor chrome security to minimal lockdown
            PolFile polFile = new PolFile();
            polFile.SetDWORDValue(strRegPolKeySuite, "BackgroundModeEnabled", 0);

            // The value is set on a fresh PolFile before LoadFile reads Registry.pol, and SaveFile
            // then writes the result back. The same set-then-load order appears in
            // SetChromeLockdown's enable branch and in the allowed-URL, startup-page and extension
            // writers. The delete paths load first.
            polFile.LoadFile(_lgpPath);
            polFile.SaveFile(_lgpPath);

            SaveLocalGroupPolicy();
        }


        /// <summary>
        /// Sets and disables default chrome lockdown
        /// </summary>
        /// <param name="state">enable,disable,clean</param>
        public void SetChromeLockdown(string state)
        {
            // state is compared exactly with "enable", "disable" and "clean". Any other string
            // passes the checks and then changes nothing. The ChromeLockdownOpts key must exist;
            // without it an error is logged and nothing is written.
            if (!validateLGPFiles()) return;
            
            // Per-user option flags are read through GetRegVal<bool>. Each flag decides whether a
            // matching policy is written by enable and removed by disable.
            string regChromeOptsKey = ("Software\\Alnenix\\" + _AppName + "\\ChromeLockdownOpts");
            string strRegPolKeySuite = "SOFTWARE\\Policies\\Google\\Chrome";

            if (!General.IsHKCURegkeyExist(regChromeOptsKey))
            {
                eventLog.Source = "Secure Lockdown";
                eventLog.WriteEntry("Could not find 'ChromeLockdownOpts' registry key. Path: " + regChromeOptsKey, EventLogEntryType.Error, 0x4a5);
                return;
            }

            // Enable writes a fixed base set of policies, then the policies for each option flag
            // that is true, then the forced homepage, the machine settings and the startup pages,
            // and finally the numbered URL lists.
            if (state == "enable")
            {
                // Added fix for Win 8 & 10 backwards compatibility with no desktopmode
                if (General._OSVer >= 8D) setChromeDesktopMode();

                PolFile polFile = new PolFile();
                
                // These eight values are written whatever the flags say. Disable and clean both
                // delete the same eight names unconditionally.
                polFile.SetDWORDValue(strRegPolKeySuite, "DeveloperToolsDisabled", 1);
                polFile.SetDWORDValue(strRegPolKeySuite, "AllowOutdatedPlugins", 0);
                polFile.SetDWORDValue(strRegPolKeySuite, "PasswordManagerEnabled", 0);
                polFile.SetDWORDValue(strRegPolKeySuite, "SupervisedUserCreationEnabled", 0);
                polFile.SetDWORDValue(strRegPolKeySuite, "DisableScreenshots", 0);
                polFile.SetDWORDValue(strRegPolKeySuite, "BackgroundModeEnabled", 0);
                polFile.SetDWORDValue(strRegPolKeySuite, "BrowserAddPersonEnabled", 0);
                polFile.SetDWORDValue(strRegPolKeySuite, "BrowserGuestModeEnabled", 0);

                // Each optional block is keyed to one flag. For example, AllowFileSelectionDialogs
                // = 0 is written only when NoOpenDialog is true, and disable removes it under the
                // same flag.
                if (General.GetRegVal<bool>(regChromeOptsKey, "NoOpenDialog"))
                    polFile.SetDWORDValue(strRegPolKeySuite, "AllowFileSelectionDialogs", 0);

                if (General.GetRegVal<bool>(regChromeOptsKey, "NoPrinting"))
                {
                    polFile.SetDWORDValue(strRegPolKeySuite, "DisablePrintPreview", 1);
                    polFile.SetDWORDValue(strRegPolKeySuite, "PrintingEnabled", 0);
                }

                // The downloads folder is created or found first. Its modify rights are then
                // denied through DenyFolderModify, and its path becomes the forced
                // DownloadDirectory, so downloads go to one fixed per-edition folder.
                if (General.GetRegVal<bool>(regChromeOptsKey, "NoDownloads"))
                {
                    string downloadsPath = setChromeDownloadsPath("create");
                    General.DenyFolderModify(downloadsPath, true);
                    polFile.SetStringValue(strRegPolKeySuite, "DownloadDirectory", downloadsPath);

                    #region ESET Fix for Downloads via SSL
                    // Registry modifications to address ESET Endpoint Antivirus blocking
                    // SSL traffic from Chrome downloads to user's desktop
                    RegistryKey insetRegKey = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\Zones\3");
                    // The three numbered values under zone 3 of the current user's Internet
                    // Settings are each set to 3 here. Disable and clean write 1, 0 and 0 back to
                    // the same names. CreateSubKey opens the key, or creates it if it is absent.
                    insetRegKey.SetValue("1806", 0x3);
                    insetRegKey.SetValue("1807", 0x3);
                    insetRegKey.SetValue("1808", 0x3);
                    insetRegKey.Close();

                    #endregion
                }

                if (General.GetRegVal<bool>(regChromeOptsKey, "NoIncognitoMode"))
                {
                    polFile.SetDWORDValue(strRegPolKeySuite, "IncognitoModeAvailability", 1);
                    polFile.SetDWORDValue(strRegPolKeySuite, "IncognitoEnabled", 0);
                }

                if (General.GetRegVal<bool>(regChromeOptsKey, "SafeBrowsing"))
                {
                    polFile.SetDWORDValue(strRegPolKeySuite, "SafeBrowsingEnabled", 1);
                    polFile.SetDWORDValue(strRegPolKeySuite, "ForceSafeSearch", 1);
                    polFile.SetDWORDValue(strRegPolKeySuite, "DisableSafeBrowsingProceedAnyway", 1);
                }

                // PasswordManagerEnabled is already 0 from the base set above, so this flag writes
                // the same value again. In the disable branch the name is removed by the base
                // deletions whatever this flag says.
                if (General.GetRegVal<bool>(regChromeOptsKey, "NoSavePasswords"))
                    polFile.SetDWORDValue(strRegPolKeySuite, "PasswordManagerEnabled", 0);

                if (General.GetRegVal<bool>(regChromeOptsKey, "NoChromeLogin"))
                    polFile.SetDWORDValue(strRegPolKeySuite, "SigninAllowed", 0);

                if (General.GetRegVal<bool>(regChromeOptsKey, "NoAutoFill"))
                    polFile.SetDWORDValue(strRegPolKeySuite, "AutoFillEnabled", 0);

                if (General.GetRegVal<bool>(regChromeOptsKey, "NoWebStore"))
                    polFile.SetDWORDValue(strRegPolKeySuite, "HideWebStoreIcon", 1);

                if (General.GetRegVal<bool>(regChromeOptsKey, "NoHistory"))
                    polFile.SetDWORDValue(strRegPolKeySuite, "SavingBrowserHistoryDisabled", 1);

                if (General.GetRegVal<bool>(regChromeOptsKey, "NoAddressBarSearch"))
                    polFile.SetDWORDValue(strRegPolKeySuite, "DefaultSearchProviderEnabled", 0);

                // When KioskMode equals 1, the fullscreen, bookmark bar, bookmark editing and home
                // button flags are skipped entirely. Disable skips them the same way, so these
                // four values are removed unconditionally only by clean.
                if (!IsChromeKioskMode())
                {
                    if (General.GetRegVal<bool>(regChromeOptsKey, "NoFullscreen"))
                        polFile.SetDWORDValue(strRegPolKeySuite, "FullscreenAllowed", 0);

                    if (General.GetRegVal<bool>(regChromeOptsKey, "NoBookmarkBar"))
                        polFile.SetDWORDValue(strRegPolKeySuite, "BookmarkBarEnabled", 0);

                    if (General.GetRegVal<bool>(regChromeOptsKey, "NoEditBookmark"))
                        polFile.SetDWORDValue(strRegPolKeySuite, "EditBookmarksEnabled", 0);

                    if (General.GetRegVal<bool>(regChromeOptsKey, "NoHomeButton"))
                        polFile.SetDWORDValue(strRegPolKeySuite, "ShowHomeButton", 0);
                }

                // An empty MainHomepageURL, or a missing HomepageURLs key, leaves HomepageLocation
                // unset. Otherwise the URL is forced and the new tab page stops being the
                // homepage.
                string homeURL = getChromeMainHomepageURL();
                if (homeURL != string.Empty)
                {
                    polFile.SetStringValue(strRegPolKeySuite, "HomepageLocation", homeURL);
                    polFile.SetDWORDValue(strRegPolKeySuite, "HomepageIsNewTabPage", 0);
                }

                // The writes go to the user pol file only. SetChromeLockdown never calls
                // SaveLocalGroupPolicy itself in any branch.
                polFile.LoadFile(_lgpPath);
                polFile.SaveFile(_lgpPath);

                // The update policy lives in the separate machine pol file, so it is handled by
                // its own load and save.
                setLocalMachineSettings("enable");

                // The startup page list is rewritten only when EnableHomepageURLs is true.
                // setChromeHomePages clears any earlier list before writing the new one.
                if (General.GetRegVal<bool>(regChromeOptsKey, "EnableHomepageURLs"))
                    setChromeHomePages("enable");  

                #region Chrome Extensions
                // In allowed-sites mode, setChromeAllowedURLs writes URLBlacklist "1" = "*" and
                // whitelist values 1..n from the AllowedURLs key, then returns n.
                // setBlockedChromeURLs then appends the whitelist extras from n+1: with 3 allowed
                // URLs, the user values take 1–3 and the extras start at 4. Otherwise the fixed
                // block list takes blacklist values 1–86, and the flag-driven blocks continue at
                // 87.
                if (General.GetRegVal<bool>(regChromeOptsKey, "EnableAllowedSites"))
                    setBlockedChromeURLs(setChromeAllowedURLs(), "enable", "whitelist");
                else
                    setBlockedChromeURLs(setAlwaysBlockedChromeURLs("enable"), "enable", "blacklist");

                #endregion

            }

            // Disable loads the current file first and deletes values by name. Optional values are
            // removed only while their flag is still true, so a flag cleared after enabling leaves
            // its policy value in place. Clean is the branch that removes everything regardless of
            // the flags.
            if (state == "disable")
            {
                PolFile polFile = new PolFile();
                polFile.LoadFile(_lgpPath);

                polFile.DeleteValue(strRegPolKeySuite, "DeveloperToolsDisabled");
                polFile.DeleteValue(strRegPolKeySuite, "AllowOutdatedPlugins");
                polFile.DeleteValue(strRegPolKeySuite, "PasswordManagerEnabled");
                polFile.DeleteValue(strRegPolKeySuite, "SupervisedUserCreationEnabled");
                polFile.DeleteValue(strRegPolKeySuite, "DisableScreenshots");
                polFile.DeleteValue(strRegPolKeySuite, "BackgroundModeEnabled");
                polFile.DeleteValue(strRegPolKeySuite, "BrowserAddPersonEnabled");
                polFile.DeleteValue(strRegPolKeySuite, "BrowserGuestModeEnabled");

                if (General.GetRegVal<bool>(regChromeOptsKey, "NoOpenDialog"))
                    polFile.DeleteValue(strRegPolKeySuite, "AllowFileSelectionDialogs");

                if (General.GetRegVal<bool>(regChromeOptsKey, "NoPrinting"))
                {
                    polFile.DeleteValue(strRegPolKeySuite, "DisablePrintPreview");
                    polFile.DeleteValue(strRegPolKeySuite, "PrintingEnabled");
                }

                if (General.GetRegVal<bool>(regChromeOptsKey, "NoDownloads"))
                {
                    #region ESET Fix for Downloads via SSL
                    // These are written back whatever the three values held before enable changed
                    // them.
                    RegistryKey insetRegKey = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\Zones\3");
                    insetRegKey.SetValue("1806", 0x1);
                    insetRegKey.SetValue("1807", 0x0);
                    insetRegKey.SetValue("1808", 0x0);
                    insetRegKey.Close();

                    #endregion

                    polFile.DeleteValue(strRegPolKeySuite, "DownloadDirectory");
                    // This deletes the whole downloads folder together with any files in it.
                    setChromeDownloadsPath("delete");
                }

                if (General.GetRegVal<bool>(regChromeOptsKey, "NoIncognitoMode"))
                {
                    polFile.DeleteValue(strRegPolKeySuite, "IncognitoModeAvailability");
                    polFile.DeleteValue(strRegPolKeySuite, "IncognitoEnabled");
                }

                if (General.GetRegVal<bool>(regChromeOptsKey, "SafeBrowsing"))
                {
                    polFile.DeleteValue(strRegPolKeySuite, "SafeBrowsingEnabled");
                    polFile.DeleteValue(strRegPolKeySuite, "ForceSafeSearch");
                    polFile.DeleteValue(strRegPolKeySuite, "DisableSafeBrowsingProceedAnyway");
                }

                if (General.GetRegVal<bool>(regChromeOptsKey, "NoChromeLogin"))
                    polFile.DeleteValue(strRegPolKeySuite, "SigninAllowed");

                if (General.GetRegVal<bool>(regChromeOptsKey, "NoAutoFill"))
                    polFile.DeleteValue(strRegPolKeySuite, "AutoFillEnabled");

                if (General.GetRegVal<bool>(regChromeOptsKey, "NoWebStore"))
                    polFile.DeleteValue(strRegPolKeySuite, "HideWebStoreIcon");

                if (General.GetRegVal<bool>(regChromeOptsKey, "NoHistory"))
                    polFile.DeleteValue(strRegPolKeySuite, "SavingBrowserHistoryDisabled");

                // The value that enable writes for NoChromeUpdates is in the machine pol file.
                // setLocalMachineSettings("disable") below removes it there whatever this flag
                // says.
                if (General.GetRegVal<bool>(regChromeOptsKey, "NoChromeUpdates"))
                    polFile.DeleteValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Google\Update", "UpdateDefault");

                if (General.GetRegVal<bool>(regChromeOptsKey, "NoAddressBarSearch"))
                    polFile.DeleteValue(strRegPolKeySuite, "DefaultSearchProviderEnabled");

                if (!IsChromeKioskMode())
                {
                    if (General.GetRegVal<bool>(regChromeOptsKey, "NoFullscreen"))
                        polFile.DeleteValue(strRegPolKeySuite, "FullscreenAllowed");

                    if (General.GetRegVal<bool>(regChromeOptsKey, "NoBookmarkBar"))
                        polFile.DeleteValue(strRegPolKeySuite, "BookmarkBarEnabled");

                    if (General.GetRegVal<bool>(regChromeOptsKey, "NoEditBookmark"))
                        polFile.DeleteValue(strRegPolKeySuite, "EditBookmarksEnabled");

                    if (General.GetRegVal<bool>(regChromeOptsKey, "NoHomeButton"))
                        polFile.DeleteValue(strRegPolKeySuite, "ShowHomeButton");
                }

                // The homepage values are removed only while a MainHomepageURL is still
                // configured.
                if (getChromeMainHomepageURL() != string.Empty)
                {
                    polFile.DeleteValue(strRegPolKeySuite, "HomepageLocation");
                    polFile.DeleteValue(strRegPolKeySuite, "HomepageIsNewTabPage");
                }

                polFile.SaveFile(_lgpPath);

                setLocalMachineSettings("disable");

                if (General.GetRegVal<bool>(regChromeOptsKey, "EnableHomepageURLs"))
                    setChromeHomePages("disable");

                #region Chrome Extensions
                // Disable mirrors enable's numbering. disableChromeAllowedURLs returns the
                // allowed-URL count n, and setBlockedChromeURLs removes whitelist values from n+1
                // onward, one for each extra URL that the current flags produce.
                if (General.GetRegVal<bool>(regChromeOptsKey, "EnableAllowedSites"))
                    setBlockedChromeURLs(disableChromeAllowedURLs(), "disable", "whitelist");
                else
                    setBlockedChromeURLs(setAlwaysBlockedChromeURLs("disable"), "disable", "blacklist");
                #endregion

            }

            // Clean ignores the option flags and kiosk mode. It deletes every policy name the
            // other branches can write, resets the zone values, removes the downloads folder, and
            // clears the startup pages and both URL lists.
            if (state == "clean")
            {
                PolFile polFile = new PolFile();
                polFile.LoadFile(_lgpPath);

                polFile.DeleteValue(strRegPolKeySuite, "DeveloperToolsDisabled");
                polFile.DeleteValue(strRegPolKeySuite, "AllowOutdatedPlugins");
                polFile.DeleteValue(strRegPolKeySuite, "PasswordManagerEnabled");
                polFile.DeleteValue(strRegPolKeySuite, "SupervisedUserCreationEnabled");
                polFile.DeleteValue(strRegPolKeySuite, "DisableScreenshots");
                polFile.DeleteValue(strRegPolKeySuite, "BackgroundModeEnabled");
                polFile.DeleteValue(strRegPolKeySuite, "BrowserAddPersonEnabled");
                polFile.DeleteValue(strRegPolKeySuite, "BrowserGuestModeEnabled");
                polFile.DeleteValue(strRegPolKeySuite, "AllowFileSelectionDialogs");
                polFile.DeleteValue(strRegPolKeySuite, "DisablePrintPreview");
                polFile.DeleteValue(strRegPolKeySuite, "PrintingEnabled");

                #region ESET Fix for Downloads via SSL

                RegistryKey insetRegKey = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\Zones\3");
                insetRegKey.SetValue("1806", 0x1);
                insetRegKey.SetValue("1807", 0x0);
                insetRegKey.SetValue("1808", 0x0);
                insetRegKey.Close();

                #endregion

                polFile.DeleteValue(strRegPolKeySuite, "DownloadDirectory");
                setChromeDownloadsPath("delete");

                polFile.DeleteValue(strRegPolKeySuite, "IncognitoModeAvailability");
                polFile.DeleteValue(strRegPolKeySuite, "IncognitoEnabled");
                polFile.DeleteValue(strRegPolKeySuite, "SafeBrowsingEnabled");
                polFile.DeleteValue(strRegPolKeySuite, "ForceSafeSearch");
                polFile.DeleteValue(strRegPolKeySuite, "DisableSafeBrowsingProceedAnyway");
                polFile.DeleteValue(strRegPolKeySuite, "SigninAllowed");
                polFile.DeleteValue(strRegPolKeySuite, "AutoFillEnabled");
                polFile.DeleteValue(strRegPolKeySuite, "HideWebStoreIcon");
                polFile.DeleteValue(strRegPolKeySuite, "SavingBrowserHistoryDisabled");
                polFile.DeleteValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Google\Update", "UpdateDefault");
                polFile.DeleteValue(strRegPolKeySuite, "DefaultSearchProviderEnabled");
                polFile.DeleteValue(strRegPolKeySuite, "FullscreenAllowed");
                polFile.DeleteValue(strRegPolKeySuite, "BookmarkBarEnabled");
                polFile.DeleteValue(strRegPolKeySuite, "EditBookmarksEnabled");
                polFile.DeleteValue(strRegPolKeySuite, "ShowHomeButton");
                polFile.DeleteValue(strRegPolKeySuite, "HomepageLocation");
                polFile.DeleteValue(strRegPolKeySuite, "HomepageIsNewTabPage");

                polFile.SaveFile(_lgpPath);

                // setLocalMachineSettings deletes UpdateDefault from the machine file for any
                // state other than "enable". setChromeHomePages("disable") only clears the startup
                // list.
                setLocalMachineSettings("disable");
                setChromeHomePages("disable");

                #region Chrome Extensions
                // Both list types are cleared because clean does not read EnableAllowedSites. The
                // whitelist removal relies on the AllowedURLs count still being present in the
                // registry to know how far to go.
                setBlockedChromeURLs(disableChromeAllowedURLs(), "disable", "whitelist");
                setBlockedChromeURLs(setAlwaysBlockedChromeURLs("disable"), "disable", "blacklist");
                #endregion
            }
        }

        /// <summary>
        /// Set the Chrome Blacklist to always to block selected URLs
        /// </summary>
        /// <param name="state">enable/disable</param>
        /// <returns>Count of URLs</returns>
        private int setAlwaysBlockedChromeURLs(string state)
        {
            // Writes or deletes the fixed block list as URLBlacklist values named "1" to "86", one
            // per entry in order. It returns 86 so that later blacklist values start at "87".
            string strRegPolKeyBlackList = "Software\\Policies\\Google\\Chrome\\URLBlacklist";
            PolFile polFile = new PolFile();

            // Update Always Block URLs
            #region Always Block URLs

            polFile.LoadFile(_lgpPath);

            // One '|'-joined literal is split at run time. The last item has no trailing '|', so
            // the split produces no empty entry. Each item takes one numbered slot as written, so
            // adding, removing or reordering items shifts every flag-driven blacklist number after
            // it.
            string[] blackListURLs = ("file:///C:/|" +
                                      "file:///A:/|" +
                                      "file:///B:/|" +
                                      "file:///D:/|" +
                                      "file:///E:/|" +
                                      "file:///F:/|" +
                                      "file:///G:/|" +
                                      "file:///H:/|" +
                                      "file:///I:/|" +
                                      "file:///J:/|" +
                                      "file:///K:/|" +
                                      "file:///L:/|" +
                                      "file:///M:/|" +
                                      "file:///N:/|" +
                                      "file:///O:/|" +
                                      "file:///P:/|" +
                                      "file:///Q:/|" +
                                      "file:///R:/|" +
                                      "file:///S:/|" +
                                      "file:///T:/|" +
                                      "file:///U:/|" +
                                      "file:///V:/|" +
                                      "file:///W:/|" +
                                      "file:///X:/|" +
                                      "file:///Y:/|" +
                                      "file:///Z:/|" +
                                      "chrome://policy/|" +
                                      "chrome://flags/|" +
                                      "chrome://settings/|" +
                                      "chrome://settings-frame/|" +
                                      "chrome://help-frame/|" +
                                      "chrome://version/|" +
                                      "chrome://accessibility/|" +
                                      "chrome://appcache-internals/|" +
                                      "chrome://apps/|" +
                                      "chrome://blob-internals/|" +
                                      "chrome://cache/|" +
                                      "chrome://chrome-urls/|" +
                                      "chrome://components/|" +
                                      "chrome://conflicts/|" +
                                      "chrome://crashes/|" +
                                      "chrome://credits/|" +
                                      "chrome://dns/|" +
                                      "chrome://flash/|" +
                                      "chrome://gcm-internals/|" +
                                      "chrome://gpu/|" +
                                      "chrome://help/|" +
                                      "chrome://histograms/|" +
                                      "chrome://indexeddb-internals/|" +
                                      "chrome://inspect/|" +
                                      "chrome://invalidations/|" +
                                      "chrome://ipc/|" +
                                      "chrome://media-internals/|" +
                                      "chrome://memory/|" +
                                      "chrome://memory-internals/|" +
                                      "chrome://nacl/|" +
                                      "chrome://net-internals/|" +
                                      "chrome://newtab/|" +
                                      "chrome://plugins/|" +
                                      "chrome://predictors/|" +
                                      "chrome://profiler/|" +
                                      "chrome://profiler/|" +
                                      "chrome://quota-internals/|" +
                                      "chrome://serviceworker-internals/|" +
                                      "chrome://signin-internals/|" +
                                      "chrome://stats/|" +
                                      "chrome://sync-internals/|" +
                                      "chrome://system/|" +
                                      "chrome://terms/|" +
                                      "chrome://tracing/|" +
                                      "chrome://translate-internals/|" +
                                      "chrome://user-actions/|" +
                                      "chrome://view-http-cache/|" +
                                      "chrome://webrtc-internals/|" +
                                      "chrome://webrtc-logs/|" +
                                      "chrome://crash/|" +
                                      "chrome://kill/|" +
                                      "chrome://hang/|" +
                                      "chrome://shorthang/|" +
                                      "chrome://gpuclean/|" +
                                      "chrome://gpucrash/|" +
                                      "chrome://gpuhang/|" +
                                      "chrome://ppapiflashcrash/|" +
                                      "chrome://ppapiflashhang/|" +
                                      "chrome://quit/|" +
                                      "chrome://restart/").Split('|');

            // Disable deletes the same 86 names whether or not each one was present in the file.
            if (state == "enable")
            {
                for (int i = 0; i < blackListURLs.Length; i++)
                {
                    polFile.SetStringValue(strRegPolKeyBlackList, (i + 1).ToString(), blackListURLs[i]);
                }
            }
            else
            {
                for (int i = 0; i < blackListURLs.Length; i++)
                {
                    polFile.DeleteValue(strRegPolKeyBlackList, (i + 1).ToString());
                }
            }


            polFile.SaveFile(_lgpPath);
            #endregion

            // The caller starts its own numbering after the list length.
            return blackListURLs.Length;
        }

        /// <summary>
        /// Set the Chrome Blacklist and Whitelist URLs
        /// </summary>
        /// <param name="uRLCountStartingPoint"></param>
        /// <param name="enableDisableState"></param>
        private void setBlockedChromeURLs(int uRLCountStartingPoint, string enableDisableState, string chromeFilterType)
        {
            ArrayList urls = new ArrayList();
            string _blacklistWhitelist = ("Software\\Policies\\Google\\Chrome\\URLBlacklist");
            int i;

            // Any chromeFilterType other than "whitelist" takes the blacklist path.
            if (chromeFilterType == "whitelist")
            {
                _blacklistWhitelist = ("Software\\Policies\\Google\\Chrome\\URLWhitelist");
                urls.Add("chrome://uber-frame/");
                urls.Add("chrome-extension://eahjicmbdpfmeiepfoinaimkceoonpnc/");

                #region Add Whitelisted Chrome Apps & Extensions
                // Every saved extension category is included here, <IGNORE> entries too, because
                // the parameterless overload requests all four categories.
                var exts = GetChromeExtensionsListFromRegistry();
                int extCount = exts.Count;

                if (extCount > 0)
                {
                    for (i = 0; i < extCount; i++)
                    {
                        urls.Add("chrome-extension://" + exts[i].Extension + "/");
                    }
                }
                #endregion
            }

            string regLCO = ("Software\\Alnenix\\" + _AppName + "\\ChromeLockdownOpts");

            // Without the ChromeLockdownOpts key nothing is written at all, not even the fixed
            // whitelist entries gathered above.
            if ((!General.IsHKCURegkeyExist(regLCO))) return;
            if (chromeFilterType == "whitelist")
            {
                // In whitelist mode the checks are negated, so a page is allowed when its feature
                // is not switched off. For example, NoHistory false adds the three history URLs to
                // the whitelist, while in blacklist mode NoHistory true adds the same three to the
                // blacklist.
                if (!General.GetRegVal<bool>(regLCO, "NoDownloads")) urls.Add("chrome://downloads/");
                if (!General.GetRegVal<bool>(regLCO, "NoHistory"))
                {
                    urls.Add("chrome://chrome/history/");
                    urls.Add("chrome://history/");
                    urls.Add("chrome://history-frame/");
                }
                if (!General.GetRegVal<bool>(regLCO, "NoPrinting")) urls.Add("chrome://print/");
                if (!General.GetRegVal<bool>(regLCO, "NoAddressBarSearch")) urls.Add("chrome://omnibox/");
                if (!General.GetRegVal<bool>(regLCO, "NoExtensions"))
                {
                    urls.Add("chrome://chrome/extensions/");
                    urls.Add("chrome://extensions/");
                    urls.Add("chrome://extensions-frame/");
                }
                if (!General.GetRegVal<bool>(regLCO, "NoEditBookmark"))
                {
                    urls.Add("chrome://bookmarks/");
                    urls.Add("chrome-extension://eemcgdkfndhakfknompkggombfjjjeno/");
                }
            }
            else
            {
                if (General.GetRegVal<bool>(regLCO, "NoDownloads")) urls.Add("chrome://downloads/");
                if (General.GetRegVal<bool>(regLCO, "NoHistory"))
                {
                    urls.Add("chrome://chrome/history/");
                    urls.Add("chrome://history/");
                    urls.Add("chrome://history-frame/");
                }
                if (General.GetRegVal<bool>(regLCO, "NoPrinting")) urls.Add("chrome://print/");
                if (General.GetRegVal<bool>(regLCO, "NoAddressBarSearch")) urls.Add("chrome://omnibox/");
                if (General.GetRegVal<bool>(regLCO, "NoExtensions"))
                {
                    urls.Add("chrome://chrome/extensions/");
                    urls.Add("chrome://extensions/");
                    urls.Add("chrome://extensions-frame/");
                }
                if (General.GetRegVal<bool>(regLCO, "NoEditBookmark"))
                {
                    urls.Add("chrome://bookmarks/");
                    urls.Add("chrome-extension://eemcgdkfndhakfknompkggombfjjjeno/");
                }
            }

            // The list is applied on top of the existing file, so values outside the numbered
            // range are kept.
            PolFile polFile = new PolFile();
            polFile.LoadFile(_lgpPath);

            if (enableDisableState == "enable")
            {
                // Starting from 86 with two URLs writes values "87" and "88". The counter advances
                // once per item, so the disable loop removes exactly the same names for the same
                // list.
                for (i = 0; i < urls.Count; i++)
                {
                    polFile.SetStringValue(_blacklistWhitelist, (uRLCountStartingPoint + 1).ToString(), urls[i].ToString());
                    uRLCountStartingPoint++;
                }
            }
            else
            {
                for (i = 0; i < urls.Count; i++)
                {
                    polFile.DeleteValue(_blacklistWhitelist, (uRLCountStartingPoint + 1).ToString());
                    uRLCountStartingPoint++;
                }
            }

            polFile.SaveFile(_lgpPath);
        }

        /// <summary>
        /// Build a list of possible chrome profile's folders
        /// </summary>
        /// <returns></returns>
        private ArrayList getChromeProfileFolders()
        {
            // Probes a plain "Profile" folder and then "Profile 0" through "Profile 20" under User
            // Data, 22 names in all. It returns the names that exist, in that order. The Default
            // folder is never among them.
            ArrayList chromeProfileFolderList = new ArrayList();
            int num = 0;
            string profile = "Profile ";

            #region Verify existence of profile folder in User Data
            
            if (Directory.Exists(Path.Combine(_chromeUserDataPath, "Profile"))) 
                chromeProfileFolderList.Add("Profile");
            while (true)
            {
                if (Directory.Exists(Path.Combine(_chromeUserDataPath, profile + num)))
                    chromeProfileFolderList.Add("Profile " + num);

                num += 1;
                if (num > 20)
                {
                    break;
                }
            }

            #endregion

            return chromeProfileFolderList;
        }

        public static bool ResetChromeToDefault()
        {
            // Replaces User Data with a copy of the "User Data Default" folder kept beside it. It
            // returns false without changing anything unless all three folders exist.
            string _localChromeDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Google\Chrome";
            string _chromeDataUserDataFolder = _localChromeDataFolder + @"\User Data";
            string _chromeDataUserDataDefaultFolder = _localChromeDataFolder + @"\User Data Default";

            if (!(Directory.Exists(_localChromeDataFolder) && Directory.Exists(_chromeDataUserDataFolder)) || !Directory.Exists(_chromeDataUserDataDefaultFolder))
                return false;

            try 
            {
                // The delete runs before the copy, so a failure during the copy leaves User Data
                // empty or partly filled, and the method returns false.
                Directory.Delete(_chromeDataUserDataFolder, true);
                Directory.CreateDirectory(_chromeDataUserDataFolder);
                General.DirectoryCopy(_chromeDataUserDataDefaultFolder, _chromeDataUserDataFolder, true);
            }
            catch { return false; }

            return true;
        }

        /// <summary>
        /// Message is to be used for Win 7, Vista and XP
        /// </summary>
        /// <returns></returns>
        public static bool CleanChromePreferences()
        {
            // Resets Chrome's crash markers for this user. It sets the StabilityMetrics
            // exited_cleanly value when that key already exists, then waits for the User Data
            // lockfile to go away. After that it rewrites the Preferences of the current profile
            // and of each numbered Profile folder. If the current profile folder does not exist,
            // it returns true at once.
            string chromePrefPath = Path.Combine(_chromeUserDataPath, GetCurrentChromeProfileName(_chromeUserDataPath));
            EventLog elog = new EventLog("Application");
            elog.Source = "Secure Lockdown";

            // Chrome not initially installed yet
            if (!Directory.Exists(chromePrefPath))
                return true;

            #region SetChromePreferences To Exited Cleanly TRUE

            // Only an existing key is updated, so this step never creates the StabilityMetrics
            // key.
            if (General.IsHKCURegkeyExist(@"SOFTWARE\Google\Chrome\StabilityMetrics"))
            {
                RegistryKey insetRegKey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Google\Chrome\StabilityMetrics");
                insetRegKey.SetValue("user_experience_metrics.stability.exited_cleanly", 1, RegistryValueKind.DWord);
                insetRegKey.Close();
            }

            #endregion

            #region Delete Chrome Lockfile
            
            // The loop makes up to 51 passes, and each pass sleeps 100 ms before trying to delete
            // the lockfile. A locked file makes Delete throw, and that error is ignored. Reaching
            // i == 50 means the file was present on all 51 passes, so the method logs and returns
            // false after roughly 5.1 seconds without touching Preferences.
            for (int i = 0; i <= 50; i++)
            {
                if (File.Exists(Path.Combine(_chromeUserDataPath, "lockfile")))
                {
                    Thread.Sleep(100);
                    try { File.Delete(Path.Combine(_chromeUserDataPath, "lockfile")); }
                    catch { }
                }
                else 
                    break;

                if (i == 50)
                {
                    elog.WriteEntry("Could not clean Chrome Preferences file. 'lockfile' locked - Chrome is running.", EventLogEntryType.Error, 0x4ab);
                    return false;
                }
            }
            #endregion

            #region Clean Chrome Preference Files
            
            // A throwaway instance is created so this static method can reach the instance helpers
            // and their event log.
            ChromeFuncs cf = new ChromeFuncs();
            
            // Check the default profile
            string filePath = Path.Combine(chromePrefPath, "Preferences");
            cf.cleanChromePreferenceFile(filePath);

            // Also look through all the profile folders for preference file locations
            ArrayList chromeProfileFolders = cf.getChromeProfileFolders();
            int cnt = chromeProfileFolders.Count;
            for (int i = 0; i < cnt; i++)
            {
                // The numbered profile folders are rescanned here, so the current profile may be
                // cleaned twice if it is one of them. A second pass is harmless, because an
                // already cleaned file no longer contains the markers and is not rewritten.
                cf.cleanChromePreferenceFile(Path.Combine(_chromeUserDataPath,Path.Combine(chromeProfileFolders[i].ToString(), "Preferences")));
            }

            #endregion

            return true;
        }

        /// <summary>
        /// Message is to be used for Win 7, Vista and XP
        /// </summary>
        /// <param name="folderPath"></param>
        private void cleanChromePreferenceFile(string folderPath)
        {
            // Works by plain text replacement rather than JSON parsing: "exit_type":"Crashed"
            // becomes "Normal" and "exited_cleanly":false becomes true. The match needs the exact
            // compact spelling with no spaces. A path that does not exist is ignored, and a read
            // failure is logged as a warning.
            eventLog.Source = "Secure Lockdown";

            if (File.Exists(folderPath))
            {
                string str;
                try
                {
                    using (StreamReader streamReader = new StreamReader(folderPath))
                    {
                        str = streamReader.ReadToEnd();
                    }
                }
                catch
                {
                    eventLog.WriteEntry("Could not open the Chrome preference file to clean.", EventLogEntryType.Warning, 0x4ab);
                    return;
                }
                
                // Each marker that is found triggers its own full rewrite of the file. The second
                // write uses the text already updated by the first, so a file containing both
                // markers ends with both replaced.
                if (str.Contains("\"exit_type\":\"Crashed\""))
                {
                    str = str.Replace("\"exit_type\":\"Crashed\"", "\"exit_type\":\"Normal\"");

                    try
                    {
                        using (StreamWriter streamWriter = new StreamWriter(folderPath))
                        {
                            streamWriter.Write(str);
                            eventLog.WriteEntry("Chrome was shut down improperly. The Preference file was cleaned.", EventLogEntryType.Warning, 0x4ac);
                        }
                    }
                    catch
                    {
                        eventLog.WriteEntry("Chrome was shut down improperly. Could not open the Chrome preference file to clean.", EventLogEntryType.Warning, 0x4ad);
                        return;
                    }
                }

                if (str.Contains("\"exited_cleanly\":false"))
                {
                    str = str.Replace("\"exited_cleanly\":false", "\"exited_cleanly\":true");

                    try
                    {
                        using (StreamWriter streamWriter = new StreamWriter(folderPath))
                        {
                            streamWriter.Write(str);
                            eventLog.WriteEntry("Chrome was shut down improperly. The Preference file was cleaned.", EventLogEntryType.Warning, 0x4ae);
                        }
                    }
                    catch
                    {
                        eventLog.WriteEntry("Chrome was shut down improperly. Could not open the Chrome preference file to clean.", EventLogEntryType.Warning, 0x4af);
                        return;
                    }
                }

            }
        }


        private int setChromeAllowedURLs()
        {
            // Reads URLCount and the values "1".."n" from the AllowedURLs subkey. It writes a
            // blanket URLBlacklist "1" = "*" plus URLWhitelist "1".."n", and returns n so the
            // caller can continue the numbering. Any failure is logged and returns 0, and the
            // caller then numbers its extras from 1.
            string reg_AllowedURLs = ("Software\\Alnenix\\" + _AppName + "\\ChromeLockdownOpts\\AllowedURLs");

            if (!General.IsHKCURegkeyExist(reg_AllowedURLs)) return 0;

            RegistryKey regkey = Registry.CurrentUser.OpenSubKey(reg_AllowedURLs);
            // URLCount has to be a DWORD, because the (int) cast unboxes the stored value
            // directly.
            int numURLs = (int)regkey.GetValue("URLCount", 0);
            
            if (numURLs == 0)
            {
                regkey.Close();
                return 0;
            }

            try
            {
                // The key is closed in the finally block on every way out of the try, including
                // this early return.
                if (!validateLGPFiles()) return 0;

                string regChromeURLBlacklistKey = "Software\\Policies\\Google\\Chrome\\URLBlacklist";

                PolFile polFile = new PolFile();
                polFile.SetStringValue(regChromeURLBlacklistKey, "1", "*");

                string regChromeURLWhitelistKey = ("Software\\Policies\\Google\\Chrome\\URLWhitelist");

                string prefValue = string.Empty;

                // Wildcards are stripped before writing: "*.example.com" becomes "example.com",
                // and a bare "*" becomes an empty string. If a numbered value is missing, ToString
                // throws, and the catch logs and returns 0 without saving.
                for (int i = 0; i < numURLs; i++)
                {
                    prefValue = regkey.GetValue((i + 1).ToString()).ToString();
                    prefValue = prefValue.Replace("*.", string.Empty);
                    prefValue = prefValue.Replace("*", string.Empty);
                    polFile.SetStringValue(regChromeURLWhitelistKey, (i + 1).ToString(), prefValue);
                }

                polFile.LoadFile(_lgpPath);
                polFile.SaveFile(_lgpPath);
            }
            catch (Exception e)
            {
                eventLog.Source = "Secure Lockdown";
                eventLog.WriteEntry("Could not apply Chrome allowed URLs to the Registry.pol file: " + e.Message, EventLogEntryType.Error, 0x779);
                return 0;
            }
            finally { regkey.Close(); }

            return numURLs;
        }

        private int disableChromeAllowedURLs()
        {
            // Removes URLBlacklist "1" and URLWhitelist "1".."n" using the current AllowedURLs
            // count, and returns n so the caller removes the extras from n+1. If the count has
            // changed since enabling, a different range is removed.
            string reg_AllowedURLs = ("Software\\Alnenix\\" + _AppName + "\\ChromeLockdownOpts\\AllowedURLs");

            if (!General.IsHKCURegkeyExist(reg_AllowedURLs))
                return 0;

            RegistryKey regkey = Registry.CurrentUser.OpenSubKey(reg_AllowedURLs);
            int numURLs = (int)regkey.GetValue("URLCount", 0);
            regkey.Close();
            
            if (numURLs == 0)
                return 0;

            try
            {
                if (!validateLGPFiles()) return 0;

                string regChromeURLBlacklistKey = "Software\\Policies\\Google\\Chrome\\URLBlacklist";

                PolFile polFile = new PolFile();
                polFile.LoadFile(_lgpPath);
                polFile.DeleteValue(regChromeURLBlacklistKey, "1");

                string regChromeURLWhitelistKey = ("Software\\Policies\\Google\\Chrome\\URLWhitelist");

                for (int i = 0; i < numURLs; i++)
                    polFile.DeleteValue(regChromeURLWhitelistKey, (i + 1).ToString());
                
                polFile.SaveFile(_lgpPath);
            }
            catch (Exception e)
            {
                eventLog.Source = "Secure Lockdown";
                eventLog.WriteEntry("Could not delete Chrome allowed URLs from the Registry.pol file: " + e.Message, EventLogEntryType.Error, 0x77a);
                return 0;
            }

            return numURLs;
        }

        /// <summary>
        /// Gets a list of extension information from the Group Policy Registry.pol file
        /// </summary>
        /// <returns></returns>
        public List<PolEntry> GetListOfGPOExtensions()
        {
            // Returns one PolEntry for each ExtensionInstallForcelist value in the user pol file,
            // matching the key path case-insensitively. The list is empty when the pol files
            // cannot be validated.
            List<PolEntry> itemList = new List<PolEntry>();

            string regPath = "Software\\Policies\\Google\\Chrome\\ExtensionInstallForcelist".ToLower();

            if (!validateLGPFiles()) return itemList;

            PolFile polFile = new PolFile();
            polFile.LoadFile(_lgpPath);
            
            string itemToCheck = string.Empty;
            for (int i = 0; i < polFile.Entries.Count; i++)
            {
                if (polFile.Entries[i].KeyName.ToLower() == regPath)
                {
                    itemToCheck = polFile.Entries[i].StringValue.ToLower();
                    if (Regex.Replace(itemToCheck, @"\s+", "") == string.Empty) continue;

                    itemList.Add(new PolEntry { 
                        Name = polFile.Entries[i].ValueName, 
                        Extension = itemToCheck.Substring(0, itemToCheck.IndexOf(";")), 
                        URL = itemToCheck.Substring(itemToCheck.IndexOf(";") + 1) 
                    });
                }
            }

            return itemList;
        }

        /// <summary>
        /// Determines if extension is existing in the chrome GPO extension registry policy
        /// </summary>
        /// <param name="idToTest"></param>
        /// <returns></returns>
        public bool IsExtensionExistInGPOList(string idToTest)
        {
            // The comparison is exact and case-sensitive against the lowercased IDs from
            // GetListOfGPOExtensions, so idToTest has to be in lower case to match.
            List<PolEntry> itemList = GetListOfGPOExtensions();

            if (itemList.Count == 0) return false;

            for (int i = 0; i < itemList.Count; i++)
                if (itemList[i].Extension == idToTest) return true;

            return false;
        }

        /// <summary>
        /// All Chrome notifications are to use this function. 
        /// Careful, may be removing chrome apps which must remain intact.
        /// Must be run BEFORE Chrome install.
        /// </summary>
        /// <param name="removeList"></param>
        public void RemoveUnsavedLockedChromeExtensions(List<PolEntry> removeList)
        {
            // Rebuilds the force-install list without the IDs in removeList. Each existing value
            // is deleted by its own name, the survivors are rewritten as "1".."k" in their
            // original order, and the file and the group policy object are saved. For example,
            // values 1:A, 2:B, 3:C with removeList {B} end as 1:A, 2:C.
            if (!validateLGPFiles()) return;

            string regPath = "Software\\Policies\\Google\\Chrome\\ExtensionInstallForcelist";

            // notFound is set to true when the current entry's ID appears in removeList, and it is
            // cleared after each entry. Only entries that leave it false are kept.
            bool notFound = false;
            string newRegPolValue = string.Empty;

            var excludeList = GetListOfGPOExtensions();

            // Create exclude list of regular locked app(s)
            List<PolEntry> updatedList = new List<PolEntry>();

            PolFile polFile = new PolFile();
            polFile.LoadFile(_lgpPath);

            // Remove all
            for (int i = 0; i < excludeList.Count; i++)
            {
                // Always remove it, it will be added back if found in another list
                polFile.DeleteValue(regPath, excludeList[i].Name);
                for (int j = 0; j < removeList.Count; j++)
                {
                    if (excludeList[i].Extension == removeList[j].Extension)
                    {
                        notFound = true;
                        break;
                    }
                }

                if (!notFound)
                {
                    // Name is not carried over because the survivors are renumbered below. The IDs
                    // and URLs here are the lowercased forms, so the rewritten values are in lower
                    // case.
                    updatedList.Add(new PolEntry { Extension = excludeList[i].Extension, URL = excludeList[i].URL });
                }

                notFound = false;

            }

            // Set new arrangement
            if (updatedList.Count > 0)
            {
                for (int i = 0; i < updatedList.Count; i++)
                    polFile.SetStringValue(regPath, (i + 1).ToString(), updatedList[i].Extension + ";" + updatedList[i].URL);
            }

            polFile.SaveFile(_lgpPath);
            SaveLocalGroupPolicy();
        }

        /// <summary>
        /// Writes all saved Chrome Extensions to the local file and saves settings
        /// Saves any Chrome Apps that are specified also
        /// </summary>
        /// <returns></returns>
        public bool SetChromeExtensionsAndApps()
        {
            // The parameterless form passes false, which keeps <IGNORE> entries in the rewritten
            // list.
            return SetChromeExtensionsAndApps(false);
        }

        /// <summary>
        /// Writes all saved Chrome Extensions to the local file and saves settings and Saves any Chrome Apps that are specified also
        /// Use this version of the function to bypass IGNORE apps/extensions (PlayBox does the deletes itself)
        /// </summary>
        /// <returns></returns>
        public bool SetChromeExtensionsAndApps(bool bypassIgnore)
        {
            // Replaces the force-install list with the extensions saved in the registry. Values
            // "1".."c" are deleted, where c is the number of values under the key. Each saved
            // entry is then written as "id;url" starting from "1", optionally followed by the
            // startup app. The file and the group policy object are saved only when something was
            // deleted or written, and the return value reports whether that happened.
            string regPath = "Software\\Policies\\Google\\Chrome\\ExtensionInstallForcelist";
            string regChromeOptsKey = ("Software\\Alnenix\\" + _AppName + "\\ChromeLockdownOpts");
            bool returnVal = false;

            if (!validateLGPFiles()) return returnVal;

            PolFile polFile = new PolFile();
            polFile.LoadFile(_lgpPath);
            // getGPListCount loads the file on its own. Deletion goes by the names "1".."c", so it
            // covers the existing values when they are numbered from 1 without gaps.
            int currChromeExtCount = getGPListCount(regPath);

            if (currChromeExtCount > 0)
            {
                for (int i = 0; i < currChromeExtCount; i++)
                {
                    polFile.DeleteValue(regPath, (i + 1).ToString());
                    returnVal = true;
                }
            }

            List<PolEntry> chromeExtensions = GetChromeExtensionsListFromRegistry();
            string currValue = string.Empty;
            int regValueCounter = 0;

            for (int i = 0; i < chromeExtensions.Count; i++)
            {
                // With bypassIgnore true, <IGNORE> entries are skipped without advancing the
                // counter, so the numbering stays contiguous. For example, four saved entries that
                // include one <IGNORE> are written as 1–3.
                if (chromeExtensions[i].Name.ToUpper() == "<IGNORE>" && bypassIgnore) continue;

                currValue = chromeExtensions[i].Extension + ";" + chromeExtensions[i].URL;
                polFile.SetStringValue(regPath, (regValueCounter + 1).ToString(), currValue);
                regValueCounter++;
                returnVal = true;
            }

            // When StartupAppSave is set and an app ID is stored, the startup app takes the number
            // after the last extension written.
            if (General.GetRegVal<bool>(regChromeOptsKey, "StartupAppSave"))
            {
                string tempStr = getChromeStartupAppGPOString();
                if (tempStr != string.Empty)
                {
                    polFile.SetStringValue(regPath, (regValueCounter + 1).ToString(), tempStr);
                    returnVal = true;
                }
            }

            // Save registry value
            if (returnVal)
            {
                polFile.SaveFile(_lgpPath);
                SaveLocalGroupPolicy();
            }

            return returnVal;
        }

        public bool SetChromeExtensions(bool clearAll)
        {
            // With clearAll false, it only deletes force-install values "1".."c" and returns. With
            // clearAll true, it deletes only the values whose text contains no saved registry ID,
            // then writes every saved extension as "1".."n" with the startup app at n+1. It
            // returns true when any value was deleted or written.
            string regPathGPOExtensions = "Software\\Policies\\Google\\Chrome\\ExtensionInstallForcelist";
            bool returnVal = false;
            List<PolEntry> extensions;
            
            #region Create exclude list of removable app(s)

            try
            {
                if (!validateLGPFiles()) return returnVal;

                PolFile polFile = new PolFile();
                polFile.LoadFile(_lgpPath);

                int currChromeExtCount = getGPListCount(regPathGPOExtensions);

                if (currChromeExtCount > 0)
                {
                    for (int i = 0; i < currChromeExtCount; i++)
                    {
                        if (!clearAll)
                        {
                            #region Delete saved extensions
                            try
                            {
                                polFile.DeleteValue(regPathGPOExtensions, (i + 1).ToString());
                                returnVal = true;
                            }
                            catch (Exception e)
                            {
                                eventLog.Source = "Secure Lockdown";
                                eventLog.WriteEntry("Could not delete Chrome extension from Reistry.pol file: " + e.Message, EventLogEntryType.Error, 0x76f);
                            }
                            #endregion
                        }
                        else
                        {
                            #region Delete all extensions

                            try
                            {
                                if (!extensionExistsInRegistry(polFile.GetStringValue(regPathGPOExtensions, (i + 1).ToString())))
                                {
                                    polFile.DeleteValue(regPathGPOExtensions, (i + 1).ToString());
                                    returnVal = true;
                                }
                            }
                            catch (Exception e)
                            {
                                // An exception whose message is the framework's out-of-range text
                                // ends the scan early. Any other exception is logged, and the scan
                                // moves on to the next value.
                                if (e.Message == "Specified argument was out of the range of valid values.")
                                {
                                    break;
                                }
                                else
                                {
                                    eventLog.Source = "Secure Lockdown";
                                    eventLog.WriteEntry("Could not delete all Chrome extensions from Reistry.pol file: " + e.Message, EventLogEntryType.Error, 0x76e);
                                }
                            }

                            #endregion
                        }
                    }

                    // The deletions are saved here. The write step below starts a fresh PolFile
                    // and reloads this saved file.
                    if (returnVal)
                        polFile.SaveFile(_lgpPath);
                }
            }
            catch (Exception e)
            {
                eventLog.Source = "Secure Lockdown";
                eventLog.WriteEntry("Could not delete Chrome extensions from Reistry.pol file: " + e.Message, EventLogEntryType.Error, 0x76c);
                return returnVal;
            }
            #endregion

            // Without clearAll the method ends after the deletions, so the saved list is not
            // written back.
            if (!clearAll) return returnVal;

            extensions = GetChromeExtensionsListFromRegistry();

            // With no saved extensions, only deletions have happened, and the startup app is not
            // written either.
            if (extensions.Count == 0) return returnVal;

            #region Save new extensions list to pol file

            try
            {
                // Every saved category, <IGNORE> included, is written here. Unlike
                // SetChromeExtensionsAndApps, this step adds the startup app without checking
                // StartupAppSave.
                PolFile polFile = new PolFile();
                string currValue = string.Empty;
                int regValueCounter = 0;
                for (; regValueCounter < extensions.Count; regValueCounter++)
                {
                    currValue = extensions[regValueCounter].Extension + ";" + extensions[regValueCounter].URL;
                    polFile.SetStringValue(regPathGPOExtensions, (regValueCounter + 1).ToString(), currValue);
                    returnVal = true;
                }

                // Add the startup Chrome apps
                string tempStr = getChromeStartupAppGPOString();
                if (tempStr != string.Empty)
                {
                    polFile.SetStringValue(regPathGPOExtensions, (regValueCounter + 1).ToString(), tempStr);
                    returnVal = true;
                }

                // Save registry value
                if (returnVal)
                {
                    polFile.LoadFile(_lgpPath);
                    polFile.SaveFile(_lgpPath);
                }
            }
            catch (Exception e)
            {
                eventLog.Source = "Secure Lockdown";
                eventLog.WriteEntry("Could not add extension to Registry POL file: " + e.Message, EventLogEntryType.Error, 0x770);
            }
            #endregion

            return returnVal;
        }

        private string getChromeStartupAppGPOString()
        {
            string tempStr = string.Empty;
            string regPathChrome = "Software\\Alnenix\\" + _AppName + "\\ChromeLockdownOpts";

            if (General.IsHKCURegkeyExist(regPathChrome))
            {
                string appID = General.GetRegVal<string>(regPathChrome, "StartupAppID");
                if (appID != string.Empty)
                    tempStr = appID + ";" + General.GetRegVal<string>(regPathChrome, "StartupAppUpdateURL");
            }

            return tempStr;
        }

        private bool extensionExistsInRegistry(string val)
        {
            List<PolEntry> extensions = GetChromeExtensionsListFromRegistry();
            if (extensions != null)
            {
                int cnt = extensions.Count;
                if (cnt > 0)
                {
                    for (int i = 0; i < cnt; i++)
                    {
                        if (val.Contains(extensions[i].Extension)) return true;
                    }
                }
            }
            return false;
        }

        #region Chrome Machine Wide Settings
        private void setLocalMachineSettings(string state)
        {
            // Works on the machine pol file only. Enable writes UpdateDefault = 0 under the update
            // policy key when NoChromeUpdates is set, and any other state deletes that value
            // unconditionally. The file is saved in both cases. The caller has already run
            // validateLGPFiles, so _lgpLMPath is filled.
            string strRegChromeOptions = ("Software\\Alnenix\\" + _AppName + "\\ChromeLockdownOpts");

            PolFile polFileMachine = new PolFile();
            // Don't use _lgLPath here. The current _lgMPath is a HKLM registry file, which is read independantly from other values controlled by _lgpPath
            polFileMachine.LoadFile(_lgpLMPath);

            if (state == "enable")
            {
                #region Disable Chrome Automatic Updates
                if (General.GetRegVal<bool>(strRegChromeOptions, "NoChromeUpdates"))
                    polFileMachine.SetDWORDValue("SOFTWARE\\Policies\\Google\\Update", "UpdateDefault", 0);
                #endregion
            }
            else
            {
                //Enable Chrome Updates
                polFileMachine.DeleteValue("SOFTWARE\\Policies\\Google\\Update", "UpdateDefault");
            }

            polFileMachine.SaveFile(_lgpLMPath);
        }
        #endregion

        /// <summary>
        /// Deletes or Sets and Enables Chrome Homepages
        /// </summary>
        /// <param name="enableOrDisable"></param>
        private void setChromeHomePages(string enableOrDisable)
        {
            // Always clears RestoreOnStartupURLs "1".."c" and RestoreOnStartup first, and
            // "disable" stops there. Any other value then copies HomepageURLs "1".."n" into
            // RestoreOnStartupURLs and sets RestoreOnStartup to 4, so enabling twice replaces the
            // list instead of appending to it.
            string _regPolKeySuiteChromePref = "Software\\Policies\\Google\\Chrome";
            string _regPolChromeRestoreOnStartupURLs = "Software\\Policies\\Google\\Chrome\\RestoreOnStartupURLs";

            #region Delete Chrome Homepages

            try
            {
                if (!validateLGPFiles()) return;

                PolFile polFile = new PolFile();
                polFile.LoadFile(_lgpPath);
                int cnt = getGPListCount(_regPolChromeRestoreOnStartupURLs);
                
                if (cnt > 0)
                {
                    for (int i = 0; i < cnt; i++)
                        polFile.DeleteValue(_regPolChromeRestoreOnStartupURLs, (i + 1).ToString());
                }
                
                polFile.DeleteValue(_regPolKeySuiteChromePref, "RestoreOnStartup");
                polFile.SaveFile(_lgpPath);

                if (enableOrDisable == "disable") return;
            }
            catch (Exception e)
            {
                eventLog.Source = "Secure Lockdown";
                eventLog.WriteEntry("Could not delete Chrome Homepages from Reistry.pol file: " + e.Message, EventLogEntryType.Error, 0x777);
            }

            #endregion

            string regChromeHomepageURLsPath = ("Software\\Alnenix\\" + _AppName + "\\ChromeLockdownOpts\\HomepageURLs");

            if (!General.IsHKCURegkeyExist(regChromeHomepageURLsPath)) return;

            RegistryKey regkey = Registry.CurrentUser.OpenSubKey(regChromeHomepageURLsPath);
            // URLCount must be a DWORD. When it is 0, the key is just closed and no startup pages
            // are written, so the policy stays cleared.
            int numURLs = (int)regkey.GetValue("URLCount", 0);

            if (numURLs == 0)
            {
                regkey.Close();

            }
            else
            {
                #region Create Chrome Homepages

                try
                {
                    if (!validateLGPFiles()) return;

                    PolFile polFile = new PolFile();
                    string startupPage = string.Empty;

                    // Kiosk & Noed users should start with all the pages upon first startup
                    for (int i = 0; i < numURLs; i++)
                    {
                        // Each value "1".."n" must exist. A missing one throws, the error is
                        // logged, and nothing set so far is saved, because LoadFile and SaveFile
                        // come after the loop.
                        startupPage = regkey.GetValue((i + 1).ToString()).ToString();
                        polFile.SetStringValue(_regPolChromeRestoreOnStartupURLs, (i + 1).ToString(), startupPage);
                    }

                    numURLs++;
                    polFile.SetDWORDValue(_regPolKeySuiteChromePref, "RestoreOnStartup", 4);
                    polFile.LoadFile(_lgpPath);
                    polFile.SaveFile(_lgpPath);
                }
                catch (Exception e)
                {
                    eventLog.Source = "Secure Lockdown";
                    eventLog.WriteEntry("Could not apply Chrome Homepages to the Reistry.pol file: " + e.Message, EventLogEntryType.Error, 0x778);
                }

                regkey.Close();
                #endregion
            }
        }

        /// <summary>
        /// Gets a count of registry value entries of a particular key from the Registry.pol polfile
        /// </summary>
        /// <param name="regKeyPath">Registry key path to use for the count</param>
        /// <returns>Value count</returns>
        private int getGPListCount(string regKeyPath)
        {
            // Counts every value under the given key in a fresh load of the user pol file,
            // comparing key paths case-insensitively. Callers use this count as the highest
            // numbered name to delete.
            int valCount = 0;

            PolFile polFile = new PolFile();
            polFile.LoadFile(_lgpPath);
            
            regKeyPath = regKeyPath.ToLower();
            valCount = polFile.Entries.Where(n => n.KeyName.ToLower() == regKeyPath).Count();

            return valCount;
        }

        /// <summary>
        /// To be used for Chrome Desktop Mode for Windows 8 and newer
        /// </summary>
        private void setChromeDesktopMode()
        {
            // Written straight to the registry rather than through a pol file, so neither disable
            // nor clean removes it.
            RegistryKey regChromeMetroKey = Registry.CurrentUser.CreateSubKey(@"Software\Google\Chrome\Metro");
            regChromeMetroKey.SetValue("launch_mode", 0, RegistryValueKind.DWord);
            regChromeMetroKey.Close();
        }

        /// <summary>
        /// Create the default downloads folder for Chrome downloads (for non-admins only)
        /// </summary>
        /// <returns></returns>
        private string setChromeDownloadsPath()
        {
            // The parameterless form creates the folder if needed and returns its path.
            return setChromeDownloadsPath("create");
        }

        /// <summary>
        /// Create the default downloads folder for Chrome downloads (for non-admins only)
        /// </summary>
        /// <param name="state">Whether to create or remove the folder</param>
        /// <returns></returns>
        private string setChromeDownloadsPath(string state)
        {
            // The folder is ChromeDownloads under the edition's folder in the roaming
            // application-data folder.
            string downloadsPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            
            downloadsPath = Path.Combine(downloadsPath, "Alnenix\\" + _AppName + "\\ChromeDownloads");

            // Any state other than "delete" creates the folder, so the condition amounts to state
            // != "delete".
            if (state == "create" || state != "delete")
                if (!Directory.Exists(downloadsPath))
                    Directory.CreateDirectory(downloadsPath);

            if (state == "delete")
                if (Directory.Exists(downloadsPath))
                {
                    Directory.Delete(downloadsPath, true);
                    // After a delete, the returned path has "Alnenix\<edition>" added onto the
                    // removed folder's path. The only caller that uses the result passes "create".
                    downloadsPath = Path.Combine(downloadsPath, "Alnenix\\" + _AppName);
                }

            return downloadsPath;
        }
        #endregion


        #region Get Chrome Info

        public static bool IsChromeKioskMode()
        {
            // Returns true only when KioskMode exists in ChromeLockdownOpts and equals 1. A
            // missing key or value, or any other number, gives false. The value must be a DWORD
            // because it is unboxed with (int).
            RegistryKey insetKeyNode = Registry.CurrentUser.OpenSubKey("Software\\Alnenix\\" + _AppName + "\\ChromeLockdownOpts", false);
            if (insetKeyNode == null)
                return false;

            bool done = insetKeyNode.GetValue("KioskMode") != null;
            int value = 0;

            if (done)
                value = (int)insetKeyNode.GetValue("KioskMode");
            
            insetKeyNode.Close();

            return value == 1 ? true : false;
        }

        /// <summary>
        /// Uses the same read pattern as IsChromeKioskMode, applied to the NoCustomize value.
        /// </summary>
        public static bool IsNoChromeMenus()
        {
            RegistryKey insetKeyNode = Registry.CurrentUser.OpenSubKey("Software\\Alnenix\\" + _AppName + "\\ChromeLockdownOpts", false);
            if (insetKeyNode == null)
                return false;

            bool done = insetKeyNode.GetValue("NoCustomize") != null;
            int value = 0;

            if (done)
                value = (int)insetKeyNode.GetValue("NoCustomize");

            insetKeyNode.Close();

            return value == 1 ? true : false;
        }

        public static bool IsChromeBrowserResetClose()
        {
            // Needs Chrome lockdown to be enabled, a ResetDelay above 0 and RestartChrome equal to
            // 1. For example, ResetDelay 30 with RestartChrome 1 gives true, while ResetDelay 0
            // gives false.
            if (!IsChromeLockdownEnabled()) return false;

            RegistryKey insetKeyNode = Registry.CurrentUser.OpenSubKey("Software\\Alnenix\\" + _AppName + "\\ChromeLockdownOpts", false);
            if (insetKeyNode == null)
                return false;

            bool done = insetKeyNode.GetValue("ResetDelay") != null;
            bool done2 = insetKeyNode.GetValue("RestartChrome") != null;
            int value = 0;
            int value2 = 0;

            if (done)
                value = (int)insetKeyNode.GetValue("ResetDelay");
            
            if (done2)
                value2 = (int)insetKeyNode.GetValue("RestartChrome");

            insetKeyNode.Close();

            return value > 0 && value2 == 1 ? true : false;
        }

        public static bool IsChromeLockdownEnabled()
        {
            // One edition name returns true without reading the registry. Other editions read
            // EnableCrmLockdown from the edition's own key, not from ChromeLockdownOpts, and need
            // it to equal 1.
            if (_AppName == "SecureLockdown_v2_CM") return true;

            RegistryKey insetKeyNode = Registry.CurrentUser.OpenSubKey("Software\\Alnenix\\" + _AppName, false);
            if (insetKeyNode == null)
                return false;

            bool done = insetKeyNode.GetValue("EnableCrmLockdown") != null;
            int value = 0;

            if (done)
                value = (int)insetKeyNode.GetValue("EnableCrmLockdown");

            insetKeyNode.Close();

            return value == 1 ? true : false;
        }

        public static bool IsChromeDeleteCache()
        {
            // Uses the same DWORD-equals-1 pattern on the DeleteCache value.
            RegistryKey insetKeyNode = Registry.CurrentUser.OpenSubKey("Software\\Alnenix\\" + _AppName + "\\ChromeLockdownOpts", false);
            if (insetKeyNode == null)
                return false;

            bool done = insetKeyNode.GetValue("DeleteCache") != null;
            int value = 0;

            if (done)
                value = (int)insetKeyNode.GetValue("DeleteCache");

            insetKeyNode.Close();

            return value == 1 ? true : false;

        }
        #endregion


        #region Chrome URLs

        private bool isStartupHomepagesEnabled()
        {
            // Returns true only when EnableHomepageURLs equals 1. SetChromePreferences uses it to
            // decide whether to write startup pages into Preferences.
            RegistryKey insetKeyNode = Registry.CurrentUser.OpenSubKey("Software\\Alnenix\\" + _AppName + "\\ChromeLockdownOpts", false);
            if (insetKeyNode == null)
                return false;

            bool done = insetKeyNode.GetValue("EnableHomepageURLs") != null;
            int value = 0;

            if (done)
                value = (int)insetKeyNode.GetValue("EnableHomepageURLs");

            insetKeyNode.Close();

            return value == 1 ? true : false;
        }

        private string getChromeMainHomepageURL()
        {
            // Reads MainHomepageURL from the HomepageURLs subkey. A missing key or value gives an
            // empty string, which callers treat as no homepage configured. A value that is not a
            // string fails the cast and also gives an empty string.
            RegistryKey insetKeyNode = Registry.CurrentUser.OpenSubKey("Software\\Alnenix\\" + _AppName + "\\ChromeLockdownOpts\\HomepageURLs", false);
            if (insetKeyNode == null)
                return string.Empty;

            string value = string.Empty;

            try
            {
                value = (string)insetKeyNode.GetValue("MainHomepageURL", string.Empty);
            }
            catch { return string.Empty; }

            insetKeyNode.Close();

            return value;
        }

        /// <summary>
        /// Get the registry entry of allowed URL's
        /// </summary>
        /// <param name="regPath"></param>
        /// <returns></returns>
        public static List<string> GetChromeURLsList(string regPath)
        {
            // Delegates to the two-argument overload, passing this edition's name.
            return GetChromeURLsList(_AppName, regPath);
        }

        /// <summary>
        /// Retrieves the Chrome URLs List from the registry
        /// </summary>
        /// <param name="appName"></param>
        /// <param name="regPath"></param>
        /// <returns></returns>
        public static List<string> GetChromeURLsList(string appName, string regPath)
        {
            // Reads URLCount and the values "1".."n" from regPath, skipping values that are
            // missing or empty; with count 3 and value "2" empty, two URLs come back. The result
            // is null, not an empty list, when the key is missing or the count is 0 or less.
            List<string> strUrlList = null;

            if (General.IsHKCURegkeyExist(regPath))
            {
                int numUrls = General.GetRegVal<int>(regPath, "URLCount");

                if (numUrls > 0)
                {
                    strUrlList = new List<string>();
                    string currVal = string.Empty;

                    // Skip 0 as it's used for reference purposes in registry
                    for (var j = 0; j < numUrls; j++)
                    {
                        currVal = General.GetRegVal<string>(regPath, (j + 1).ToString());
                        if (currVal != null)
                        {
                            if (currVal != "")
                            {
                                strUrlList.Add(currVal);
                            }
                        }
                    }
                }
            }

            return strUrlList;
        }
        #endregion
        
        #region Chrome App Functions

        public static string GetCurrentChromeProfileName(string rootFolder)
        {
            // Picks the profile folder name from Chrome's Local State JSON. It tries
            // profile.last_used first, then app_list.profile, then the first entry of
            // profile.last_active_profiles. If any step fails or no usable value is found, the
            // result is "Default".
            string chromeProfileName = "Default";

            string chromeLocalStateFile = Path.Combine(rootFolder, "Local State");
            
            if (File.Exists(chromeLocalStateFile))
            {
                EventLog elog = new EventLog("Application");
                elog.Source = "Secure Lockdown";

                try
                {
                    // A missing profile object or last_active_profiles list surfaces as a
                    // NullReferenceException and is logged. Every exception path still returns
                    // "Default".
                    AppListRoot appListRoot = JsonConvert.DeserializeObject<AppListRoot>(File.ReadAllText(chromeLocalStateFile));

                    if (!String.IsNullOrEmpty(appListRoot.profile.last_used))       // NEW
                    {
                        chromeProfileName = appListRoot.profile.last_used;
                        return chromeProfileName;
                    }
                    
                    if (appListRoot.app_list != null && !String.IsNullOrEmpty(appListRoot.app_list.profile))        // OLD
                    {
                        chromeProfileName = appListRoot.app_list.profile;
                        return chromeProfileName;
                    }
                    
                    if (!String.IsNullOrEmpty(appListRoot.profile.last_active_profiles[0]))     // MAYBE NEWER THAN NEW
                        chromeProfileName = appListRoot.profile.last_active_profiles[0];


                }
                catch (NullReferenceException e)
                {
                    elog.WriteEntry("Could not create Chrome profileName object: " + e.Message, EventLogEntryType.Error, 1184);
                }
                catch (ArgumentOutOfRangeException)
                {
                    //Eat this error. Exists on Beta version of chrome. Invalid Key 'last_used'
                    //Ends up using 'last_active_profiles[0]'
                }
                catch (Exception e)
                {
                    elog.WriteEntry("Problem reading Chrome 'Local State' file: " + e.Message, EventLogEntryType.Error, 1186);
                }
            }

            return chromeProfileName;
        }

        private static List<string> getChromeAppFolders(string extensionsRootFolder)
        {
            // Returns the top-level subfolders of the given folder that themselves contain at
            // least one subfolder, so empty ID folders are left out. A missing root folder gives
            // an empty list.
            IEnumerable<string> query = Enumerable.Empty<string>();

            if (Directory.Exists(extensionsRootFolder))
            {
                query = Directory.GetDirectories(extensionsRootFolder, "*", SearchOption.TopDirectoryOnly).Where(subdirectory => Directory.GetDirectories(subdirectory).Any());
            }

            return query.ToList<string>();
        }

        /// <summary>
        /// Gets the chrome manifest files as a list - first in list is the newest app entry
        /// </summary>
        /// <returns></returns>
        private static List<ChromeAppManifestFiles> getChromeAppManifestFilesList()
        {
            // For each extension folder of the current profile, finds every manifest.json below it
            // and keeps only the one with the newest creation time, tagged with the folder name as
            // ExtID. Any exception discards the whole list and is logged. A missing Extensions
            // folder is also logged and gives an empty list.
            EventLog elog = new EventLog("Application");
            elog.Source = "Secure Lockdown";

            var chromeAppManifestFiles = new List<ChromeAppManifestFiles>();

            string chromeCurrProfileName = GetCurrentChromeProfileName(_chromeUserDataPath);
            string chromeUsrDataPath = Path.Combine(_chromeUserDataPath, chromeCurrProfileName + "\\Extensions");

            if (Directory.Exists(chromeUsrDataPath))
            {
                try
                {
                    var chromeExtDirs = getChromeAppFolders(chromeUsrDataPath);

                    if (chromeExtDirs.Count > 0)
                    {
                        for (int i = 0; i < chromeExtDirs.Count; i++)
                        {
                            var files = new DirectoryInfo(chromeExtDirs[i]).GetFiles("manifest.json", SearchOption.AllDirectories);

                            List<ChromeAppManifestFiles> newSortedList = new List<ChromeAppManifestFiles>();

                            for (int j = 0; j < files.Count(); j++)
                            {
                                newSortedList.Add(
                                    new ChromeAppManifestFiles() 
                                    { 
                                        ExtID = new DirectoryInfo(chromeExtDirs[i]).Name,
                                        ProfileName = chromeCurrProfileName, 
                                        FolderPath = files[j].FullName, 
                                        CreatedDate = files[j].CreationTime
                                    });
                            }

                            // Sorting by CreationTime in descending order and taking First keeps
                            // the newest manifest when an extension folder holds several version
                            // folders.
                            if (files.Count() > 0) chromeAppManifestFiles.Add(newSortedList.OrderByDescending(t => t.CreatedDate).First());
                        }
                    }
                }
                catch (Exception e)
                {
                    elog.WriteEntry("Could not get Chrome App Manifest Files list with error: " + e.Message, EventLogEntryType.Error, 0x468);
                    chromeAppManifestFiles = new List<ChromeAppManifestFiles>();
                }
            }
            else
            {
                elog.WriteEntry("Chrome '" + chromeUsrDataPath + "' path not found. Could not build Chrome App Manifest Files list.", EventLogEntryType.Error, 0x467);
            }

            return chromeAppManifestFiles;
        }

        /// <summary>
        /// Get a list of Chrome Apps from the current Chrome profile
        /// </summary>
        /// <returns></returns>
        public static List<ChromeAppListInfo> GetChromeAppListInfo()
        {
            // The parameterless form lists apps only.
            return GetChromeAppListInfo(false);
        }

        /// <summary>
        /// Get a list of Chrome Apps/Extensions from the current Chrome profile
        /// </summary>
        /// <returns></returns>
        public static List<ChromeAppListInfo> GetChromeAppListInfo(bool isExt)
        {
            // Turns each chosen manifest into a ChromeAppListInfo. It parses the manifest,
            // resolves __MSG_ placeholders for the name and description from the default locale's
            // messages.json, and finds the icon listed under key "128". It keeps apps, meaning
            // manifests with an app section, when isExt is false, and extensions without one when
            // isExt is true.
            List<ChromeAppListInfo> chromeAppList = new List<ChromeAppListInfo>();
            
            // All manifest files
            List<ChromeAppManifestFiles> allManfestFiles = getChromeAppManifestFilesList();

            if (allManfestFiles.Count > 0)
            {
                EventLog elog = new EventLog("Application");
                elog.Source = "Secure Lockdown";

                try
                {
                    // Loop through all manifest files and get app/extension info
                    for (int i = 0; i < allManfestFiles.Count; i++)
                    {
                        ChromeAppListInfo chromeAppListRoot;
                        string path = string.Empty;
                        bool hasAppLanguages;

                        // Json.NET matches property names case-insensitively, so keys such as
                        // "name" and "default_locale" fill Name and Default_locale. The "128" key
                        // is renamed to "_128" first because a C# property name cannot start with
                        // a digit.
                        try
                        {
                            // Get app details
                            chromeAppListRoot = JsonConvert.DeserializeObject<ChromeAppListInfo>(File.ReadAllText(allManfestFiles[i].FolderPath).Replace("\"128\":", "\"_128\":"));
                            // Get folder path
                            path = Path.GetDirectoryName(allManfestFiles[i].FolderPath);
                            // Check to see if language files are in the expected folder
                            hasAppLanguages = chromeAppListRoot.Default_locale != null ? true : false;
                        }
                        catch (Exception e)
                        {
                            elog.WriteEntry("Manifest file doesn't physically exist yet. Chrome probably hasn't loaded the new extensions yet: " + e.Message, EventLogEntryType.Error, 0x4a6);
                            // A manifest that fails to read skips only this entry.
                            continue;
                        }

                        string name = string.Empty;
                        string description = string.Empty;

                        try
                        {
                            // Localized lookup runs only when the manifest names a default locale.
                            // If the resolved name ends up empty, the raw manifest Name and
                            // Description are used instead.
                            if (hasAppLanguages)
                            {
                                // A placeholder such as "__MSG_appName__" becomes the lookup key
                                // "appname": the prefix is removed, then every remaining "__", and
                                // the result is lowercased. A plain name like "My App" simply
                                // becomes "my app".
                                string jsonStrName = chromeAppListRoot.Name.Replace("__MSG_", string.Empty).Replace("__", string.Empty).ToLower();
                                string jsonStrDesc = chromeAppListRoot.Description.Replace("__MSG_", string.Empty).Replace("__", string.Empty).ToLower();

                                string jsonObj;
                                JObject chromeAppTitle;

                                //Obtain internationalized message from messages.json
                                try
                                {
                                    jsonObj = File.ReadAllText(path + "\\_locales\\" + chromeAppListRoot.Default_locale + "\\messages.json");
                                    // Every case-insensitive occurrence of the key in
                                    // messages.json is rewritten to its lowercase form, so
                                    // "appName" there becomes "appname" and the case-sensitive
                                    // JObject lookup below can find it.
                                    jsonObj = Regex.Replace(jsonObj, jsonStrName, jsonStrName, RegexOptions.IgnoreCase);
                                    jsonObj = Regex.Replace(jsonObj, jsonStrDesc, jsonStrDesc, RegexOptions.IgnoreCase);
                                    chromeAppTitle = JObject.Parse(jsonObj);
                                }
                                catch { chromeAppTitle = new JObject(); }

                                //Check name
                                try
                                {
                                    // The message value's Parent is its "message" property, whose
                                    // single child is the string itself. If any piece is missing,
                                    // an exception is thrown and the name falls back to the key
                                    // with its first letter upper-cased. The description falls
                                    // back to the lowercase key.
                                    IList<JToken> results_app_name = chromeAppTitle[jsonStrName]["message"].Parent.ToList();
                                    name = results_app_name[0].Value<string>();
                                }
                                catch { name = General.UppercaseFirst(jsonStrName); }

                                //Check description
                                try
                                {
                                    IList<JToken> results_app_desc = chromeAppTitle[jsonStrDesc]["message"].Parent.ToList();
                                    description = results_app_desc[0].Value<string>();
                                }
                                catch { description = jsonStrDesc; }


                                //Validate
                                if (name == string.Empty) hasAppLanguages = false;
                            }
                        }
                        catch (Exception e)
                        {
                            elog.WriteEntry("Problem reading manifest file: " + e.Message, EventLogEntryType.Error, 0x4a7);
                        }

                        string iconPath = string.Empty;

                        try
                        {
                            // Icon paths in the manifest use '/', which is converted to a
                            // backslash before combining with the manifest's folder. A missing
                            // icon entry or a missing file leaves IconPath empty.
                            iconPath = Path.Combine(path, chromeAppListRoot.Icons._128.Replace("/", "\\"));
                            if (!File.Exists(iconPath)) iconPath = string.Empty;
                        }
                        catch
                        {
                            iconPath = string.Empty;
                        }

                        // Apps are added only when isExt is false and the manifest has an app
                        // section. One fixed extension ID is always left out of the app list.
                        try
                        {
                            // Apps only
                            if (!isExt && chromeAppListRoot.App != null && allManfestFiles[i].ExtID != "nmmhkkegccagdldgiimedpiccmgmieda")
                            {
                                chromeAppList.Add(new ChromeAppListInfo
                                {
                                    ExtID = allManfestFiles[i].ExtID,
                                    Default_locale = chromeAppListRoot.Default_locale,
                                    Name = hasAppLanguages ? name : chromeAppListRoot.Name,
                                    Description = hasAppLanguages ? description : chromeAppListRoot.Description,
                                    ProfileName = allManfestFiles[i].ProfileName,
                                    Update_url = chromeAppListRoot.Update_url,
                                    IconPath = iconPath,
                                    Kiosk_enabled = chromeAppListRoot.Kiosk_enabled,
                                    Manifest_version = chromeAppListRoot.Manifest_version,
                                    Offline_enabled = chromeAppListRoot.Offline_enabled,
                                    Version = chromeAppListRoot.Version
                                });
                            }
                        }
                        catch (Exception e)
                        {
                            elog.WriteEntry("Could not add app at location (" + path + "): " + e.Message, EventLogEntryType.Error, 0x4ab);
                        }

                        // Extensions are the manifests without an app section. The fixed-ID
                        // exclusion used for apps is not applied here.
                        try
                        {
                            // Extensions only
                            if (isExt && chromeAppListRoot.App == null)
                            {
                                chromeAppList.Add(new ChromeAppListInfo
                                {
                                    ExtID = allManfestFiles[i].ExtID,
                                    Default_locale = chromeAppListRoot.Default_locale,
                                    Name = hasAppLanguages ? name : chromeAppListRoot.Name,
                                    Description = hasAppLanguages ? description : chromeAppListRoot.Description,
                                    ProfileName = allManfestFiles[i].ProfileName,
                                    Update_url = chromeAppListRoot.Update_url,
                                    IconPath = iconPath,
                                    Kiosk_enabled = chromeAppListRoot.Kiosk_enabled,
                                    Manifest_version = chromeAppListRoot.Manifest_version,
                                    Offline_enabled = chromeAppListRoot.Offline_enabled,
                                    Version = chromeAppListRoot.Version
                                });
                            }
                        }
                        catch (Exception e)
                        {
                            elog.WriteEntry("Could not add extension at location (" + path + "): " + e.Message, EventLogEntryType.Error, 0x4ac);
                        }
                    }
                }
                catch (Exception e)
                {
                    elog.WriteEntry("Could not add extension with error: " + e.Message, EventLogEntryType.Error, 0x4ad);
                }
            }
            return chromeAppList;
        }

        /// <summary>
        /// Get a list of Chrome Extensions and/or Apps with the full path of the extension/apps's manifest file
        /// </summary>
        /// <returns></returns>
        public static List<PolEntry> GetChromeExtensionsListFromRegistry()
        {
            // All four categories are requested: built-in, installed, ignore and custom.
            return GetChromeExtensionsListFromRegistry(true, true, true, true);
        }

        /// <summary>
        /// Get the list of extensions in the Registry
        /// </summary>
        /// <returns></returns>
        public static List<PolEntry> GetChromeExtensionsListFromRegistry(bool getBuiltIn, bool getInstalled, bool getIgnore, bool getCustom)
        {
            // Reads ExtCount and the values "1".."n" from the Extensions subkey, each in the form
            // "name;id;url". It keeps entries whose category was requested: the names <BUILT-IN>,
            // <INSTALLED> and <IGNORE> are categories, and any other name counts as custom.
            // Entries with an empty ID are dropped, and each entry lands in at most one category.
            List<PolEntry> currChromeSavedExtensions = new List<PolEntry>();
            string registryInsetPath = ("Software\\Alnenix\\" + _AppName + "\\ChromeLockdownOpts\\Extensions");
            
            if (General.IsHKCURegkeyExist(registryInsetPath))
            {
                int numExts = General.GetRegVal<int>(registryInsetPath, "ExtCount");
                
                if (numExts > 0)
                {
                    string strCurrVal = string.Empty;
                    string name = string.Empty;
                    string ext = string.Empty;
                    string url = string.Empty;
                    int pos1 = 0, pos2 = 0;

                    // Skip 0 as it's used for reference purposes in registry
                    for (var j = 0; j < numExts; j++)
                    {
                        strCurrVal = General.GetRegVal<string>(registryInsetPath, (j + 1).ToString());

                        if (strCurrVal != null)
                        {
                            pos1 = strCurrVal.IndexOf(";", 0);
                            pos2 = strCurrVal.IndexOf(";", pos1+1);
                            name = pos1 > 0 ? strCurrVal.Substring(0, pos1) : "";
                            ext = pos2 > 0 ? strCurrVal.Substring(pos1 + 1, pos2 - (pos1 + 1)) : "";
                            url = strCurrVal.Substring(strCurrVal.IndexOf(";", pos2) + 1);

                            if (ext != "")
                            {
                                if (name == "<BUILT-IN>" && getBuiltIn)
                                {
                                    // Built-in extensions
                                    currChromeSavedExtensions.Add(new PolEntry { Name = name, Extension = ext, URL = url });
                                }

                                if (name == "<INSTALLED>" && getInstalled)
                                {
                                    // Installed Chrome Apps (automatically placeholdered) by sec lock
                                    currChromeSavedExtensions.Add(new PolEntry { Name = name, Extension = ext, URL = url });
                                }

                                if (name == "<IGNORE>" && getIgnore)
                                {
                                    // PlayBox installed extensions or apps
                                    currChromeSavedExtensions.Add(new PolEntry { Name = name, Extension = ext, URL = url });
                                }

                                if (name != "<BUILT-IN>" && name != "<INSTALLED>" && name != "<IGNORE>" && getCustom)
                                {
                                    // Custom extensions/apps (plus anything else added to the registry)
                                    currChromeSavedExtensions.Add(new PolEntry { Name = name, Extension = ext, URL = url });
                                }
                            }
                        }
                    }
                }
            }

            return currChromeSavedExtensions;
        }

        public static bool ValidateAppID(string value)
        {
            // Accepts exactly 32 ASCII letters of either case. A 32-letter ID passes, while 31
            // letters, or any digit or symbol, fails.
            if (value.Length != 32)
                return false;
            else if (!Regex.IsMatch(value, @"^[a-zA-Z]+$"))
                return false;
            else
                return true;
        }
        #endregion


        #region Chrome Info

        /// <summary>
        /// Gets the application version information about the local Google Chrome browser
        /// </summary>
        /// <returns></returns>
        public static string GetChromeInfo()
        {
            return GetChromeInfo("version");
        }

        /// <summary>
        /// Gets the application version information about the local Google Chrome browser
        /// </summary>
        /// <param name="infoType">Use 'version' or 'exepath' to return the version number or the exe location</param>
        /// <returns></returns>
        public static string GetChromeInfo(string infoType)
        {
            // Reads the default value of the chrome.exe App Paths key under HKLM, using
            // Wow6432Node on 64-bit systems. It returns the exe path for "exepath" and the file
            // version for "version", both matched case-insensitively. It returns "not installed"
            // when the key or the file is missing, and "invalid parameter" for any other infoType.
            object exePath;

            if (General.Is64Bit())
                exePath = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe", "", null);
            else
                exePath = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe", "", null);
            
            if (exePath == null)
                return "not installed";
            
            if (File.Exists(exePath.ToString()))
            {
                if (infoType.ToLower() == "exepath") return exePath.ToString();
                if (infoType.ToLower() == "version") return FileVersionInfo.GetVersionInfo(exePath.ToString()).FileVersion;
            }
            else
            {
                return "not installed";
            }

            return "invalid parameter";
        }
        #endregion


        #region Close Chrome

        public static void CloseChromeGracefully()
        {
            #region Tell Chrome to close gracefully
            
            // Asks Chrome to close first. Only if a chrome.exe process is still running is it
            // killed, followed by a 200 ms pause and CleanChromePreferences, which itself waits up
            // to about 5 seconds for the lockfile.
            General.CloseUserUIProcess("chrome.exe");
            
            #endregion

            #region Kill 'Chrome.exe' Process
            
            if (General.isProcessRunning("chrome.exe", true))
            {
                General.KillCurrentUserProcess("chrome");
                Thread.Sleep(200);
                ChromeFuncs.CleanChromePreferences();
            }

            #endregion
        }

        #endregion


        /// <summary>
        /// Returns Dependencies for Crome apps that should be available to the user after reset close
        /// </summary>
        /// <returns></returns>
        public static List<PolEntry> GetAppsDefaultList()
        {
            // Returns a fixed list of nine force-install entries named "1".."9", all sharing one
            // update URL. Nothing is read from the registry.
            List<PolEntry> ret = new List<PolEntry>();
            
            ret.Add(new PolEntry { Name = "1", Extension = "nloplhgjobaomjdppnbcdjfgbefifbdo", URL = "https://clients2.google.com/service/update2/crx" });
            ret.Add(new PolEntry { Name = "2", Extension = "dicbmffoeojggnfnnnibkndfhjckgebn", URL = "https://clients2.google.com/service/update2/crx" });
            ret.Add(new PolEntry { Name = "3", Extension = "cgpppfbmlkiajbldalahojmaibgicope", URL = "https://clients2.google.com/service/update2/crx" });
            ret.Add(new PolEntry { Name = "4", Extension = "dpmakngbhbmdlihlhoipbafeninmgonj", URL = "https://clients2.google.com/service/update2/crx" });
            ret.Add(new PolEntry { Name = "5", Extension = "dhlagiopomidlaidbbfinboojeedbbng", URL = "https://clients2.google.com/service/update2/crx" });
            ret.Add(new PolEntry { Name = "6", Extension = "ilcmohdkjfcfekfmpdppgoaaemgdmhaa", URL = "https://clients2.google.com/service/update2/crx" });
            ret.Add(new PolEntry { Name = "7", Extension = "jhakaggbplnmbjcchakoncckailahjhj", URL = "https://clients2.google.com/service/update2/crx" });
            ret.Add(new PolEntry { Name = "8", Extension = "obgbgecgadcagmhnanalmklenjajimld", URL = "https://clients2.google.com/service/update2/crx" });
            ret.Add(new PolEntry { Name = "9", Extension = "gmdgbdlpbnhiogedlhmdiceocbgcbpgi", URL = "https://clients2.google.com/service/update2/crx" });

            return ret;
        }

        /// <summary>
        /// Sets all Chrome settings for homepages and startup
        /// </summary>
        public void SetChromePreferences()
        {
            // Edits the current profile's Preferences JSON directly rather than through policy. It
            // forces the homepage when MainHomepageURL is set, and installs the startup list when
            // EnableHomepageURLs is on and at least one URL exists. The whole object is
            // re-serialized compactly and overwrites the file, so the compact form stays matchable
            // by cleanChromePreferenceFile. If the file does not exist, nothing happens.
            string homepageURL = getChromeMainHomepageURL();
            bool startupHomepages = isStartupHomepagesEnabled();
            IList<string> _startupPages = GetChromeURLsList(_AppName, "Software\\Alnenix\\" + _AppName + "\\ChromeLockdownOpts\\HomepageURLs");

            string chromeProfile = GetCurrentChromeProfileName(_chromeUserDataPath);
            string preferencesPath = Path.Combine(Path.Combine(_chromeUserDataPath, chromeProfile), "Preferences");

            if (File.Exists(preferencesPath))
            {
                // Untyped DeserializeObject returns a JObject for a JSON object, so the dynamic
                // indexers below read and write its properties.
                dynamic item = JsonConvert.DeserializeObject(File.ReadAllText(preferencesPath));

                // Deal with Homepage URL
                if (homepageURL != string.Empty)
                {
                    item["homepage_is_newtabpage"] = false;
                    item["homepage"] = homepageURL;
                }

                // Deal with Startup Homepages
                if (startupHomepages && _startupPages != null && _startupPages.Count > 0)
                {
                    // jarr holds the startup URLs in registry order, empty values already removed.
                    JArray jarr = new JArray(_startupPages.ToArray());

                    // There are three cases. With no session object, one is created with
                    // restore_on_startup 4 and the URL list. A session without startup_urls gets
                    // the list added. An existing list is replaced by merging with
                    // MergeArrayHandling.Replace. restore_on_startup is set only in the first
                    // case.
                    if (item["session"] == null)
                    {
                        item["session"] = 
                            new JObject(
                                new JProperty("restore_on_startup", 4),
                                new JProperty("startup_urls", new JArray(jarr))
                            );
                    }
                    else if (item["session"]["startup_urls"] == null)
                    {
                        item["session"]["startup_urls"] = jarr;
                    }
                    else
                    {
                        item["session"]["startup_urls"].Merge(jarr, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
                    }
                }

                // Convert back to JSON
                string newJsonData = JsonConvert.SerializeObject(item);

                // Write out to file
                File.WriteAllText(preferencesPath, newJsonData);
            }
        }
        #region Json2Class StartupPages

        /// <summary>
        /// Holds the parts of Chrome's Local State file that GetCurrentChromeProfileName reads; all
        /// other keys in the file are ignored during deserialization.
        /// </summary>
        private class AppListRoot
        {
            public AppList app_list { get; set; }
            public Profile profile { get; set; }
        }

        /// <summary>
        /// The profile section of Local State: last_used is the first choice for the profile name,
        /// and the first entry of last_active_profiles is the last choice.
        /// </summary>
        private class Profile
        {
            public string last_used { get; set; }
            public IList<string> last_active_profiles { get; set; }
        }
        #endregion

        /// <summary>
        /// Removes the 'User Data\Profile' folder and subsequent folders and all contents
        /// </summary>
        public static void DeleteCurrentChromeProfileFolderContents()
        {
            // Empties the current profile folder by deleting its files and then each subfolder
            // recursively, while keeping the folder itself. Exceptions go to the caller, and a
            // missing folder makes GetFiles throw.
            string chromeSrcProfileFolder = Path.Combine(_chromeUserDataPath, GetCurrentChromeProfileName(_chromeUserDataPath));
            DirectoryInfo di = new DirectoryInfo(chromeSrcProfileFolder);

            try
            {
                foreach (FileInfo file in di.GetFiles())
                {
                    file.Delete();
                }
                foreach (DirectoryInfo subDirectory in di.GetDirectories())
                {
                    subDirectory.Delete(true);
                }
            }
            catch (System.Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Gets the size in MB of the current Chrome profile folder
        /// </summary>
        /// <returns></returns>
        public static long GetChromeCurrentProlileFolderSize()
        {
            // Returns the profile size in megabytes of 1,000,000 bytes, excluding the Cache
            // subfolder, or -1 when the profile folder is missing. Each total is divided
            // separately with integer division, so 25,600,000 bytes overall and 3,400,000 in Cache
            // give 25 − 3 = 22.
            string chromeSrcProfileFolder = Path.Combine(_chromeUserDataPath, GetCurrentChromeProfileName(_chromeUserDataPath));

            if (Directory.Exists(chromeSrcProfileFolder))
            {
                DirectoryInfo di = new DirectoryInfo(chromeSrcProfileFolder);
                DirectoryInfo diCache = new DirectoryInfo(Path.Combine(chromeSrcProfileFolder, "Cache"));
                long dirSize = di.EnumerateFiles("*", SearchOption.AllDirectories).Sum(fi => fi.Length) / 1000000;
                long dirSizeCache = diCache.EnumerateFiles("*", SearchOption.AllDirectories).Sum(fi => fi.Length) / 1000000;

                return dirSize - dirSizeCache;
            }

            return -1;
        }

        /// <summary>
        /// Uncompresses the Chrome profile folder to the current user's Chrome profile folder
        /// </summary>
        /// <returns>Uncompress Failed/Uncompress Succeeded</returns>
        public static string UncompressChromeProfileFolder()
        {
            // The default source is ChromeProfileFolder.zip beside the running assembly, the same
            // file the parameterless compress writes.
            string sourcePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ChromeProfileFolder.zip");
            return UncompressChromeProfileFolder(sourcePath);
        }

        /// <summary>
        /// Uncompresses the Chrome profile folder to the current user's Chrome profile folder
        /// </summary>
        /// <param name="sourcePath">Zip file containing a case sensitive root directory matching the Chrome profile root folder such as 'Profile 5'</param>
        /// <returns>Uncompress Failed/Uncompress Succeeded</returns>
        public static string UncompressChromeProfileFolder(string sourcePath)
        {
            // Only the folder holding the source is checked, not the zip file itself. A missing
            // zip surfaces as an exception from ExtractToDirectory and is returned as an
            // "Uncompress Failed" message.
            if (!Directory.Exists(Path.GetDirectoryName(sourcePath)))
                return "Uncompress Failed: Source file not found: " + Path.GetDirectoryName(sourcePath);

            string chromeSrcProfileFolder = Path.Combine(_chromeUserDataPath, GetCurrentChromeProfileName(_chromeUserDataPath));

            if (Directory.Exists(chromeSrcProfileFolder))
            {
                try 
                {
                    // Entries are extracted inside the current profile folder. ExtractToDirectory
                    // throws when an entry's file already exists, and that failure is returned as
                    // a message rather than thrown.
                    ZipFile.ExtractToDirectory(sourcePath, chromeSrcProfileFolder);
                }
                catch (Exception e) 
                {
                    return "Uncompress Failed: " + e.Message;
                }

                return "Uncompress Succeeded";
            }

            return "Uncompress Failed: Chrome profile folder not found: " + chromeSrcProfileFolder;
        }

        /// <summary>
        /// Compresses the current user's Chrome profile folder to ChromeProfileFolder.zip in the SecureLockdown home program folder
        /// </summary>
        /// <returns>Compress Failed/Compress Succeeded</returns>
        public static string CompressChromeCurrentProlileFolder()
        {
            // The default target is ChromeProfileFolder.zip beside the running assembly.
            string destinationPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ChromeProfileFolder.zip");
            return CompressChromeCurrentProlileFolder(destinationPath);
        }

        /// <summary>
        /// Compresses the current user's Chrome profile folder to the specified path. Excludes the cache folder
        /// </summary>
        /// <param name="destinationPath">Zip file name to store data (MUST BE SPECIFIED WITH PATH). Make sure the zip file doesn't already exist.</param>
        /// <returns>Compress Failed/Compress Succeeded</returns>
        public static string CompressChromeCurrentProlileFolder(string destinationPath)
        {
            if (!Directory.Exists(Path.GetDirectoryName(destinationPath)))
                return "Compress Failed: Destination folder not found: " + destinationPath;
            
            string chromeSrcProfileFolder = Path.Combine(_chromeUserDataPath, GetCurrentChromeProfileName(_chromeUserDataPath));

            if (Directory.Exists(chromeSrcProfileFolder))
            {
                try 
                { 
                    // Archives the profile folder's contents without the folder's own name, since
                    // includeBaseDirectory is false, and skips any path containing "\Cache\". For
                    // example, "...\Default\Cache\data_0" is left out while
                    // "...\Default\Preferences" is kept. The filter test is case-sensitive.
                    ZipHelper.CreateFromDirectory(chromeSrcProfileFolder, destinationPath, CompressionLevel.Optimal, false, Encoding.UTF8, 
                        fileName => !fileName.Contains(@"\Cache\")
                    );
                }
                catch (Exception e) 
                {
                    return "Compress Failed: " + e.Message;
                }
            }
            else return "Compress Failed: Chrome profile folder not found: " + chromeSrcProfileFolder;

            return "Compress Succeeded";
        }

        #region Json2Cs LoginDataAppSearch Classes

        /// <summary>
        /// Classes to use to make algorithm cleaner and smaller
        /// </summary>
        public class AppList
        {
            /// <summary>
            /// Holds app_list.profile from Local State, the second choice for the profile name in
            /// GetCurrentChromeProfileName.
            /// </summary>
            public string profile { get; set; }
        }

        /// <summary>
        /// Describes one chosen manifest per extension folder. ExtID is the folder name, FolderPath
        /// holds the manifest file's full path, and CreatedDate is its creation time, used to pick
        /// the newest.
        /// </summary>
        private class ChromeAppManifestFiles
        {
            public string ExtID { get; set; }
            public string FolderPath { get; set; }
            public string ProfileName { get; set; }
            public DateTime CreatedDate { get; set; }
        }

        public class ChromeAppTitle
        {
            public AppDesc appDesc { get; set; }
            public AppName appName { get; set; }
        }

        public class AppDesc
        {
            public string description { get; set; }
            public string message { get; set; }
        }

        public class AppName
        {
            public string description { get; set; }
            public string message { get; set; }
        }

        public class Icons
        {
            /// <summary>
            /// Filled from the manifest's "128" icon key after GetChromeAppListInfo renames it to
            /// "_128" in the raw text.
            /// </summary>
            public string _128 { get; set; }
        }

        public class App
        {
            public Background background { get; set; }
        }

        public class Background
        {
            public IList<string> scripts { get; set; }
        }

        public class ChromeAppListInfo : INotifyPropertyChanged
        {
            // Custom property not in chrome manifest file, but is used by saver lockdown for this property
            private bool _savedApp;
            /// <summary>
            /// This value is not read from the manifest. It is the only property that raises
            /// PropertyChanged, so listeners are notified of changes to it alone.
            /// </summary>
            public bool Saved_app
            {
                get { return _savedApp; }
                set
                {
                    _savedApp = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("Saved_app"));
                }
            }

            /// <summary>
            /// Only presence matters here: a non-null App marks a manifest as an app, and null
            /// marks it as an extension.
            /// </summary>
            public App App { get; set; }
            public string ExtID { get; set; }
            public string Description { get; set; }
            public string ProfileName { get; set; }
            public Icons Icons { get; set; }
            public string IconPath { get; set; }
            public string Default_locale { get; set; }
            public bool Kiosk_enabled { get; set; }
            public int Manifest_version { get; set; }
            public string Minimum_chrome_version { get; set; }
            public string Name { get; set; }
            public bool Offline_enabled { get; set; }
            public string Update_url { get; set; }
            public string Version { get; set; }

            public event PropertyChangedEventHandler PropertyChanged;

            private void OnPropertyChanged(PropertyChangedEventArgs e)
            {
                if (PropertyChanged != null)
                    PropertyChanged(this, e);
            }
        }
        #endregion

        /// <summary>
        /// Chrome preferences and caching
        /// </summary>
        #region Chrome Preferences
        #region Json2Cs Chrome Preferences Classes
        public class PolEntry
        {
            /// <summary>
            /// For entries from the pol file, Name is the pol value name; for registry entries, it
            /// is a category tag or label. Extension is the ID and URL the update URL, written
            /// together as "id;url".
            /// </summary>
            public string Name { get; set; }
            public string Extension { get; set; }
            public string URL { get; set; }
        }

        public class ChromePreferencesRoot
        {
            public bool homepage_is_newtabpage { get; set; }
            public string homepage { get; set; }
            public Session session { get; set; }
        }

        public class Session
        {
            public string restore_on_startup { get; set; }
            public IList<string> startup_urls { get; set; }
        }
        #endregion
        #endregion

        /// <summary>
        /// Recursively gets relative file paths from passed file paths
        /// </summary>
        /// <param name="names">Current diretory file paths. Usually created with Directory.GetFiles(sourceFolder, "*", SearchOption.AllDirectories).</param>
        /// <param name="sourceFolder">Source folder contained in source zip file</param>
        /// <param name="includeBaseName"></param>
        /// <returns></returns>
        private static string[] GetEntryNames(string[] names, string sourceFolder, bool includeBaseName)
        {
            // Strips sourceFolder plus one separator from each full path to get zip entry names.
            // With includeBaseName true, the parent folder is stripped instead, so the folder's
            // own name stays at the start of each entry. A null or empty array gives an empty
            // result.
            if (names == null || names.Length == 0)
                return new string[0];

            if (includeBaseName)
                sourceFolder = Path.GetDirectoryName(sourceFolder);

            int length = string.IsNullOrEmpty(sourceFolder) ? 0 : sourceFolder.Length;
            // For sourceFolder "C:\U\Default" (length 12, no trailing separator), length becomes
            // 13, so "C:\U\Default\Prefs" becomes "Prefs". With includeBaseName, the parent "C:\U"
            // gives 5, and the entry is "Default\Prefs".
            if (length > 0 && sourceFolder != null && sourceFolder[length - 1] != Path.DirectorySeparatorChar && sourceFolder[length - 1] != Path.AltDirectorySeparatorChar)
                length++;

            var result = new string[names.Length];
            for (int i = 0; i < names.Length; i++)
                result[i] = names[i].Substring(length);

            return result;
        }


        /// <summary>
        /// Some functions that have the name ZipHelper have been extracted directly out of the ZipFile class.
        /// This has been done because passing an array of directory file information (as was done with  files.Select(f => f.FullName).ToArray(); 
        /// is not as efficient as just passing the directory name alone
        /// There's no blank "CreateFromDirectory" call that allows access to the ZipArchive object for the ZipFileExtensions.CreateEntryFromFile function this functionality
        /// </summary>
        public static class ZipHelper
        {
            public static void CreateFromDirectory(string sourceDirectoryName, string destinationArchiveFileName, CompressionLevel compressionLevel, bool includeBaseDirectory, Encoding entryNameEncoding, 
                Predicate<string> filter)
            {
                // Zips every file under sourceDirectoryName whose full path passes filter, naming
                // each entry relative to the source. A null or empty path throws
                // ArgumentNullException before any file is created.
                if (string.IsNullOrEmpty(sourceDirectoryName))
                {
                    throw new ArgumentNullException("sourceDirectoryName");
                }
                if (string.IsNullOrEmpty(destinationArchiveFileName))
                {
                    throw new ArgumentNullException("destinationArchiveFileName");
                }

                // Get a directory and subdirectory file list to process
                string[] files = Directory.GetFiles(sourceDirectoryName, "*", SearchOption.AllDirectories);
                // Entry names are computed for all files up front, so entryNames[i] stays aligned
                // with files[i] even when filter later rejects a file.
                string[] entryNames = GetEntryNames(files, sourceDirectoryName, includeBaseDirectory);
                
                // FileMode.Create overwrites an existing archive. The inner using closes the
                // ZipArchive before the stream, so the archive's directory is written before the
                // file is closed.
                using (FileStream fileStream = new FileStream(destinationArchiveFileName, FileMode.Create))
                {
                    using (ZipArchive zipArchive = new ZipArchive(fileStream, ZipArchiveMode.Create))
                    {
                        for (int i = 0; i < files.Length; i++)
                        {
                            // filter receives the full file path, not the entry name.
                            if (filter(files[i]))
                                zipArchive.CreateEntryFromFile(files[i], entryNames[i], compressionLevel);
                        }
                    }
                }
                
            }
        }
    }
}
