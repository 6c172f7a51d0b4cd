using System;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;
using Xunit;

namespace CAHelper.Tests.WinClient
{
    /// <summary>
    /// xwinclient.exe started as its Program.Main starts it: the page FrmMain was given, and the
    /// document-ready chain. Program reads config.xml from Application.StartupPath (the runner's
    /// folder under Mono), where the build puts the client's config.xml.
    /// </summary>
    public class ClientStartTests
    {
        [Fact]
        public void StartsMainWindowWithPageAndRunsDocumentReadyChain()
        {
            TestSupport.Api("{\"time\":\"2026-12-01 10:00:00\",\"cacomp\":[{\"id\":7,\"cavid\":\"c2c2\",\"capid\":\"0007\",\"shortname\":\"测试CA\",\"productCode\":\"{C2000000-0000-0000-0000-000000000007}\"}],"
                + "\"versions\":[{\"filetype\":1,\"cacomp\":0,\"version\":\"9.9.9\",\"isCompulsory\":1,\"files\":[]}]}");
            var devices = Path.GetTempFileName();
            File.WriteAllText(devices, "USB\\VID_C2C2&PID_0007\\5&1A2B\n");
            Environment.SetEnvironmentVariable("USB_DEVICES", devices);
            var log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", DateTime.Now.ToString("yyyy"), "c_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
            var logBefore = TestSupport.ReadShared(log);

            ClientHost.Start();
            try
            {
                Assert.DoesNotContain("{{", ClientHost.Browser.HTML);
                var page = ClientHost.Text("page");
                Assert.Contains(SystemInformation.ComputerName, page);
                Assert.Contains(TordeVel.dorvevel.CAHelper.WinClient.Utils.NetworkHelper.GetAddressIP(), page);
                var config = new XmlDocument();
                config.Load(Path.Combine(Application.StartupPath, "config.xml"));
                foreach (XmlElement link in config.SelectNodes("root/links/link"))
                    Assert.Contains(link.GetAttribute("title"), page);

                // initVersion: the server's newer version is shown; initDevice: the plugged key, whose
                // driver the server has no package for.
                Assert.True(ClientHost.LogShows("showCheckedVersion('" + Uri.EscapeDataString("发现新版本 9.9.9") + "',1,'1');"), ClientHost.Text("log"));
                Assert.True(ClientHost.LogShows("showCAInfo('" + Uri.EscapeDataString("测试CA") + "','" + Uri.EscapeDataString("[未检测到安装包]") + "');"), ClientHost.Text("log"));
                // initRun
                Assert.Equal(Application.ExecutablePath, Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")?.GetValue("xwinclient"));
                Assert.Equal(logBefore, TestSupport.ReadShared(log));
            }
            finally
            {
                Assert.True(ClientHost.Exit());
                Environment.SetEnvironmentVariable("USB_DEVICES", null);
            }
        }
    }
}
