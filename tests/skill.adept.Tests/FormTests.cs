/*
 * xUnit tests of the add-on's management form, which opens from the SKILL_Adept_Mngt menu. Most
 * tests drive the in-process client through Execute, using the same menu, click, set and show
 * commands the console takes, and check the text it returns or prints. The two tests that need a
 * restart run the add-on as a separate process through RunAddOn. All tests work on the portal data
 * copy that Client serves, and some rewrite its files before they run.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace skill.adept.Tests
{
    public class FormTests
    {
        private static string Open()
        {
            // Forms.AddEx rejects a second form with the same uid, so any form left open by an
            // earlier test is closed first.
            Client.CloseForms();
            Assert.Equal("ok", Client.App.Execute("menu SKILL_Adept_Mngt"));
            return Client.App.Execute("show");
        }

        [Fact]
        public void ModuleGridListsDownloadedModulesAndHidesTheOthers()
        {
            // Only sales 1.1 is delivered to the test token, so the grid row must show sales with
            // 1.1 followed by 1.2, and reports, which is absent from this map, must not appear at
            // all.
            File.WriteAllText(Path.Combine(Client.Data, "delivered.json"), "{ \"test-token\": { \"skill.adept.sales\": \"1.1\" } }");
            string shown = Open();
            Assert.Contains("skill.adept.sales | 1.1 | 1.2", shown);
            Assert.DoesNotContain("skill.adept.reports", shown);
        }

        [Fact]
        public void ChangeLogTabShowsThePortalsChangeLogForThisVersion()
        {
            Open();
            // Clicking Item_6 loads the portal page into the browser item, and show prints that
            // page's URL followed by its text.
            Client.App.Execute("click Item_6");
            string shown = Client.App.Execute("show");
            Assert.Contains("log/CHANGELOG?version=" + typeof(Main).Assembly.GetName().Version, shown);
            Assert.Contains("First release of the sales module.", shown);
        }

        [Fact]
        public void ProxyTabEnablesItsFieldsWithTheCheckBoxAndSavesOnlyWhatIsComplete()
        {
            Open();
            Client.App.Execute("click Item_5");
            // Clears the captured output so that only what the save prints is checked below.
            Client.Shown();
            // The click runs on another task, so a save that never returns fails the test after 30
            // seconds instead of hanging the test run.
            Assert.True(Task.Run(() => Client.App.Execute("click Item_12")).Wait(30000), "saving without a proxy type never ends");
            Assert.Contains("[form] closed SKILL_Adept_Mngt_Form", Client.Shown());

            Open();
            Client.App.Execute("click Item_5");
            // Item_26 stays disabled until the check box Item_19 is clicked.
            Assert.Equal("Item_26 is disabled", Client.App.Execute("set Item_26 proxy.local"));
            Client.App.Execute("click Item_19");
            Client.App.Execute("set Item_26 proxy.local");
            Client.Shown();
            Client.App.Execute("click Item_12");
            // A host on its own is incomplete: the error is shown and the form stays open.
            Assert.Contains("ERROR: You need to enter correct data when enable with proxy.", Client.Shown());
            Assert.Equal(1, Client.App.Forms.Count);

            Client.App.Execute("set Item_27 3128");
            Client.App.Execute("set Item_30 HTTP");
            Client.App.Execute("click Item_12");
            string shown = Client.Shown();
            Assert.Contains("Proxy saved", shown);
            Assert.Contains("[form] closed SKILL_Adept_Mngt_Form", shown);
        }

        [Fact]
        public void DownloadFetchesNewAndOutdatedModulesIntoModulesAndRestarts()
        {
            string manifest = Path.Combine(Client.Data, "manifest.json");
            File.Delete(Path.Combine(Client.Data, "delivered.json"));
            if (Directory.Exists(Client.Modules))
                Directory.Delete(Client.Modules, true);
            // Puts a module named ../escape first in the manifest's module list; the last
            // assertion below checks that no folder called escape appears beside the binaries, one
            // level above MODULES.
            File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("\"modules\": [", "\"modules\": [ {\"name\": \"../escape\", \"version\": \"1.0\"},"));

            try
            {
                // The empty command waits for the add-on to start again after the download.
                string shown = Client.RunAddOn("menu SKILL_Adept_Mngt", "click Item_2", "");
                // Two starts are expected: the first run and the restart after the download.
                Assert.Equal(2, shown.Split('\n').Count(l => l.Contains("Adept Completed.")));
                Assert.True(File.Exists(Path.Combine(Client.Modules, "skill.adept.sales", "skill.adept.sales.dll")));
                Assert.True(File.Exists(Path.Combine(Client.Modules, "skill.adept.reports", "skill.adept.reports.json")));
                Assert.Empty(Directory.GetFiles(Client.Modules, "*.zip"));
                Assert.False(Directory.Exists(Path.Combine(Client.Bin, "escape")));

                // Raising the version and changing the dll on the portal makes the installed
                // reports module outdated, so the second download must replace it.
                File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("\"2.0\"", "\"2.1\""));
                File.AppendAllText(Path.Combine(Client.Data, "modules", "skill.adept.reports", "skill.adept.reports.dll"), "2.1");
                Client.RunAddOn("menu SKILL_Adept_Mngt", "click Item_2", "");
                Assert.EndsWith("2.1", File.ReadAllText(Path.Combine(Client.Modules, "skill.adept.reports", "skill.adept.reports.dll")));
            }
            finally
            {
                // Copies the sample data back over the edited files, which undoes the manifest and
                // dll changes and restores any deleted file that the sample data holds.
                Client.CopyFolder(Path.Combine(Client.Bin, "portal-data"), Client.Data);
            }
        }

        [Fact]
        public void RestartStartsTheAddOnAgainAndEndsThisOne()
        {
            // The empty command waits for the second start, after clicking Item_16.
            string shown = Client.RunAddOn("menu SKILL_Adept_Mngt", "click Item_16", "");
            // The menu is added once on each of the two starts, while the shutdown line must
            // appear exactly once.
            Assert.Equal(2, shown.Split('\n').Count(l => l.Contains("[menu] added SKILL_Adept_Mngt")));
            Assert.Equal(1, shown.Split('\n').Count(l => l.Contains("[client] shutdown")));
        }
    }
}
