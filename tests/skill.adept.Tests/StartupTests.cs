using System;
using System.IO;
using skill.adept.modules.financials.sales;
using Xunit;

namespace skill.adept.Tests
{
    public class StartupTests
    {
        [Fact]
        public void FirstRunAsksForTheEnvironmentAndSavingItSkipsTheQuestionNextTime()
        {
            // With no locals file, the run counts as a first run and must ask for the environment.
            File.Delete(Client.Locals);
            Client.CloseForms();
            Client.Shown();

            new Main().Run();
            string shown = Client.Shown();
            Assert.Contains("Adept Tax Numbers Complete.", shown);
            Assert.Contains("Chose your Adept enviroment", shown);
            Assert.Contains("Adept Completed.", shown);
            // The run completes while leaving the environment form open, and the sales module
            // stays locked with no licence loaded.
            Assert.Equal("SKILL_Adept_Mngt_Enviroment_Form", Client.App.Forms.ActiveForm.UniqueID);
            Assert.Contains("501234567", SapB1.GetInstance().Info.VatNumber);
            Assert.True(SalesModule.GetInstance().Locked);

            // Clicking Item_2 with nothing chosen still answers ok but writes no locals file.
            Assert.Equal("ok", Client.App.Execute("click Item_2"));
            Assert.False(File.Exists(Client.Locals));
            // After choosing stage in Item_1, the click saves {"type":"stage"} and closes every
            // form.
            Client.App.Execute("set Item_1 stage");
            Client.App.Execute("click Item_2");
            Assert.Contains("\"type\":\"stage\"", File.ReadAllText(Client.Locals));
            Assert.Equal(0, Client.App.Forms.Count);
            Client.Shown();

            // Now that the environment is saved, a second run skips the question.
            new Main().Run();
            shown = Client.Shown();
            Assert.DoesNotContain("Chose your Adept enviroment", shown);
            Assert.Contains("Adept Completed.", shown);
        }
    
        [Fact]
        public void WithoutASavedEnvironmentThePortalHostIsProductions()
        {
            File.Delete(Client.Locals);
            // A fresh domain gives AdeptService new singletons, so the host is worked out from the
            // missing locals file and not from an earlier test's state.
            AppDomain domain = AppDomain.CreateDomain("host", null, AppDomain.CurrentDomain.SetupInformation);
            domain.DoCallBack(AskHost);
            Assert.Equal("app", domain.GetData("host"));
            AppDomain.Unload(domain);
        }

        static void AskHost()
        {
            skill.adept.bridge.ConfigFacade.GetInstance().PortalUrl = "{0}";
            AppDomain.CurrentDomain.SetData("host", AdeptService.GetInstance().GetHost());
        }

        [Fact]
        public void LaterRunsOpenTheManagementFormOnlyWhenAModuleDiffersFromThePortal()
        {
            // A saved dev environment and the modules copied from the test data give a starting
            // point that matches the portal.
            File.WriteAllText(Client.Locals, "{\"type\":\"dev\"}");
            if (Directory.Exists(Client.Modules))
                Directory.Delete(Client.Modules, true);
            Client.CopyFolder(Path.Combine(Client.Data, "modules"), Client.Modules);
            Client.CloseForms();

            new Main().Run();
            Assert.Equal(0, Client.App.Forms.Count);

            // Appending a space changes the file's bytes without changing its JSON content, which
            // is enough to count as differing from the portal.
            File.AppendAllText(Path.Combine(Client.Modules, "skill.adept.reports", "skill.adept.reports.json"), " ");
            new Main().Run();
            Assert.Equal("SKILL_Adept_Mngt_Form", Client.App.Forms.ActiveForm.UniqueID);
            Assert.Contains("Adept Completed.", Client.Shown());
        }
    }
}
