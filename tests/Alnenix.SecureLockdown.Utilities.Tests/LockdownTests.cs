/*
 * Drives SetChromeLockdown and SetChromeLockdownBrief against options seeded in the registry, then
 * reads the user and machine Registry.pol files back to check the Chrome policies, numbered URL
 * lists and side effects they leave. Each test seeds its options with SetOptions or SetValues, or
 * seeds the policy file with WritePol, before calling the lockdown. Several tests run enable,
 * disable and clean in turn on one ChromeFuncs instance. They check that each call undoes what an
 * earlier one wrote while entries under other keys stay in place.
 */
using System.IO;
using System.Linq;
using Alnenix.LGP;
using Microsoft.Win32;
using Xunit;

namespace Alnenix.SecureLockdown.Utilities.Tests
{
    /// <summary>
    /// SetChromeLockdown, SetChromeLockdownBrief and SaveLocalGroupPolicy: the Registry.pol files they leave
    /// </summary>
    public class LockdownTests : LockdownTestBase
    {
        /// <summary>
        /// The URL lists are stored as subkeys of the Chrome policy key, with one numbered value
        /// per URL.
        /// </summary>
        private const string BlacklistKey = ChromePolicyKey + "\\URLBlacklist";
        private const string WhitelistKey = ChromePolicyKey + "\\URLWhitelist";

        [Fact]
        public void EnableWritesBaseOptionHomepageAndListPolicies()
        {
            SetValues(Registry.LocalMachine, WindowsVersionKey, "CurrentMajorVersionNumber", 10, "CurrentMinorVersionNumber", 0);
            SetOptions("NoOpenDialog", 1, "NoPrinting", 1, "NoDownloads", 1, "NoIncognitoMode", 1, "SafeBrowsing", 1, "NoSavePasswords", 1,
                       "NoChromeLogin", 1, "NoAutoFill", 1, "NoWebStore", 1, "NoHistory", 1, "NoAddressBarSearch", 1, "NoFullscreen", 1,
                       "NoBookmarkBar", 1, "NoEditBookmark", 1, "NoHomeButton", 1, "NoChromeUpdates", 1, "EnableHomepageURLs", 1);
            SetValues(Registry.CurrentUser, OptsKey + "\\HomepageURLs", "MainHomepageURL", "https://home.example/", "URLCount", 2, "1", "https://a.example/", "2", "https://b.example/");

            new ChromeFuncs().SetChromeLockdown("enable");

            PolFile polFile = ReadPol();
            string expected = "DeveloperToolsDisabled=1 AllowOutdatedPlugins=0 PasswordManagerEnabled=0 SupervisedUserCreationEnabled=0 DisableScreenshots=0 " +
                              "BackgroundModeEnabled=0 BrowserAddPersonEnabled=0 BrowserGuestModeEnabled=0 AllowFileSelectionDialogs=0 DisablePrintPreview=1 " +
                              "PrintingEnabled=0 IncognitoModeAvailability=1 IncognitoEnabled=0 SafeBrowsingEnabled=1 ForceSafeSearch=1 DisableSafeBrowsingProceedAnyway=1 " +
                              "SigninAllowed=0 AutoFillEnabled=0 HideWebStoreIcon=1 SavingBrowserHistoryDisabled=1 DefaultSearchProviderEnabled=0 FullscreenAllowed=0 " +
                              "BookmarkBarEnabled=0 EditBookmarksEnabled=0 ShowHomeButton=0 HomepageLocation=https://home.example/ HomepageIsNewTabPage=0 RestoreOnStartup=4";
            // Each pair is split on '=', so none of the expected values may contain '=' or a
            // space. Name and value are compared as one string so that a failure shows which
            // policy differs.
            foreach (string[] policy in expected.Split(' ').Select(n => n.Split('=')))
                Assert.Equal(policy[0] + "=" + policy[1], policy[0] + "=" + PolValue(polFile, ChromePolicyKey, policy[0]));

            Assert.Equal(new[] { "1=https://a.example/", "2=https://b.example/" }, PolList(polFile, ChromePolicyKey + "\\RestoreOnStartupURLs"));
            string[] blacklist = PolList(polFile, BlacklistKey);
            Assert.Equal("1=file:///C:/", blacklist[0]);
            // Skip(86) starts at zero-based index 86, which holds the entry numbered 87. Both
            // pages come from NoDownloads and NoHistory being set.
            Assert.Equal(new[] { "87=chrome://downloads/", "88=chrome://chrome/history/" }, blacklist.Skip(86).Take(2));
            // NoChromeUpdates is expected to reach the machine policy file, not the user one.
            Assert.Equal("0", PolValue(ReadPol(GroupPolicySection.Machine), "SOFTWARE\\Policies\\Google\\Update", "UpdateDefault"));
            // With NoDownloads set, the directory named by the policy has to exist on disk.
            Assert.True(Directory.Exists(PolValue(polFile, ChromePolicyKey, "DownloadDirectory")));
            Assert.Equal(3, GetValue(Registry.CurrentUser, ZonesKey, "1806"));
            // Launch mode is expected here because the version seeded above is 10.0.
            Assert.Equal(0, GetValue(Registry.CurrentUser, @"Software\Google\Chrome\Metro", "launch_mode"));
        }

