/*
 * Runs a copy of xwinservice.exe in its own temporary folder and counts the lines that the program
 * copied in as xwinclient.exe writes to installer.log there.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace CAHelper.Tests.WinService
{
    /// <summary>
    /// xwinservice.exe started as the README starts it: hidden, polling the USB device file and
    /// starting xwinclient.exe from its own folder. The installer stand-in, copied in as
    /// xwinclient.exe, records each start.
    /// </summary>
    public class WinServiceTests
    {
        /// <summary>
        /// Counts non-blank lines, one for each client start.
        /// </summary>
        private static int Starts(string dir) =>
            TestSupport.ReadShared(Path.Combine(dir, "installer.log")).Split('\n').Count(l => l.Trim().Length > 0);

        private static string Prepare(out string devices)
        {
            var dir = TestSupport.CopyApp("xwinservice.exe*", "*.dll");
            File.Copy(Path.Combine(TestSupport.StubDir, "installer.exe"), Path.Combine(dir, "xwinclient.exe"));
            devices = Path.Combine(dir, "devices.txt");
            // The device file starts with one device whose ids match no listed company.
            File.WriteAllText(devices, "USB\\VID_8087&PID_0024\\5&0\n");
            return dir;
        }

        [Fact]
        public void StartsClientOncePerPluggedKeyFromServerList()
        {
            TestSupport.Api("{\"cacomp\":[{\"id\":6,\"cavid\":\"abcd\",\"capid\":\"1234\",\"shortname\":\"测试CA\"}]}");
            var dir = Prepare(out var devices);
            var service = TestSupport.StartMono(Path.Combine(dir, "xwinservice.exe"), "", devices);
            try
            {
                var log = Path.Combine(dir, "logs", DateTime.Now.ToString("yyyy"), "s_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
                // Waits for the started line in the service's daily log.
                Assert.True(TestSupport.WaitFor(() => TestSupport.ReadShared(log).Contains("服务已启动！"), 20));

                File.AppendAllText(devices, "USB\\VID_ABCD&PID_1234\\5&1A2B\n");
                Assert.True(TestSupport.WaitFor(() => Starts(dir) == 1, 15));
                Thread.Sleep(7000);
                // Seven more seconds with the key still plugged add no second start.
                Assert.Equal(1, Starts(dir));

                File.WriteAllText(devices, "");
                Thread.Sleep(4000);
                File.WriteAllText(devices, "usb\\vid_abcd&pid_1234\\5&1a2b\n");
                // After four seconds unplugged, the same key written in lower case counts as a new
                // plug and still matches the company.
                Assert.True(TestSupport.WaitFor(() => Starts(dir) == 2, 15));

                var second = TestSupport.StartMono(Path.Combine(dir, "xwinservice.exe"), "", devices, true);
                var output = second.StandardOutput.ReadToEndAsync();
                var error = second.StandardError.ReadToEndAsync();
                Assert.True(second.WaitForExit(20000));
                Assert.Equal(0, second.ExitCode);
                Assert.DoesNotContain("Exception", output.Result + error.Result);
                // A second instance exits with code 0 and no exception text, while the first keeps
                // running.
                Assert.False(service.HasExited);
            }
            finally
            {
                service.Kill();
            }
        }

        [Fact]
        public void UsesBuiltInListWhenServerIsDown()
        {
            var dir = Prepare(out var devices);
            var config = Path.Combine(dir, "xwinservice.exe.config");
            // The config's API URL is pointed at port 9, where no server answers.
            File.WriteAllText(config, File.ReadAllText(config).Replace(TestSupport.ApiUrl, "http://127.0.0.1:9"));
            var service = TestSupport.StartMono(Path.Combine(dir, "xwinservice.exe"), "", devices);
            try
            {
                File.AppendAllText(devices, "USB\\VID_D44F&PID_0803\\5&1A2B\n");
                // Ids D44F/0803 are matched from the built-in list, so the client starts even with
                // the server down.
                Assert.True(TestSupport.WaitFor(() => Starts(dir) == 1, 30));
            }
            finally
            {
                service.Kill();
            }
        }
    }
}
