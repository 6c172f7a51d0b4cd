/*
 * Each test writes three things: the USB_DEVICES file the client scans for plugged keys, an API
 * payload built from Key and Version, and Uninstall registry keys that mark drivers as installed.
 * It then starts the client and checks the CA bar calls, private FrmMain fields read by
 * reflection, the client's daily log and the installer log. The constructor deletes Interop.db.dll
 * and tmps, so each test starts with no saved driver list and no earlier downloads. Every test
 * exits the client in a finally block, so a failing assertion does not leave it running into the
 * next test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Newtonsoft.Json;
using TordeVel.dorvevel.CAHelper.WinClient;
using TordeVel.dorvevel.CAHelper.WinClient.Models;
using Xunit;

namespace CAHelper.Tests.WinClient
{
    /// <summary>
    /// The client's CA key jobs, run in-process (ClientHost) against the USB device file
    /// (USB_DEVICES), the API stand-in and Mono's registry. The client's folder is out/tests.
    /// </summary>
    public class UsbKeyTests : IDisposable
    {
        const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        /// <summary>
        /// The file the installed-driver list is saved to and read back from at start.
        /// </summary>
        static readonly string Db = Path.Combine(Application.StartupPath, "Interop.db.dll");
        static readonly string Tmps = Path.Combine(Application.StartupPath, "tmps");
        readonly string mDevices = Path.GetTempFileName();
        readonly string mInstallerLog = Path.GetTempFileName();
        /// <summary>
        /// Uninstall paths added by Installed, which Dispose deletes.
        /// </summary>
        readonly List<string> mRegistry = new List<string>();

        public UsbKeyTests()
        {
            Environment.SetEnvironmentVariable("USB_DEVICES", mDevices);
            Environment.SetEnvironmentVariable("INSTALLER_LOG", mInstallerLog);
            File.Delete(Db);
            if (Directory.Exists(Tmps)) Directory.Delete(Tmps, true);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("USB_DEVICES", null);
            Environment.SetEnvironmentVariable("INSTALLER_LOG", null);
            foreach (var key in mRegistry) Registry.LocalMachine.DeleteSubKeyTree(key, false);
            File.Delete(Db);
            File.Delete(Db + ".bak");
            File.Delete(mDevices);
            File.Delete(mInstallerLog);
        }

        /// <summary>
        /// Code(51) gives {D5000000-0000-0000-0000-000000000051}; a two-digit id fills the last
        /// group to twelve digits.
        /// </summary>
        static string Code(int id) => "{D5000000-0000-0000-0000-0000000000" + id + "}";
        static string Esc(string s) => Uri.EscapeDataString(s);
        /// <summary>
        /// Key(51, …) gives cavid d551, capid 0051 and shortname 51CA, and Plug(51) writes
        /// VID_D551&amp;PID_0051 to match.
        /// </summary>
        static string Key(int id, string productCode) => $"{{\"id\":{id},\"cavid\":\"d5{id}\",\"capid\":\"00{id}\",\"cacode\":\"vid_d5{id}\",\"compname\":\"{id}认证\",\"shortname\":\"{id}CA\",\"productCode\":\"{productCode}\"}}";
        /// <summary>
        /// Builds a filetype-4 driver entry for company id, at version 1.0.id, with product code
        /// Code(id), the Inno Setup packer, and one url per file under the API's /files path.
        /// </summary>
        static string Version(int id, string qdcomp, params string[] files) => $"{{\"filetype\":4,\"cacomp\":{id},\"name\":\"{id}CA驱动 <&>\",\"version\":\"1.0.{id}\",\"qdcomp\":\"{qdcomp}\",\"productcode\":\"{Code(id)}\",\"isallfb\":\"1\",\"isxz\":0,\"remark\":\"驱动\",\"pname\":\"Inno Setup\",\"files\":["
            + string.Join(",", files.Select(f => $"{{\"url\":\"{TestSupport.ApiUrl}/files/{f}\"}}")) + "]}";
        /// <summary>
        /// JsonConvert.ToString quotes and escapes the stubs path so it forms a valid JSON string.
        /// </summary>
        static void Api(string cacomp, string versions = "") => TestSupport.Api("{\"time\":\"2026-12-01 10:00:00\",\"filesDir\":" + JsonConvert.ToString(TestSupport.StubDir) + ",\"cacomp\":[" + cacomp + "],\"versions\":[" + versions + "]}");
        /// <summary>
        /// Id 0 empties the file, which unplugs every key.
        /// </summary>
        void Plug(int id) => File.WriteAllText(mDevices, id == 0 ? "" : $"USB\\VID_D5{id}&PID_00{id}\\5&D5\n");
        void Installed(string productCode)
        {
            mRegistry.Add(Uninstall + productCode);
            using (var key = Registry.LocalMachine.CreateSubKey(Uninstall + productCode)) key.SetValue("DisplayName", "驱动");
        }
        static object Get(string field) => typeof(FrmMain).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ClientHost.Form);
        /// <summary>
        /// The private method is invoked on the client's UI thread.
        /// </summary>
        static void Call(string method) => ClientHost.Form.Invoke(new Action(() => typeof(FrmMain).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(ClientHost.Form, null)));
        static void Exit() => Assert.True(ClientHost.Exit());
        static string KeyId() => ((MdCAUsbKey)Get("mCurrentUsbKey"))?.ID;
        static List<MdCASoftware> CaList() => (List<MdCASoftware>)Get("mCurrentCASoftwareList");
        /// <summary>
        /// The client's daily log lives at logs/yyyy/c_yyyyMMdd.log under its folder.
        /// </summary>
        static string ClientLog() => TestSupport.ReadShared(Path.Combine(Application.StartupPath, "logs", DateTime.Now.ToString("yyyy"), "c_" + DateTime.Now.ToString("yyyyMMdd") + ".log"));
        /// <summary>
        /// CaBar(51, "51CA驱动") gives showCA(2);showCAInfo('51CA','51CA驱动') with both arguments
        /// escaped.
        /// </summary>
        static string CaBar(int id, string client) => "showCA(2);showCAInfo('" + Esc(id + "CA") + "','" + Esc(client) + "')";

        [Fact]
        public void PluggedKeyIsSetWithinAScanClearedOnUnplugAndScanningEndsOnExit()
        {
            Api(Key(51, Code(51)));
            Installed(Code(51));
            ClientHost.Start();
            try
            {
                Plug(51);
                // The key must be found within 8 s of being plugged, without a restart.
                Assert.True(TestSupport.WaitFor(() => KeyId() == "51", 8));
                // CheckUsbKeyClient: the key list's product code has its Uninstall key → the CA bar
                Assert.True(ClientHost.LogShows(CaBar(51, "51CA驱动"), 10), ClientHost.Text("log"));
                Plug(0);
                // Unplugging clears the current key.
                Assert.True(TestSupport.WaitFor(() => KeyId() == null, 8));
                // a refresh with no key plugged while the server lists a driver still reaches the CA bar
                Api(Key(51, Code(51)), "{\"filetype\":4,\"cacomp\":\"\",\"name\":\"驱动\",\"isxz\":0}");
                Call("updateClientRes");
                // With no key plugged, the bar shows an empty name and the escaped not-installed
                // text.
                Assert.True(ClientHost.LogShows("showCA(2);showCAInfo('','" + Esc("[未安装]") + "')", 10), ClientHost.Text("log"));
            }
            finally
            {
                Exit();
            }
            Plug(51);
            Thread.Sleep(4500);
            // After Exit, a key plugged for 4.5 s stays unset, so the scanning stopped with the
            // client.
            Assert.Null(KeyId());
        }

        [Fact]
        public void KeyWithoutProductCodeTakesItFromDbInit()
        {
            // db_init: companyId 1 → {F20A10CC-…}
            Api(Key(1, ""));
            Installed("{F20A10CC-62C3-4F7E-9BEE-D1D9A0BD38BC}");
            // The key is plugged before the start, so it is found at start-up.
            Plug(1);
            ClientHost.Start();
            try
            {
                Assert.True(ClientHost.LogShows(CaBar(1, "1CA驱动"), 15), ClientHost.Text("log"));
            }
            finally
            {
                Exit();
            }
        }

        /// <summary>
        /// Plugs a key whose driver is not installed and waits for the downloaded driver's CA bar.
        /// </summary>
        void InstallDriver(int id, params string[] files)
        {
            Api(Key(id, Code(id)), Version(id, id.ToString(), files));
            Plug(id);
            ClientHost.Start();
            // The trailing ";" limits the match to the bar call with exactly this client name.
            Assert.True(ClientHost.LogShows(CaBar(id, id + "CA驱动") + ";", 30), ClientHost.Text("log"));
        }

        [Fact]
        public void MissingDriverIsDownloadedIntoTmpsInstalledWithItsPackerAndAgainOnRecheck()
        {
            try
            {
                // "%2E%2E" is the name ".." that leaves tmps\53: refused, the next file is still taken.
                InstallDriver(53, "%2E%2E", "installer.exe");
                Assert.Contains("驱动文件名无效：" + TestSupport.ApiUrl + "/files/%2E%2E", ClientLog());
                // A downloaded file is stored under tmps\<id>.
                Assert.True(File.Exists(Path.Combine(Tmps, "53", "installer.exe")));
                // The Inno Setup packer gets these silent switches.
                Assert.Equal(new[] { "installer.exe /VERYSILENT /SUPPRESSMSGBOXES /NORESTART" }, File.ReadAllLines(mInstallerLog));
                // checking the same key again forces a new download and install
                var task = Get("mDownloadTask");
                // The nested check state is built by reflection with only owner set, and
                // CheckUsbKeyClient runs on the test thread.
                var state = Activator.CreateInstance(typeof(FrmMain).GetNestedType("UsbKeyCheckState", BindingFlags.NonPublic));
                state.GetType().GetField("owner").SetValue(state, ClientHost.Form);
                state.GetType().GetMethod("CheckUsbKeyClient", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(state, null);
                // A new mDownloadTask object shows that a new download was started.
                Assert.True(TestSupport.WaitFor(() => !ReferenceEquals(task, Get("mDownloadTask")), 10));
                Assert.True(TestSupport.WaitFor(() => TestSupport.ReadShared(mInstallerLog).Split('\n').Count(l => l.Length > 0) == 2, 20));
            }
            finally
            {
                Exit();
            }
        }

        [Fact]
        public void InstalledDriverIsSavedReadBackAndReloadedOnlyOnAnotherProgramsWrite()
        {
            string saved;
            try
            {
                InstallDriver(55, "installer.exe");
                // the installed driver is saved, and the client's own write does not reload the file
                var item = (MdCASoftware)Get("mCurrentCASoftware");
                Assert.Equal("55", item.companyId);
                // Saved as JSON so later reads can be compared by value.
                saved = JsonConvert.SerializeObject(item);
                Thread.Sleep(2000);
                // After two seconds the list still holds the same object, so the client's own
                // write to Db caused no reload.
                Assert.Same(item, CaList().Single());
                // another program's write does, and the list reads back equal
                File.Copy(Db, Db + ".bak", true);
                // A separate process writes the same bytes back into Db.
                Process.Start("sh", "-c \"cat '" + Db + ".bak' > '" + Db + "'\"").WaitForExit();
                Assert.True(TestSupport.WaitFor(() => !ReferenceEquals(item, CaList().Single()), 10));
                // The reloaded list is a new object but equal in JSON.
                Assert.Equal(saved, JsonConvert.SerializeObject(CaList().Single()));
            }
            finally
            {
                Exit();
            }
            // initXmlDB at start
            Plug(0);
            ClientHost.Start();
            try
            {
                Assert.Equal(saved, JsonConvert.SerializeObject(CaList().Single()));
            }
            finally
            {
                Exit();
            }
        }

        [Fact]
        public void ServiceIsStartedFromClientFolderWhenNotRunningAndNotTwice()
        {
            var service = Path.Combine(Application.StartupPath, "xwinservice.exe");
            // The installer program copied in as xwinservice.exe records how the client starts it.
            File.Copy(Path.Combine(TestSupport.StubDir, "installer.exe"), service, true);
            var copy = TestSupport.CopyApp("xwinservice.exe*", "*.dll");
            Process running = null;
            Api("");
            ClientHost.Start();
            try
            {
                // One line with no arguments means the client started the service once, from its
                // own folder.
                Assert.True(TestSupport.WaitFor(() => TestSupport.ReadShared(mInstallerLog) == "xwinservice.exe " + Environment.NewLine, 15));
                // a real xwinservice.exe running (from another folder): initService starts none
                running = TestSupport.StartMono(Path.Combine(copy, "xwinservice.exe"), "", mDevices);
                // The logs folder appearing shows the copied service is running.
                Assert.True(TestSupport.WaitFor(() => Directory.Exists(Path.Combine(copy, "logs")), 20));
                Call("initService");
                Thread.Sleep(3000);
                // Running initService again added no second start.
                Assert.Single(File.ReadAllLines(mInstallerLog));
            }
            finally
            {
                if (running != null && !running.HasExited) running.Kill();
                File.Delete(service);
                Directory.Delete(copy, true);
                Exit();
            }
        }
    }
}