        [Fact]
        public void DisableAndCleanRemoveWhatEnableWrote()
        {
            // This entry has nothing to do with Chrome, so disable and clean must both leave it in
            // place.
            WritePol("Software\\Policies\\Other", "Keep", "yes");
            SetOptions("NoPrinting", 1, "NoDownloads", 1, "NoChromeUpdates", 1, "EnableHomepageURLs", 1);
            SetValues(Registry.CurrentUser, OptsKey + "\\HomepageURLs", "MainHomepageURL", "https://home.example/", "URLCount", 1, "1", "https://a.example/");
            ChromeFuncs chromeFuncs = new ChromeFuncs();

            chromeFuncs.SetChromeLockdown("enable");
            // The path is read before disable so that the test can then check the folder has been
            // removed.
            string downloadsPath = PolValue(ReadPol(), ChromePolicyKey, "DownloadDirectory");
            chromeFuncs.SetChromeLockdown("disable");

            Assert.Equal(new[] { "Keep=yes" }, ReadPol().Entries.Select(n => n.ValueName + "=" + n.StringValue));
            Assert.Empty(ReadPol(GroupPolicySection.Machine).Entries);
            Assert.False(Directory.Exists(downloadsPath));
            // After disable, the zone value is expected back at 1, where enable had set it to 3.
            Assert.Equal(1, GetValue(Registry.CurrentUser, ZonesKey, "1806"));

            // clean removes the option policies even after their flags are turned off
            SetOptions("NoPrinting", 0, "NoDownloads", 0, "NoIncognitoMode", 1, "SafeBrowsing", 1);
            chromeFuncs.SetChromeLockdown("enable");
            // By now the registry no longer says which policies the earlier enable wrote.
            SetOptions("NoIncognitoMode", 0, "SafeBrowsing", 0, "NoChromeUpdates", 0, "EnableHomepageURLs", 0);
            chromeFuncs.SetChromeLockdown("clean");

            // Clean has to reach the same end state as disable: only the foreign entry remains.
            Assert.Equal(new[] { "Keep=yes" }, ReadPol().Entries.Select(n => n.ValueName + "=" + n.StringValue));
            Assert.Empty(ReadPol(GroupPolicySection.Machine).Entries);
        }

        [Fact]
        public void BriefLockdownAddsBackgroundModeAndKeepsTheRest()
        {
            // This entry is seeded so the test can check that the brief lockdown keeps it.
            WritePol(ChromePolicyKey, "HomepageLocation", "https://home.example/");

            new ChromeFuncs().SetChromeLockdownBrief();

            // The file is read only after SaveLocalGroupPolicy reports success, so the assertion
            // checks what was saved.
            Assert.True(ChromeFuncs.SaveLocalGroupPolicy());
            // The expected order puts the existing entry first and the new one after it.
            Assert.Equal(new[] { "HomepageLocation=https://home.example/", "BackgroundModeEnabled=0" }, PolList(ReadPol(), ChromePolicyKey));
        }

        [Fact]
        public void EnableReplacesOlderValuesAndKeepsOtherEntries()
        {
            // WritePol takes key, name and value triples, so this seeds two entries: the foreign
            // one and an old blacklist entry 1.
            WritePol("Software\\Policies\\Other", "Keep", "yes", ChromePolicyKey + "\\URLBlacklist", "1", "http://old.example/");
            PolFile polFile = ReadPol();
            polFile.SetDWORDValue(ChromePolicyKey, "PasswordManagerEnabled", 1);
            // The key and value name are written in lower case. The test then expects the
            // mixed-case lookup to return the enabled value, so enable must replace this entry
            // without regard to case.
            polFile.SetDWORDValue("software\\policies\\google\\chrome", "developertoolsdisabled", 0);
            polFile.SaveFile(PolPath(GroupPolicySection.User));
            SetOptions("NoSavePasswords", 1);

            new ChromeFuncs().SetChromeLockdown("enable");

            polFile = ReadPol();
            Assert.Equal("0", PolValue(polFile, ChromePolicyKey, "PasswordManagerEnabled"));
            Assert.Equal("1", PolValue(polFile, ChromePolicyKey, "DeveloperToolsDisabled"));
            // The old entry 1 is overwritten rather than kept alongside the new list.
            Assert.Equal("file:///C:/", PolValue(polFile, BlacklistKey, "1"));
            Assert.Equal("yes", PolValue(polFile, "Software\\Policies\\Other", "Keep"));
        }

