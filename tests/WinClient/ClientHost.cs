using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using MiniBlinkPinvoke;
using TordeVel.dorvevel.CAHelper.WinClient;

namespace CAHelper.Tests.WinClient
{
    /// <summary>
    /// xwinclient.exe run in this process as its Program.Main runs it (on its own STA thread), with
    /// the browser stand-in's input line to call the page's [JSFunctin] methods and its log of the
    /// scripts the client sent to the page. One message loop at a time in the test process (Mono's
    /// WinForms deadlocks with two): each Program.Main starts only after the last one returned.
    /// </summary>
    public static class ClientHost
    {
        public static FrmMain Form;
        public static BlinkBrowser Browser;
        private static Thread mMain;

        /// <summary>
        /// Runs Program.Main with the arguments on its own STA thread, once the last one has ended.
        /// </summary>
        public static void StartMain(params string[] args)
        {
            if (!Ended()) throw new InvalidOperationException("the last Program.Main still runs its message loop");
            mMain = new Thread(() => typeof(FrmMain).Assembly.EntryPoint.Invoke(null, new object[] { args })) { IsBackground = true };
            mMain.SetApartmentState(ApartmentState.STA);
            mMain.Start();
        }

        /// <summary>
        /// Waits for the last Program.Main to return, and returns whether it did.
        /// </summary>
        public static bool Ended() => mMain == null || mMain.Join(10000);

        public static void Start(params string[] args)
        {
            StartMain(args);
            if (!TestSupport.WaitFor(() => (Form = Application.OpenForms.OfType<FrmMain>().FirstOrDefault()) != null, 30))
                throw new TimeoutException("FrmMain did not open");
            Browser = (BlinkBrowser)Form.Invoke(new Func<object>(() => Form.Controls.OfType<BlinkBrowser>().Single()));
            if (!TestSupport.WaitFor(() => Browser.PageLoaded, 30))
                throw new TimeoutException("the page did not load");
        }

        /// <summary>
        /// The text of a part of the browser stand-in: "page" (the page) or "log" (the scripts).
        /// </summary>
        public static string Text(string part) => (string)Form.Invoke(new Func<object>(() => Browser.Controls[part].Text));

        /// <summary>
        /// Calls a [JSFunctin] method as page script does, e.g. "WinCheckVersion()".
        /// </summary>
        public static object Run(string line) => Browser.RunJS(line);

        /// <summary>
        /// Waits until the page log holds the script, and returns whether it came.
        /// </summary>
        public static bool LogShows(string script, int seconds = 30) => TestSupport.WaitFor(() => Text("log").Contains(script), seconds);

        /// <summary>
        /// Exits the client for real (the tray's exit path: isExit, then Close) and waits for Main to return.
        /// </summary>
        public static bool Exit()
        {
            Form.Invoke(new Action(() =>
            {
                typeof(FrmMain).GetField("isExit", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Form, true);
                Form.Close();
            }));
            // The process would end here: its watcher of Interop.db.dll goes with it.
            ((System.IO.FileSystemWatcher)typeof(FrmMain).GetField("watcher", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form))?.Dispose();
            return Ended();
        }
    }
}
