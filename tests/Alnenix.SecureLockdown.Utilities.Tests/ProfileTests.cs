/*
 * Exercises ChromeFuncs' handling of the Chrome "User Data" folder under the test base's paths:
 * profile selection from Local State, app and extension listing, crash-marker clean-up, closing
 * Chrome, reset to a default copy, writing homepage and startup pages into Preferences, and
 * zipping the profile. Each test builds the files it needs with WriteFile and then checks the
 * files or values ChromeFuncs leaves. Most helpers are static and take their paths from the same
 * data folder the tests write into. The process test relies on /bin/sleep, copied under the name
 * "chrome".
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Alnenix.SecureLockdown.Utilities.Tests
{
    /// <summary>
    /// Chrome's "User Data" folder: profiles, apps, preferences, crash markers and the profile zip
    /// </summary>
    public class ProfileTests : LockdownTestBase
    {
        /// <summary>
        /// Every test that does not set a profile in Local State expects this folder to be used.
        /// </summary>
        private static readonly string _defaultProfilePath = Path.Combine(UserDataPath, "Default");

        [Fact]
        public void ProfileNameComesFromLocalStateElseDefault()
        {
            string localState = Path.Combine(UserDataPath, "Local State");
            // With no Local State file, the name falls back to "Default".
            Assert.Equal("Default", ChromeFuncs.GetCurrentChromeProfileName(UserDataPath));

            WriteFile(localState, "{\"profile\":{\"last_used\":\"Profile 3\"}}");
            Assert.Equal("Profile 3", ChromeFuncs.GetCurrentChromeProfileName(UserDataPath));

            // An empty last_used falls through to app_list.profile.
            WriteFile(localState, "{\"profile\":{\"last_used\":\"\"},\"app_list\":{\"profile\":\"Profile 2\"}}");
            Assert.Equal("Profile 2", ChromeFuncs.GetCurrentChromeProfileName(UserDataPath));

            // When neither last_used nor app_list.profile is set, the first of
            // last_active_profiles is expected.
            WriteFile(localState, "{\"profile\":{\"last_active_profiles\":[\"Profile 4\"]},\"app_list\":{}}");
            Assert.Equal("Profile 4", ChromeFuncs.GetCurrentChromeProfileName(UserDataPath));

            // Without a "profile" object, app_list.profile alone is not used and the result stays
            // "Default".
            WriteFile(localState, "{\"app_list\":{\"profile\":\"Profile 2\"}}");
            Assert.Equal("Default", ChromeFuncs.GetCurrentChromeProfileName(UserDataPath));
        }

        [Fact]
        public void AppsAndExtensionsAreListedWithLocalisedNamesAndIcons()
        {
            // Extensions are laid out as Extensions/<id>/<version>.
            string appPath = Path.Combine(_defaultProfilePath, "Extensions", "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa", "1.0_0");
            // The __MSG_ names are expected to be resolved from
            // _locales/<default_locale>/messages.json. The "app" key marks this as an app.
            WriteFile(Path.Combine(appPath, "manifest.json"), "{\"name\":\"__MSG_appName__\",\"description\":\"__MSG_appDesc__\",\"default_locale\":\"en\"," +
                "\"app\":{\"background\":{\"scripts\":[\"main.js\"]}},\"icons\":{\"128\":\"icons/app_128.png\"},\"version\":\"1.0\",\"manifest_version\":2}");
            WriteFile(Path.Combine(appPath, "_locales", "en", "messages.json"), "{\"appName\":{\"message\":\"Calculator\"},\"appDesc\":{\"message\":\"Adds up\"}}");
            WriteFile(Path.Combine(appPath, "icons", "app_128.png"), "png");
            // There is no "app" key here, so this manifest counts as an extension.
            WriteFile(Path.Combine(_defaultProfilePath, "Extensions", "bbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbb", "2.1_0", "manifest.json"),
                "{\"name\":\"Ad Filter\",\"description\":\"Filters\",\"version\":\"2.1\",\"update_url\":\"https://upd.example/\"}");

            // Called without an argument, only the app is expected, not the extension.
            ChromeFuncs.ChromeAppListInfo app = Assert.Single(ChromeFuncs.GetChromeAppListInfo());
            Assert.Equal("aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa Calculator Adds up Default", app.ExtID + " " + app.Name + " " + app.Description + " " + app.ProfileName);
            Assert.True(File.Exists(app.IconPath));

            ChromeFuncs.ChromeAppListInfo extension = Assert.Single(ChromeFuncs.GetChromeAppListInfo(true));
            Assert.Equal("bbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbb Ad Filter https://upd.example/", extension.ExtID + " " + extension.Name + " " + extension.Update_url);
            // A manifest with no icons yields an empty IconPath, not null.
            Assert.Equal(string.Empty, extension.IconPath);
        }

        [Fact]
        public void CleanPreferencesRemovesTheLockfileAndCrashMarkers()
        {
            string crashed = "{\"profile\":{\"exit_type\":\"Crashed\",\"exited_cleanly\":false}}";
            WriteFile(Path.Combine(_defaultProfilePath, "Preferences"), crashed);
            WriteFile(Path.Combine(UserDataPath, "Profile 1", "Preferences"), crashed);
            WriteFile(Path.Combine(UserDataPath, "lockfile"), "");
            // A value of 0 here is the registry-side crash marker that clean must reset to 1.
            SetValues(Registry.CurrentUser, @"SOFTWARE\Google\Chrome\StabilityMetrics", "user_experience_metrics.stability.exited_cleanly", 0);

            Assert.True(ChromeFuncs.CleanChromePreferences());

            Assert.False(File.Exists(Path.Combine(UserDataPath, "lockfile")));
            foreach (string profile in new[] { "Default", "Profile 1" })
                Assert.Equal("{\"profile\":{\"exit_type\":\"Normal\",\"exited_cleanly\":true}}", File.ReadAllText(Path.Combine(UserDataPath, profile, "Preferences")));
            Assert.Equal(1, GetValue(Registry.CurrentUser, @"SOFTWARE\Google\Chrome\StabilityMetrics", "user_experience_metrics.stability.exited_cleanly"));
        }

        [Fact]
        public void CloseChromeEndsTheUsersChromeProcess()
        {
            string folder = Path.Combine(Path.GetTempPath(), "chrome-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The copy's file name "chrome" is what CloseChromeGracefully is expected to match on.
            File.Copy("/bin/sleep", Path.Combine(folder, "chrome"));

            using (Process chrome = Process.Start(new ProcessStartInfo(Path.Combine(folder, "chrome"), "60") { UseShellExecute = false }))
            {
                ChromeFuncs.CloseChromeGracefully();

                // The copy would sleep for 60 seconds, so exiting within 5 seconds shows
                // CloseChromeGracefully ended it.
                Assert.True(chrome.WaitForExit(5000));
            }
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ResetReplacesUserDataWithTheDefaultCopy()
        {
            WriteFile(Path.Combine(_defaultProfilePath, "Bookmarks"), "mine");
            // With no "User Data Default" copy, reset reports false and leaves the user's files
            // untouched.
            Assert.False(ChromeFuncs.ResetChromeToDefault());
            Assert.True(File.Exists(Path.Combine(_defaultProfilePath, "Bookmarks")));

            WriteFile(Path.Combine(ChromeDataPath, "User Data Default", "Default", "Preferences"), "{}");

            Assert.True(ChromeFuncs.ResetChromeToDefault());

            // After the reset, the copy's single Preferences file is the only file left; Bookmarks
            // is gone.
            Assert.Equal(new[] { Path.Combine(_defaultProfilePath, "Preferences") }, Directory.GetFiles(UserDataPath, "*", SearchOption.AllDirectories));
        }

        [Fact]
        public void PreferencesGetTheHomepageAndStartupPages()
        {
            string preferences = Path.Combine(_defaultProfilePath, "Preferences");
            WriteFile(preferences, "{\"session\":{\"event_log\":[]}}");
            SetOptions("EnableHomepageURLs", 1);
            // URLCount 0 means only the homepage is written, with no startup URLs.
            SetValues(Registry.CurrentUser, OptsKey + "\\HomepageURLs", "MainHomepageURL", "https://home.example/", "URLCount", 0);
            new ChromeFuncs().SetChromePreferences();
            Assert.Equal("https://home.example/", (string)JObject.Parse(File.ReadAllText(preferences))["homepage"]);

            // MainHomepageURL keeps the value set above; only the URL list changes.
            SetValues(Registry.CurrentUser, OptsKey + "\\HomepageURLs", "URLCount", 1, "1", "https://a.example/");
            new ChromeFuncs().SetChromePreferences();
            Assert.Equal(new[] { "https://a.example/" }, JObject.Parse(File.ReadAllText(preferences))["session"]["startup_urls"].Values<string>());

            // An existing startup_urls list is expected to be replaced rather than added to.
            WriteFile(preferences, "{\"session\":{\"restore_on_startup\":4,\"startup_urls\":[\"https://old.example/\"]}}");
            SetValues(Registry.CurrentUser, OptsKey + "\\HomepageURLs", "MainHomepageURL", "https://home.example/", "URLCount", 2, "1", "https://a.example/", "2", "https://b.example/");

            new ChromeFuncs().SetChromePreferences();

            JObject result = JObject.Parse(File.ReadAllText(preferences));
            Assert.Equal("https://home.example/", (string)result["homepage"]);
            Assert.False((bool)result["homepage_is_newtabpage"]);
            Assert.Equal(new[] { "https://a.example/", "https://b.example/" }, result["session"]["startup_urls"].Values<string>());
        }

        [Fact]
        public void ProfileFolderIsMeasuredZippedClearedAndRestored()
        {
            // The sizes are in characters of 'b' and 'c' so that the two files differ clearly in
            // size.
            WriteFile(Path.Combine(_defaultProfilePath, "Bookmarks"), new string('b', 3000000));
            WriteFile(Path.Combine(_defaultProfilePath, "Cache", "data_1"), new string('c', 2000000));
            string zipPath = Path.Combine(ChromeDataPath, "ChromeProfileFolder.zip");

            // The expected 3 matches the 3,000,000-character Bookmarks file alone, so the Cache
            // file is not expected to count toward the size.
            Assert.Equal(3, ChromeFuncs.GetChromeCurrentProlileFolderSize());
            Assert.Equal("Compress Succeeded", ChromeFuncs.CompressChromeCurrentProlileFolder(zipPath));
            ChromeFuncs.DeleteCurrentChromeProfileFolderContents();
            // Delete is expected to empty the profile folder without removing the folder itself.
            Assert.Empty(Directory.GetFileSystemEntries(_defaultProfilePath));
            Assert.Equal("Uncompress Succeeded", ChromeFuncs.UncompressChromeProfileFolder(zipPath));
            Assert.Equal(3000000, new FileInfo(Path.Combine(_defaultProfilePath, "Bookmarks")).Length);

            // Passing true includes the base folder name, and the filter drops any path containing
            // "Cache". The single expected entry is therefore "Default/Bookmarks", with a forward
            // slash.
            ChromeFuncs.ZipHelper.CreateFromDirectory(_defaultProfilePath, zipPath, CompressionLevel.Fastest, true, Encoding.UTF8, n => !n.Contains("Cache"));
            using (ZipArchive zip = ZipFile.OpenRead(zipPath))
                Assert.Equal(new[] { "Default/Bookmarks" }, zip.Entries.Select(n => n.FullName));
        }
    }
}