        [Fact]
        public void AllowListModeBlocksAllButListedSitesAndBlockListModeAppendsPages()
        {
            SetOptions("EnableAllowedSites", 1, "NoHistory", 1);
            // "*.example.com" is expected in the allow list as "example.com", without the leading
            // "*.".
            SetValues(Registry.CurrentUser, OptsKey + "\\AllowedURLs", "URLCount", 2, "1", "*.example.com", "2", "intranet.local");
            // Each extension value holds a name, an ID and an update URL separated by semicolons.
            // Only the ID is expected to reach the allow list.
            SetValues(Registry.CurrentUser, OptsKey + "\\Extensions", "ExtCount", 1, "1", "Custom;aaaabbbbccccddddeeeeffffgggghhhh;https://upd.example/");
            ChromeFuncs chromeFuncs = new ChromeFuncs();

            chromeFuncs.SetChromeLockdown("enable");

            PolFile polFile = ReadPol();
            // In allow-list mode the block list holds only "*", so every site not on the allow
            // list is blocked.
            Assert.Equal(new[] { "1=*" }, PolList(polFile, BlacklistKey));
            string[] whitelist = PolList(polFile, WhitelistKey);
            // Listed sites come first, then the fixed internal pages and extension IDs, with the
            // custom extension's ID at position 5.
            Assert.Equal(new[] { "1=example.com", "2=intranet.local", "3=chrome://uber-frame/", "4=chrome-extension://eahjicmbdpfmeiepfoinaimkceoonpnc/",
                                 "5=chrome-extension://aaaabbbbccccddddeeeeffffgggghhhh/", "6=chrome://downloads/" }, whitelist.Take(6));
            // NoHistory keeps the history pages out of the allow list.
            Assert.DoesNotContain(whitelist, n => n.Contains("history"));

            chromeFuncs.SetChromeLockdown("disable");
            // StartsWith also matches any subkey under either list key.
            Assert.DoesNotContain(ReadPol().Entries, n => n.KeyName.StartsWith(BlacklistKey) || n.KeyName.StartsWith(WhitelistKey));

            SetOptions("EnableAllowedSites", 0);
            chromeFuncs.SetChromeLockdown("enable");

            polFile = ReadPol();
            Assert.Empty(PolList(polFile, WhitelistKey));
            Assert.Equal(new[] { "86=chrome://restart/", "87=chrome://chrome/history/", "88=chrome://history/", "89=chrome://history-frame/" }, PolList(polFile, BlacklistKey).Skip(85));
        }

        [Fact]
        public void KioskModeLeavesOutFullscreenBookmarkAndHomeButtonPolicies()
        {
            SetOptions("KioskMode", 1, "NoFullscreen", 1, "NoBookmarkBar", 1, "NoEditBookmark", 1, "NoHomeButton", 1, "NoWebStore", 1);

            new ChromeFuncs().SetChromeLockdown("enable");

            PolFile polFile = ReadPol();
            Assert.Equal("1", PolValue(polFile, ChromePolicyKey, "HideWebStoreIcon"));
            // In kiosk mode these four are left out even though their flags are set, while
            // HideWebStoreIcon is still written.
            foreach (string policy in new[] { "FullscreenAllowed", "BookmarkBarEnabled", "EditBookmarksEnabled", "ShowHomeButton" })
                Assert.Null(PolValue(polFile, ChromePolicyKey, policy));
        }

        [Fact]
        public void MissingOptionsKeyOrEmptyHomepageWritesNoSuchPolicy()
        {
            // With no options key at all, enable writes nothing, not even the base policies.
            new ChromeFuncs().SetChromeLockdown("enable");
            Assert.Empty(ReadPol().Entries);

            // Writing a value under the HomepageURLs subkey makes the options key exist, so the
            // base policies appear. The empty homepage is skipped.
            SetValues(Registry.CurrentUser, OptsKey + "\\HomepageURLs", "MainHomepageURL", "");
            new ChromeFuncs().SetChromeLockdown("enable");

            PolFile polFile = ReadPol();
            Assert.Equal("1", PolValue(polFile, ChromePolicyKey, "DeveloperToolsDisabled"));
            Assert.Null(PolValue(polFile, ChromePolicyKey, "HomepageLocation"));
            Assert.Null(PolValue(polFile, ChromePolicyKey, "HomepageIsNewTabPage"));
        }

        [Fact]
        public void DesktopModeIsSetFromWindows8On()
        {
            SetOptions("NoWebStore", 1);
            // Only CurrentVersion is seeded here; the first test sets the major and minor version
            // numbers instead.
            SetValues(Registry.LocalMachine, WindowsVersionKey, "CurrentVersion", "6.1");
            new ChromeFuncs().SetChromeLockdown("enable");
            Assert.Null(GetValue(Registry.CurrentUser, @"Software\Google\Chrome\Metro", "launch_mode"));

            // Version 6.2 is the first one expected to get launch mode 0.
            SetValues(Registry.LocalMachine, WindowsVersionKey, "CurrentVersion", "6.2");
            new ChromeFuncs().SetChromeLockdown("enable");
            Assert.Equal(0, GetValue(Registry.CurrentUser, @"Software\Google\Chrome\Metro", "launch_mode"));
        }
    }
}
