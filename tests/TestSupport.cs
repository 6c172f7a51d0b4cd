using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace CAHelper.Tests
{
    /// <summary>
    /// Paths of the built programs and small helpers shared by the tests.
    /// </summary>
    public static class TestSupport
    {
        public static readonly string OutDir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));
        public static readonly string AppDir = Path.Combine(OutDir, "app");
        public static readonly string StubDir = Path.Combine(OutDir, "stubs");

        /// <summary>
        /// A fresh folder holding copies of the named files (patterns) of the app folder.
        /// </summary>
        public static string CopyApp(params string[] patterns)
        {
            // The copies ask the tests' API server.
            var dir = Path.Combine(Path.GetTempPath(), "cahelper-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            foreach (var pattern in patterns)
                foreach (var file in Directory.GetFiles(AppDir, pattern))
                    File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            foreach (var config in Directory.GetFiles(dir, "*.exe.config"))
                File.WriteAllText(config, File.ReadAllText(config).Replace("http://127.0.0.1:9101", ApiUrl));
            return dir;
        }

        /// <summary>
        /// Starts a program of the suite under Mono, as the README does; output: its standard
        /// output and error are to be read.
        /// </summary>
        public static Process StartMono(string exe, string args = "", string usbDevices = null, bool output = false)
        {
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false, RedirectStandardOutput = output, RedirectStandardError = output };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            if (usbDevices != null) info.EnvironmentVariables["USB_DEVICES"] = usbDevices;
            return Process.Start(info);
        }

        private static string mApiData;

        /// <summary>
        /// The tests' API server address (ApiUrl of their App.config).
        /// </summary>
        public static readonly string ApiUrl = System.Configuration.ConfigurationManager.AppSettings["ApiUrl"];

        /// <summary>
        /// Serves the given data file JSON from the API server stand-in at ApiUrl; the server reads
        /// the file again on every request.
        /// </summary>
        public static void Api(string json)
        {
            if (mApiData == null)
            {
                mApiData = Path.Combine(Path.GetTempPath(), "cahelper-api-" + Guid.NewGuid().ToString("N") + ".json");
                File.WriteAllText(mApiData, json);
                ApiServer.Server.Start(mApiData, ApiUrl + "/");
            }
            File.WriteAllText(mApiData, json);
        }

        public static bool WaitFor(Func<bool> condition, int seconds)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
            {
                if (condition()) return true;
                Thread.Sleep(200);
            }
            return condition();
        }

        public static string ReadShared(string path)
        {
            if (!File.Exists(path)) return "";
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }
    }
}
