/*
 * Drives the client in-process through ClientHost. Each test first loads a JSON payload into the
 * API server, built by Data and V, then starts the client and runs page-script calls such as
 * WinCheckVersion, WinTest or WinToolDownAction. It then checks the calls the client makes back to
 * the page, read from the page's log control. Confirm waits for the FrmConfirm dialog a call
 * opens, reads its text and presses one of its buttons. FileDialog clicks a FrmData menu item and
 * fills in the dialog that item opens. Registry keys, files and environment values a test creates
 * are undone in Dispose through mCleanup, after any open main form has been exited.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using MiniBlinkPinvoke;
using TordeVel.dorvevel.CAHelper.WinClient;
using Xunit;

namespace CAHelper.Tests.WinClient
{
    /// <summary>
    /// The page jobs of FrmMain, FrmConfirm and FrmCa, called as page script does against the API
    /// stand-in, and FrmData driven through its menu and Mono's own file dialogs.
    /// </summary>
    public class PageJobsTests : IDisposable
    {
        /// <summary>
        /// Key is the productCode of the one CA company that Data lists. Uninstall is the registry
        /// branch that the tests create product keys under with Reg.
        /// </summary>
        const string Key = "{F20A10CC-62C3-4F7E-9BEE-D1D9A0BD38BC}", Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        /// <summary>
        /// The client logs page calls with their text arguments percent-encoded, so the expected
        /// texts are escaped the same way before matching. Newer carries the version 9.9.9 that the
        /// newer-version payloads advertise.
        /// </summary>
        static readonly string Latest = Uri.EscapeDataString("当前已是最新版本！"), Newer = Uri.EscapeDataString("发现新版本 9.9.9");
        /// <summary>
        /// Undo steps are added as a test creates keys, files or environment values, and Dispose
        /// runs them in the order they were added.
        /// </summary>
        readonly List<Action> mCleanup = new List<Action>();

        /// <summary>
        /// The payload has one CA company, with id 1 and vendor/product ids d44f/0803, matched
        /// later by the device line VID_D44F&amp;PID_0803. It also carries the given
        /// comma-separated version entries and tool list, and filesDir points at the test stubs
        /// folder.
        /// </summary>
        static string Data(string versions, string tools = "[]") => "{\"time\":\"2026-12-01 10:00:00\",\"filesDir\":\"" + TestSupport.StubDir + "\",\"cacomp\":[{\"id\":1,\"cavid\":\"d44f\",\"capid\":\"0803\",\"shortname\":\"示例CA\",\"productCode\":\"" + Key + "\"}],\"versions\":[" + versions + "],\"tools\":" + tools + "}";
        /// <summary>
        /// Type is the filetype; the upgrade test's getVersion?filetype=1 request ties 1 to the
        /// client itself. Cacomp is a company id, with 0 for none. A compulsory newer entry is
        /// answered as showCheckedVersion(text,1,'1').
        /// </summary>
        static string V(int type, int cacomp, string version, int compulsory = 0) => $"{{\"filetype\":{type},\"cacomp\":{cacomp},\"version\":\"{version}\",\"isCompulsory\":{compulsory},\"files\":[]}}";
        /// <summary>
        /// Regex.Escape makes the pattern match literally, so the '(' in a part such as
        /// "showTestResult(" is not read as a group.
        /// </summary>
        static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;
        /// <summary>
        /// The unescaped log lets Chinese labels and HTML fragments be matched as written.
        /// </summary>
        static string Log() => Uri.UnescapeDataString(ClientHost.Text("log"));

        /// <summary>
        /// The FrmConfirm the client opened: its page text, after running the given button script.
        /// </summary>
        static string Confirm(string script)
        {
            FrmConfirm frm = null;
            BlinkBrowser mb = null;
            // Waits up to 10 s for a FrmConfirm whose browser has finished loading; the controls
            // are read through Invoke because they belong to the client's UI thread.
            Assert.True(TestSupport.WaitFor(() => (frm = Application.OpenForms.OfType<FrmConfirm>().FirstOrDefault()) != null
                && (mb = (BlinkBrowser)frm.Invoke(new Func<object>(() => frm.Controls.OfType<BlinkBrowser>().FirstOrDefault()))) != null && mb.PageLoaded, 10), "no FrmConfirm");
            // The page text is read before the button script runs, because the form closes
            // afterwards.
            var text = (string)frm.Invoke(new Func<object>(() => mb.Controls["page"].Text));
            mb.RunJS(script);
            // Returns only once this form instance is gone, so a following Confirm cannot pick up
            // the dialog that is still closing.
            Assert.True(TestSupport.WaitFor(() => !Application.OpenForms.OfType<FrmConfirm>().Contains(frm), 10));
            return text;
        }

        void Reg(RegistryKey root, string path, string version = null)
        {
            // The key is created even without a version, because some self-check entries need the
            // key to exist and nothing more; DisplayVersion is set only when one is given.
            using (var key = root.CreateSubKey(path)) if (version != null) key.SetValue("DisplayVersion", version);
            // With false as its second argument, DeleteSubKeyTree does not throw when the key is
            // already gone.
            mCleanup.Add(() => root.DeleteSubKeyTree(path, false));
        }

        public void Dispose()
        {
            // The client is exited only if a main form is still open, because the upgrade test and
            // the FrmData test end it themselves.
            if (Application.OpenForms.OfType<FrmMain>().Any()) ClientHost.Exit();
            foreach (var undo in mCleanup) undo();
            // Cleared in every case because the self-check test sets it.
            Environment.SetEnvironmentVariable("USB_DEVICES", null);
        }

        [Fact]
        public void CheckVersionAnswersNewerSameOlderAndFailingServer()
        {
            // The server reports 1.0.0, which is the client's own version (FrmCa later shows
            // V1.0.0), so the answer is the latest-version text with the arguments 0 and ''.
            TestSupport.Api(Data(V(1, 0, "1.0.0")));
            ClientHost.Start();
            ClientHost.Run("WinCheckVersion()");
            Assert.True(ClientHost.LogShows($"showCheckedVersion('{Latest}',0,'');"));
            Thread.Sleep(500);
            // The count is taken from the raw log after half a second, so a late call made by the
            // start-up check would also be caught.
            Assert.Equal(1, Count(ClientHost.Text("log"), "showCheckedVersion(")); // WinCheckVersionLoad at start stayed silent
            // The older 0.9.9 gets the same latest-version answer, so that text now appears twice.
            TestSupport.Api(Data(V(1, 0, "0.9.9")));
            ClientHost.Run("WinCheckVersion()");
            Assert.True(TestSupport.WaitFor(() => Count(ClientHost.Text("log"), Latest) == 2, 10));

            TestSupport.Api(Data(V(1, 0, "9.9.9", 1)));
            // With a compulsory 9.9.9 on the server, even WinCheckVersionLoad reaches the page.
            ClientHost.Run("WinCheckVersionLoad()");
            Assert.True(ClientHost.LogShows($"showCheckedVersion('{Newer}',1,'1');"));
            // the server fails: the page is answered with what the last check found
            TestSupport.Api("not json");
            ClientHost.Run("WinCheckVersion()");
            // The Newer text shows up a second time even though the payload cannot be parsed.
            Assert.True(TestSupport.WaitFor(() => Count(ClientHost.Text("log"), Newer) == 2, 10));
        }

        [Fact]
        public void UpgradeAlertsWithoutNewerVersionOrUpdaterThenStartsUpdaterAndExits()
        {
            TestSupport.Api(Data(V(1, 0, "1.0.0")));
            // The updater path is in the client's folder; the cleanup pattern xwinupgrade.* also
            // removes the log the updater writes there.
            var updater = Path.Combine(Application.StartupPath, "xwinupgrade.exe");
            mCleanup.Add(() => { foreach (var f in Directory.GetFiles(Application.StartupPath, "xwinupgrade.*")) File.Delete(f); });
            ClientHost.Start();
            ClientHost.Run("WinUpgrade()");
            // With only 1.0.0 on the server, the upgrade only shows the already-latest alert.
            Assert.Contains("当前已是最新版本！", Confirm("WinOK()"));

            TestSupport.Api(Data(V(1, 0, "9.9.9", 1)));
            ClientHost.Run("WinCheckVersion()");
            Assert.True(ClientHost.LogShows($"showCheckedVersion('{Newer}',1,'1');"));
            ClientHost.Run("WinUpgrade()");
            // A check has now found 9.9.9, but no updater is in the folder yet, so the alert
            // reports the missing updater.
            Assert.Contains("更新软件不存在，无法更新！", Confirm("WinOK()"));

            File.Copy(Path.Combine(TestSupport.StubDir, "xwinupgrade.exe"), updater);
            ClientHost.Run("WinUpgrade()");
            var log = Path.Combine(Application.StartupPath, "xwinupgrade.log");
            // The program's log must hold the getVersion URL for filetype 1 and cacomp 0, matched
            // only up to time=, whose value varies.
            Assert.True(TestSupport.WaitFor(() => TestSupport.ReadShared(log).Contains(TestSupport.ApiUrl + "/getVersion?filetype=1&cacomp=0&time="), 20), TestSupport.ReadShared(log));
            // After starting the updater, the client closes FrmMain.
            Assert.True(TestSupport.WaitFor(() => !Application.OpenForms.OfType<FrmMain>().Any(), 10));
        }

        [Fact]
        public void SelfCheckPostsEveryItemTypeAndCancelStopsItsOutput()
        {
            // Four version entries are loaded: the client's own 1.0.0, filetype 3 at v2.0.0,
            // filetype 2 at 1.0.0, and filetype 4 for company 1 at 2.1.0.
            TestSupport.Api(Data(V(1, 0, "1.0.0") + "," + V(3, 0, "v2.0.0") + "," + V(2, 0, "1.0.0") + "," + V(4, 1, "2.1.0")));
            // Only these four keys exist, so rows without a key, such as .NET Framework 3.5, are
            // expected to read as not installed with an 'az' button.
            Reg(Registry.LocalMachine, @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4");
            Reg(Registry.LocalMachine, Uninstall + "{91B030F5-C215-49C8-B96B-61EA6471CE8F}", "1.0.0");
            Reg(Registry.ClassesRoot, @"CLSID\{94D0BD78-91E8-43A1-A25B-E2469471EFC4}");
            Reg(Registry.LocalMachine, Uninstall + Key, "2.1.0");
            var devices = Path.GetTempFileName();
            mCleanup.Add(() => File.Delete(devices));
            // The device file starts out empty, so no CA key is plugged and the CA锁 row reports
            // none.
            Environment.SetEnvironmentVariable("USB_DEVICES", devices);
            ClientHost.Start();

            ClientHost.Run("WinTest()");
            // The elapsed time must begin with 00:00:0, meaning the check finished within ten
            // seconds.
            Assert.True(ClientHost.LogShows("showTestResult(1,'00:00:0"), ClientHost.Text("log"));
            var log = Log();
            // Row cuts out the table row whose cell holds exactly the name, up to that row's end,
            // or "" if it is absent. It reads the captured log variable, so assigning log again
            // later narrows what Row searches.
            string Row(string name) { var i = log.IndexOf(">" + name + "</td>"); return i < 0 ? "" : log.Substring(i, log.IndexOf("</tr>", i) - i); }
            Assert.Contains("tip_yc'>无法连接公共网络", Row("网络连接"));
            Assert.Contains("tip_cg'>检测正常", Row("服务器连接"));
            Assert.Contains("tip_yc'>未安装</span></td><td style='width:55px;white-space:nowrap;text-align:center;'><span id='btn_3' class='test_btn' data-action='az'", Row(".NET Framework 3.5"));
            Assert.Contains("tip_cg'>检测正常", Row(".NET Framework 4.5"));
            Assert.Contains("tip_yc'>检测到新版本 </span></td><td style='width:55px;white-space:nowrap;text-align:center;'><span id='btn_5' class='test_btn' data-action='gx'", Row("PDF签章客户端"));
            Assert.Contains("data-action='xz'", Row("PDF签章控件"));
            Assert.Contains("tip_yc'>未检测到CA锁", Row("CA锁"));
            Assert.Contains("showTestProgress(14);", log);
            Assert.Contains("showTestProgress(100);", log);
            // Searched only from the result call onwards, so earlier text ending in ",4);" cannot
            // satisfy the assertion.
            Assert.Contains(",4);", log.Substring(log.IndexOf("showTestResult(")));

            // The device line carries the company's ids and is picked up without a restart, so the
            // CA bar gets the company's shortname.
            File.WriteAllText(devices, "USB\\VID_D44F&PID_0803\\5&1A2B\n");
            Assert.True(ClientHost.LogShows("showCAInfo('" + Uri.EscapeDataString("示例CA") + "'"));
            ClientHost.Run("WinTest()");
            Assert.True(TestSupport.WaitFor(() => Count(ClientHost.Text("log"), "showTestResult(") == 2, 30));
            // Only the part after the last clearTestInfo() is kept, so Row sees this second run
            // alone.
            log = Log().Substring(Log().LastIndexOf("clearTestInfo();"));
            // With the key plugged, the run lists the company's driver row (shortname plus 驱动) and
            // drops the generic CA锁 row.
            Assert.Contains("tip_cg'>检测正常", Row("示例CA驱动"));
            Assert.DoesNotContain(">CA锁</td>", log);

            ClientHost.Run("WinTest()");
            // The third check is cancelled once its progress reaches 14, the third such report in
            // the log.
            Assert.True(TestSupport.WaitFor(() => Count(ClientHost.Text("log"), "showTestProgress(14);") == 3, 10));
            ClientHost.Run("WinTestCancel()");
            Thread.Sleep(200);
            var before = ClientHost.Text("log");
            Thread.Sleep(2000);
            // After a 200 ms settle, the log must stay unchanged for two seconds, showing the
            // cancelled run writes nothing more.
            Assert.Equal(before, ClientHost.Text("log"));
        }

        [Fact]
        public void DataToolFileOverridesSelfCheckAndABadFileFallsBack()
        {
            // The XML defines one group with a single network-server item; once saved over
            // Interop.test.dll, it replaces the built-in self-check list.
            var xml = Path.GetTempFileName() + ".xml";
            var target = Path.Combine(Application.StartupPath, "Interop.test.dll");
            File.WriteAllText(xml, "<root><test count=\"1\"><group name=\"自定义\"><item id=\"2\" name=\"自定义服务器\" type=\"network-server\"/></group></test></root>");
            File.WriteAllBytes(target, new byte[65536]);    // an older, larger file, overwritten whole
            mCleanup.Add(() => { File.Delete(xml); File.Delete(target); });
            // Started with the argument data, the client opens FrmData.
            ClientHost.StartMain("data");
            FrmData frm = null;
            Assert.True(TestSupport.WaitFor(() => (frm = Application.OpenForms.OfType<FrmData>().FirstOrDefault()) != null, 20));
            // Menu item 0 loads the XML through the Open dialog.
            Assert.True(FileDialog(frm, 0, "Open", xml).AsyncWaitHandle.WaitOne(10000), "open");
            // Menu item 1 writes to target through the Save dialog.
            var save = FileDialog(frm, 1, "Save", target);
            Form box = null;
            // Mono's dialog asks before overwriting
            Assert.True(TestSupport.WaitFor(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Save" && !f.Controls.OfType<ComboBox>().Any())) != null, 10));
            box.Invoke(new Action(() => box.Controls.OfType<Button>().First(b => b.Text == "OK").PerformClick()));
            // After saving, the client shows a message box titled 提示, which must be closed before
            // the click can return.
            Assert.True(TestSupport.WaitFor(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "提示")) != null, 10));
            box.Invoke(new Action(box.Close));
            // the menu click has returned from the message box's loop: closing FrmData then ends Main
            Assert.True(save.AsyncWaitHandle.WaitOne(10000), "box");
            frm.Invoke(new Action(frm.Close));
            Assert.True(ClientHost.Ended(), "join");
            // A length under 65536 bytes shows the file was truncated, not written over the start
            // of the old bytes.
            Assert.True(new FileInfo(target).Length < 65536);

            TestSupport.Api(Data(V(1, 0, "1.0.0")));
            ClientHost.Start();
            // The file stays open for reading in the test while the check runs, and the custom
            // list is still used.
            using (new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.Read))    // held open by another reader
            {
                ClientHost.Run("WinTest()");
                Assert.True(ClientHost.LogShows("showTestResult(2,'00:00:0"), ClientHost.Text("log"));
            }
            // Only the custom item appears; the built-in network row is gone.
            Assert.Contains(">自定义服务器</td>", Log());
            Assert.DoesNotContain(">网络连接</td>", Log());

            // A file without a test list makes the check fall back to its built-in items.
            File.WriteAllText(target, "<root/>");
            ClientHost.Run("WinTest()");
            // The raw, escaped log is searched here, so the expected text is escaped too.
            Assert.True(ClientHost.LogShows(Uri.EscapeDataString(">网络连接</td>")));
        }

        /// <summary>
        /// Clicks the FrmData menu item, and answers the file dialog it opens with the path; the
        /// result completes when the click has returned.
        /// </summary>
        static IAsyncResult FileDialog(FrmData frm, int item, string button, string path)
        {
            // BeginInvoke runs the click on the form's thread without blocking the test, because
            // the modal dialog keeps PerformClick from returning.
            var click = frm.BeginInvoke(new Action(() => frm.MainMenuStrip.Items[item].PerformClick()));
            Form d = null;
            // The dialog is found as the modal form that has a button with the given text.
            Assert.True(TestSupport.WaitFor(() => (d = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.Controls.OfType<Button>().Any(b => b.Text == button))) != null, 10));
            d.BeginInvoke(new Action(() =>
            {
                // The exact-type check skips ComboBox subclasses, leaving the editable DropDown
                // box that takes the file name.
                d.Controls.OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
                d.Controls.OfType<Button>().First(b => b.Text == button).PerformClick();
            }));
            // The handle completes only when PerformClick returns, that is, after the dialog and
            // anything shown after it have closed.
            return click;
        }

        [Fact]
        public void RepairRunsOverIdsAlertsWhileRunningAndSkipsAnEmptyList()
        {
            TestSupport.Api(Data(V(1, 0, "1.0.0")));
            ClientHost.Start();
            // The trailing comma in '3,5,' still yields two ids; the start of the run shows as
            // wincheck_setbtn and progress 0.
            ClientHost.Run("WinTestActionAll('3,5,')");
            Assert.True(ClientHost.LogShows("wincheck_setbtn();wincheck_setprogress(0)"));
            ClientHost.Run("WinTestActionAll('3')");
            // A second repair request made while one is running only brings up the running alert.
            Assert.Contains("系统正在修复中，请耐心等待。", Confirm("WinOK()"));
            ClientHost.Run("WinTestActionAllAlert('x')");
            Assert.Contains("系统正在修复中，请耐心等待。", Confirm("WinOK()"));
            // Completion is reported with an empty argument, after both ids have run.
            Assert.True(ClientHost.LogShows("winEnv_fix_complete('');"));
            Assert.Contains("wincheck_setinfo('3','50',", ClientHost.Text("log"));
            // With two ids, progress is reported as 50 after the first and 100 after the second.
            Assert.Contains("wincheck_setinfo('5','100',", ClientHost.Text("log"));

            ClientHost.Run("WinTestActionAll('')");
            ClientHost.Run("WinTestActionAllAlert('没有可修复的检测项！')");
            Assert.Contains("没有可修复的检测项！", Confirm("WinOK()"));
            // The empty list starts no run, so wincheck_setbtn still appears once; the Alert call
            // shows its own text.
            Assert.Equal(1, Count(ClientHost.Text("log"), "wincheck_setbtn()"));
        }

        [Fact]
        public void ToolsListShowsToolsWithALinkOrNone()
        {
            // Two tools are listed, and the second has an empty url.
            TestSupport.Api(Data(V(1, 0, "1.0.0"), "[{\"id\":3,\"name\":\"证书查看工具\",\"imageUrl\":\"\",\"fbsj\":\"2026-11-20\",\"version\":\"1.0.0\",\"size\":\"12KB\",\"pname\":\"NSIS\",\"url\":\"" + TestSupport.ApiUrl + "/files/installer.exe\"},{\"id\":4,\"name\":\"无链接工具\",\"url\":\"\"}]"));
            ClientHost.Start();
            ClientHost.Run("WinToolsRefresh()");
            Assert.True(ClientHost.LogShows("showToolTab("));
            Assert.Contains("<h1>证书查看工具</h1>", Log());
            // The download button carries the tool id, its packer name and its url.
            Assert.Contains("tool_downbtn_action(3,\"NSIS\",\"" + TestSupport.ApiUrl + "/files/installer.exe\")", Log());
            // The tool with an empty url is left out of the list.
            Assert.DoesNotContain("无链接工具", Log());
            TestSupport.Api(Data(V(1, 0, "1.0.0")));
            ClientHost.Run("WinToolsRefresh()");
            // An empty tools list shows the no-tools text.
            Assert.True(TestSupport.WaitFor(() => Log().Contains("暂无工具可下载"), 10));
        }

        [Theory]
        [InlineData("NSIS", "/S")]
        [InlineData("Inno Setup", "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART")]
        [InlineData("WISE", "/s")]
        [InlineData("Microsoft Windows Installer", "/i {0} /qn /norestart")]
        [InlineData("", "")]
        public void ToolDownloadAsksDownloadsInstallsWithPackerSwitchAndCounts(string packer, string args)
        {
            var installerLog = Path.GetTempFileName();
            mCleanup.Add(() => { File.Delete(installerLog); Environment.SetEnvironmentVariable("INSTALLER_LOG", null); });
            // The installer program writes its command line to the file named in INSTALLER_LOG.
            Environment.SetEnvironmentVariable("INSTALLER_LOG", installerLog);
            TestSupport.Api(Data(V(1, 0, "1.0.0")));
            // DownloadCounts is shared with the server's thread, so it is read under its lock; an
            // id never downloaded counts as 0.
            int Downloads(string id) { lock (ApiServer.Server.DownloadCounts) return ApiServer.Server.DownloadCounts.TryGetValue(id, out var n) ? n : 0; }
            var before = Downloads("3");
            ClientHost.Start();
            ClientHost.Run($"WinToolDownAction('az','3','{packer}','{TestSupport.ApiUrl}/files/installer.exe')");
            // The 'az' action asks first, and only WinOK goes on to download.
            Assert.Contains("确定下载并安装吗？", Confirm("WinOK()"));
            // Loading state 4 marks the end of a successful run.
            Assert.True(ClientHost.LogShows("tool_downbtn_loading('3',4);"), ClientHost.Text("log"));
            var line = File.ReadAllText(installerLog).Trim();
            // {0} in the MSI switch is filled with the download path under tmps\tools; for NSIS
            // the expected line is "installer.exe /S", and an empty packer leaves just
            // "installer.exe".
            Assert.Equal(("installer.exe " + string.Format(args, Application.StartupPath + @"\tmps\tools\installer.exe")).Trim(), line);
            // The server counted one more download of tool 3.
            Assert.True(TestSupport.WaitFor(() => Downloads("3") == before + 1, 10));

            // cancelled: nothing; a file the server lacks: no install, the download still counted
            var nine = Downloads("9");
            ClientHost.Run($"WinToolDownAction('az','9','{packer}','{TestSupport.ApiUrl}/files/missing.exe')");
            Confirm("WinCancel()");
            ClientHost.Run($"WinToolDownAction('az','9','{packer}','{TestSupport.ApiUrl}/files/missing.exe')");
            Confirm("WinOK()");
            Assert.True(TestSupport.WaitFor(() => Downloads("9") == nine + 1, 10));
            // Id 9 reaches loading state 1 once, from the confirmed try only, and never state 2.
            Assert.Equal(1, Count(ClientHost.Text("log"), "tool_downbtn_loading('9',1);"));
            Assert.DoesNotContain("tool_downbtn_loading('9',2);", ClientHost.Text("log"));
            // The installer log still holds the first line, so nothing was installed for the
            // missing file.
            Assert.Equal(line, File.ReadAllText(installerLog).Trim());
        }

        [Fact]
        public void ConfirmButtonsRunTheirCallbacksAndCaWindowShowsVersion()
        {
            TestSupport.Api(Data(V(1, 0, "1.0.0")));
            ClientHost.Start();
            // WinOK runs the first callback, while WinCancel and WinClose both run the second.
            foreach (var button in new[] { "WinOK()", "WinCancel()", "WinClose()" })
            {
                string ran = "";
                ClientHost.Form.showConfrim("标题", "内容", () => ran += "ok", () => ran += "cancel");
                Assert.Contains("内容", Confirm(button));
                Assert.Equal(button == "WinOK()" ? "ok" : "cancel", ran);
            }

            // The tray icon is private, so it is read by reflection; its first menu item opens
            // FrmCa.
            var tray = (NotifyIcon)typeof(FrmMain).GetField("mNotifyIcon", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(ClientHost.Form);
            ClientHost.Form.Invoke(new Action(() => tray.ContextMenuStrip.Items[0].PerformClick()));
            FrmCa ca = null;
            Assert.True(TestSupport.WaitFor(() => (ca = Application.OpenForms.OfType<FrmCa>().FirstOrDefault()) != null, 10));
            var mb = (BlinkBrowser)ca.Invoke(new Func<object>(() => ca.Controls.OfType<BlinkBrowser>().Single()));
            // The FrmCa page is sent the client's version as V1.0.0.
            Assert.True(TestSupport.WaitFor(() => ((string)ca.Invoke(new Func<object>(() => mb.Controls["log"].Text))).Contains("changeVersionInfo('V1.0.0');"), 10));
            var closed = false;
            ca.OnCloseClick = () => closed = true;
            mb.RunJS("WinClose()");
            // Closed is already true right after RunJS returns, so WinClose runs OnCloseClick
            // before the form is gone.
            Assert.True(closed);
            Assert.True(TestSupport.WaitFor(() => !Application.OpenForms.OfType<FrmCa>().Any(), 10));
        }
    }
}
