/*
 * Exercises ChromeFuncs' handling of the extension force-install list: seeds the user Registry.pol
 * through WritePol and the saved lists through the registry, runs one ChromeFuncs call, then reads
 * the Registry.pol back and compares the values in file order. PolEntry here is the ChromeFuncs
 * type with Name, Extension and URL fields, not the Registry.pol entry type.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using Xunit;
using PolEntry = Alnenix.SecureLockdown.Utilities.ChromeFuncs.PolEntry;

namespace Alnenix.SecureLockdown.Utilities.Tests
{
    /// <summary>
    /// The force-install list in Registry.pol and the saved lists in the registry
    /// </summary>
    public class ExtensionTests : LockdownTestBase
    {
        /// <summary>
        /// Each id is 32 letters, the form that InvalidAppIdsAreRejected shows ValidateAppID
        /// accepts.
        /// </summary>
        private const string IdA = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
        private const string IdB = "bbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbb";
        private const string IdC = "cccccccccccccccccccccccccccccccc";
        private const string Crx = "https://clients2.google.com/service/update2/crx";

        /// <summary>
        /// Saves the list the way the settings read it back: an ExtCount DWORD, then one
        /// "name;id;url" string per extension under value names counted from "1".
        /// </summary>
        private static void saveExtensions(params string[] extensions)
        {
            SetValues(Registry.CurrentUser, OptsKey + "\\Extensions", "ExtCount", extensions.Length);
            for (int i = 0; i < extensions.Length; i++)
                SetValues(Registry.CurrentUser, OptsKey + "\\Extensions", (i + 1).ToString(), extensions[i]);
        }

        [Fact]
        public void ExtensionsAndAppsReplaceTheForcelistWithTheSavedListAndStartupApp()
        {
            // Four old entries against three new ones show that entry 4 disappears, so the list is
            // replaced, not overwritten by index.
            WritePol(ForcelistKey, "1", "old1;u", ForcelistKey, "2", "old2;u", ForcelistKey, "3", "old3;u", ForcelistKey, "4", "old4;u");
            saveExtensions("<BUILT-IN>;" + IdA + ";" + Crx, "My extension;" + IdB + ";https://upd.example/");
            SetOptions("StartupAppSave", 1, "StartupAppID", IdC, "StartupAppUpdateURL", "https://app.example/");

            Assert.True(new ChromeFuncs().SetChromeExtensionsAndApps());

            // The saved name is dropped and each value is "id;url". The startup app follows the
            // two saved extensions as entry 3.
            Assert.Equal(new[] { "1=" + IdA + ";" + Crx, "2=" + IdB + ";https://upd.example/", "3=" + IdC + ";https://app.example/" }, PolList(ReadPol(), ForcelistKey));
        }

        [Fact]
        public void BypassIgnoreLeavesOutIgnoredExtensions()
        {
            saveExtensions("<IGNORE>;" + IdA + ";" + Crx, "<INSTALLED>;" + IdB + ";" + Crx);
            ChromeFuncs chromeFuncs = new ChromeFuncs();

            // With true the <IGNORE> entry is left out and IdB moves up to entry 1. With false
            // both entries are kept in saved order.
            chromeFuncs.SetChromeExtensionsAndApps(true);
            Assert.Equal(new[] { "1=" + IdB + ";" + Crx }, PolList(ReadPol(), ForcelistKey));

            chromeFuncs.SetChromeExtensionsAndApps(false);
            Assert.Equal(new[] { "1=" + IdA + ";" + Crx, "2=" + IdB + ";" + Crx }, PolList(ReadPol(), ForcelistKey));
        }

        [Fact]
        public void SetExtensionsKeepsSavedOnesOrClearsTheForcelist()
        {
            // IdC is not in the saved list, and IdA carries a different URL than its saved entry.
            WritePol(ForcelistKey, "1", IdC + ";https://unsaved.example/", ForcelistKey, "2", IdA + ";https://old.example/");
            saveExtensions("Custom;" + IdA + ";" + Crx, "Custom;" + IdB + ";" + Crx);
            ChromeFuncs chromeFuncs = new ChromeFuncs();

            Assert.True(chromeFuncs.SetChromeExtensions(true));
            // Sorted before comparing, so only the set of entries is asserted, not their order.
            // IdA takes its saved URL.
            Assert.Equal(new[] { "1=" + IdA + ";" + Crx, "2=" + IdB + ";" + Crx }, PolList(ReadPol(), ForcelistKey).OrderBy(n => n));

            // With false the whole forcelist is removed, saved extensions included.
            Assert.True(chromeFuncs.SetChromeExtensions(false));
            Assert.Empty(PolList(ReadPol(), ForcelistKey));
        }

        [Fact]
        public void GpoListIsReadInLowerCaseWithoutBlankEntries()
        {
            // The upper-case id and URL, the blank value and the entry under another key each test
            // a separate rule.
            WritePol(ForcelistKey, "1", IdA.ToUpper() + ";HTTPS://Upd.Example/", ForcelistKey, "2", "  ", ChromePolicyKey, "HomepageLocation", "x;y");
            ChromeFuncs chromeFuncs = new ChromeFuncs();

            List<PolEntry> entries = chromeFuncs.GetListOfGPOExtensions();

            // Name is the Registry.pol value name. The id and URL come back lower-cased, and both
            // the blank entry and the other key are skipped.
            Assert.Equal(new[] { "1 " + IdA + " https://upd.example/" }, entries.Select(n => n.Name + " " + n.Extension + " " + n.URL));
            Assert.True(chromeFuncs.IsExtensionExistInGPOList(IdA));
            Assert.False(chromeFuncs.IsExtensionExistInGPOList(IdB));
        }

        [Fact]
        public void RemovingExtensionsRenumbersTheRestFromOne()
        {
            WritePol(ForcelistKey, "1", IdA + ";u", ForcelistKey, "2", IdB + ";u", ForcelistKey, "3", IdC + ";u");

            // Only Extension is set, so the entry to remove is found by its id.
            new ChromeFuncs().RemoveUnsavedLockedChromeExtensions(new List<PolEntry> { new PolEntry { Extension = IdB } });

            // IdC moves from 3 to 2, leaving no gap in the numbering.
            Assert.Equal(new[] { "1=" + IdA + ";u", "2=" + IdC + ";u" }, PolList(ReadPol(), ForcelistKey));
        }

        [Fact]
        public void SavedListsAreReadFromTheRegistryByCategory()
        {
            // The fifth entry has an empty id.
            saveExtensions("<BUILT-IN>;" + IdA + ";" + Crx, "<INSTALLED>;" + IdB + ";" + Crx, "<IGNORE>;" + IdC + ";" + Crx,
                           "Mine;dddddddddddddddddddddddddddddddd;https://upd.example/", "No id;;" + Crx);
            string urlsKey = OptsKey + "\\AllowedURLs";
            // URLCount is 3, but the second URL is empty.
            SetValues(Registry.CurrentUser, urlsKey, "URLCount", 3, "1", "a.example", "2", "", "3", "c.example");

            // With no arguments the entry without an id is dropped and the rest keep their saved
            // order.
            Assert.Equal(new[] { "<BUILT-IN>", "<INSTALLED>", "<IGNORE>", "Mine" }, ChromeFuncs.GetChromeExtensionsListFromRegistry().Select(n => n.Name));
            // These flags keep the <BUILT-IN> and custom-named entries and drop <INSTALLED> and
            // <IGNORE>. The last call, below, keeps only the custom one.
            Assert.Equal(new[] { "<BUILT-IN>;" + IdA, "Mine;dddddddddddddddddddddddddddddddd" },
                         ChromeFuncs.GetChromeExtensionsListFromRegistry(true, false, false, true).Select(n => n.Name + ";" + n.Extension));
            Assert.Equal(new[] { "https://upd.example/" }, ChromeFuncs.GetChromeExtensionsListFromRegistry(false, false, false, true).Select(n => n.URL));
            Assert.Equal(new[] { "a.example", "c.example" }, ChromeFuncs.GetChromeURLsList(urlsKey));
            // Nothing creates HomepageURLs in this test, so a missing key gives null rather than
            // an empty list.
            Assert.Null(ChromeFuncs.GetChromeURLsList(OptsKey + "\\HomepageURLs"));
            Assert.All(ChromeFuncs.GetAppsDefaultList(), n => Assert.True(ChromeFuncs.ValidateAppID(n.Extension)));
        }

        [Fact]
        public void InvalidAppIdsAreRejected()
        {
            // Mixed case passes. A 31-letter id fails, and so does an id that contains digits.
            Assert.True(ChromeFuncs.ValidateAppID("abcdefghijklmnopABCDEFGHIJKLMNOP"));
            Assert.False(ChromeFuncs.ValidateAppID("abcdefghijklmnopABCDEFGHIJKLMNO"));
            Assert.False(ChromeFuncs.ValidateAppID("abcdefghijklmnopABCDEFGHIJKLMN01"));
        }
    }
}
