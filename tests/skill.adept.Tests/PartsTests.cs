using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace skill.adept.Tests
{
    public class PartsTests
    {
        public PartsTests()
        {
            Client.Shown();
        }

        [Fact]
        public void LicenceUnlocksOnlyForItsModuleAndVatNumberWithTheLockFile()
        {
            // The licence ties one module to one VAT number; the third CheckLicense argument names
            // the lock file instead.
            var licenses = new List<AdpLicense> { new AdpLicense { module = "skill.adept.sales", vatnumber = "501234567" } };
            LicenseFacade facade = LicenseFacade.GetInstance();
            // The lock file is looked for under DEV or PROD, following the service's environment
            // flag, then under the module's own folder.
            string folder = Path.Combine(Client.Modules, AdeptService.GetInstance().DevEnvironment ? "DEV" : "PROD", "skill.adept.sales");
            try
            {
                // With no licence data loaded, even the matching module and VAT number stay
                // locked.
                Assert.Equal("LOCKED", facade.CheckLicense("skill.adept.sales", "501234567", "0020000001"));
                facade.SetData(licenses, facade.Environment);
                // Licence data alone is not enough: without the .lck file named after the third
                // argument, the module stays locked.
                Assert.Equal("LOCKED", facade.CheckLicense("skill.adept.sales", "501234567", "0020000001"));
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "0020000001.lck"), "");
                // With the lock file in place, a wrong VAT number (here) or a wrong module (next
                // line) still locks, so only the exact pair unlocks.
                Assert.Equal("LOCKED", facade.CheckLicense("skill.adept.sales", "999999999", "0020000001"));
                Assert.Equal("LOCKED", facade.CheckLicense("skill.adept.reports", "501234567", "0020000001"));
                Assert.Equal("UNLOCK", facade.CheckLicense("skill.adept.sales", "501234567", "0020000001"));
            }
            finally
            {
                // Clearing the licences restores the shared facade for later tests, and the
                // recursive delete removes the lock file with its folder.
                facade.SetData(null, facade.Environment);
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void LogWritesTheDateHeaderOnceAndAppendsLines()
        {
            // The log keeps one file per type per day, named from the type and the yyyyMMdd date.
            string file = Path.Combine(Configs.GetInstance().Paths.Log, "PartsTests_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
            // Deleting the file first makes the first Save start a new file, which is why the date
            // header is expected on the first line.
            File.Delete(file);
            Log.GetInstance().Save(typeof(PartsTests), "first");
            Log.GetInstance().Save(typeof(PartsTests), new InvalidOperationException("second"));
            string[] lines = File.ReadAllLines(file);
            Assert.Equal("[" + DateTime.Now.ToString("yyyy-MM-dd") + "]", lines[0]);
            Assert.EndsWith("=> first", lines[1]);
            // A logged exception shows its message followed by the " !@# " separator.
            Assert.Contains("=> second !@# ", lines[2]);
            // Three lines means the header was written once and the second Save only appended.
            Assert.Equal(3, lines.Length);
        }

        [Fact]
        public void HelperHashesTextLikeFilesAndTriesTheFolderForWriteAccess()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "abc");
            // File.WriteAllText with no encoding writes UTF-8 without a byte-order mark, so the
            // file holds exactly the bytes of "abc" and both hashes must match.
            Assert.Equal(Helper.GetMD5HashFromFile(file), Helper.GetMd5Hash("abc"));
            Assert.True(Helper.HasWriteAccessToFolder(Path.GetTempPath()));
            // A folder with a fresh GUID name does not exist, so the check must report false.
            Assert.False(Helper.HasWriteAccessToFolder(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())));
        }

        [Fact]
        public void EncryptionDecryptsWhatItEncryptedWithTheKeyFromTheSettings()
        {
            EncryptionUtils utils = EncryptionUtils.GetInstance();
            string secret = utils.EncryptData("proxy password");
            Assert.NotEqual("proxy password", secret);
            Assert.Equal("proxy password", utils.DecryptData(secret));
            // The one-argument overload uses the configured EncryptionKey, and equal key and input
            // give equal output.
            Assert.Equal(utils.EncryptData(skill.adept.bridge.ConfigFacade.GetInstance().EncryptionKey, "x"), utils.EncryptData("x"));
            // Decrypting with a different key throws instead of returning other text.
            Assert.ThrowsAny<Exception>(() => utils.DecryptData("another key", secret));
        }

        [Fact]
        public void HttpUtilsSendsTheBearerTokenAndEachVerb()
        {
            Assert.Contains("skill.adept.sales", new HttpUtils(Client.Url + "modules/allHash").GetData());
            HttpUtils modules = new HttpUtils(Client.Url + "api/modules/");
            // A plain Get carries no token and gets 401; GetDataWithBearer adds it and gets 200.
            Assert.Equal(HttpStatusCode.Unauthorized, modules.Get().Result.StatusCode);
            Assert.Equal(HttpStatusCode.OK, modules.GetDataWithBearer().Result.StatusCode);
            // Each verb's 404 status comes back in the response instead of being thrown.
            Assert.Equal(HttpStatusCode.NotFound, modules.Post("{}").Result.StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, modules.Put("{}").Result.StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, modules.Delete().Result.StatusCode);
        }

        [Fact]
        public void ConnectionCheckRefusesMissingOrUnauthenticatedProxiesAndProbesThePortalThroughTheGivenOne()
        {
            HttpCheckConnection check = HttpCheckConnection.GetInstance();
            // A null proxy and an unreachable proxy fail with different messages, so the caller
            // can tell the two cases apart.
            Assert.StartsWith("Não foi possível se conectar com a internet", Assert.ThrowsAny<Exception>(() => check.Execute(null)).Message);
            Assert.StartsWith("Não foi possível se conectar através do proxy", Assert.ThrowsAny<Exception>(() => check.Execute(new WebProxy("127.0.0.1", 3128))).Message);
            // A WebProxy with no address connects directly.
            Assert.True(check.Execute(new WebProxy { UseDefaultCredentials = true }));

            // Port 0 lets the system pick a free port for a fake proxy that answers one request
            // with an empty 200 and hands back the request line.
            var proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            Task<string> asked = Task.Run(() =>
            {
                using (TcpClient client = proxy.AcceptTcpClient())
                {
                    // Through a proxy, the request line carries the absolute URL, which is what
                    // proves the route.
                    string line = new StreamReader(client.GetStream()).ReadLine();
                    byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                    client.GetStream().Write(answer, 0, answer.Length);
                    return line;
                }
            });
            // Loopback addresses never go through a proxy: a fresh domain probes a portal by name.
            AppDomain domain = AppDomain.CreateDomain("check", null, AppDomain.CurrentDomain.SetupInformation);
            // Callbacks run in the child domain, so the port crosses over as domain data.
            domain.SetData("proxy", ((IPEndPoint)proxy.LocalEndpoint).Port);
            // The PortalUrl change lives only in the child domain; the {0} placeholder takes the
            // host, "app" here, as the expected request line shows.
            domain.DoCallBack(() => skill.adept.bridge.ConfigFacade.GetInstance().PortalUrl = "http://{0}.portal.test/");
            domain.DoCallBack(CheckThroughProxy);
            Assert.True(asked.Wait(10000), "the probe did not go through the proxy");
            Assert.Equal("GET http://app.portal.test/ HTTP/1.1", asked.Result);
            proxy.Stop();
            // Unloading discards the child domain's singletons together with its PortalUrl.
            AppDomain.Unload(domain);
        }

        static void CheckThroughProxy()
        {
            HttpCheckConnection.GetInstance().Execute(new WebProxy("127.0.0.1", (int)AppDomain.CurrentDomain.GetData("proxy")) { UseDefaultCredentials = true });
        }
    }
}
