// Stand-in for the MiniBlink embedded browser control (MiniBlinkPinvoke), a renderer that is not
// served here. It renders no HTML: it shows the page's text and a log of every InvokeJS script, and
// its input line ("input") runs `Name(arg, ...)` against the [JSFunctin] methods of GlobalObjectJs,
// as page script does.
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace MiniBlinkPinvoke
{
    /// <summary>
    /// Marks a method of GlobalObjectJs that page script may call.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class JSFunctinAttribute : Attribute { }

    public class BlinkBrowser : Control
    {
        public delegate void DocumentReady();
        public event DocumentReady DocumentReadyCallback;

        /// <summary>
        /// The object whose [JSFunctin] methods page script calls.
        /// </summary>
        public object GlobalObjectJs { get; set; }

        /// <summary>
        /// True once the document-ready callback has been raised.
        /// </summary>
        public bool PageLoaded { get; private set; }

        private string mHtml;
        private bool mReadyQueued;
        private readonly TextBox mPage = new TextBox { Name = "page", Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
        private readonly TextBox mLog = new TextBox { Name = "log", Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Bottom, Height = 120 };
        private readonly TextBox mInput = new TextBox { Name = "input", Dock = DockStyle.Bottom };

        public BlinkBrowser()
        {
            Controls.Add(mPage);
            Controls.Add(mLog);
            Controls.Add(mInput);
            // Mono leaves the page box at one line when the browser was laid out before the box had its handle.
            mPage.HandleCreated += (s, e) => BeginInvoke(new Action(PerformLayout));
            mInput.KeyDown += (s, e) =>
            {
                if (e.KeyCode != Keys.Enter) return;
                e.SuppressKeyPress = true;
                try { RunJS(mInput.Text); mInput.Clear(); }
                catch (Exception ex) { mLog.AppendText("! " + (ex.InnerException ?? ex).Message + Environment.NewLine); }
            };
        }

        /// <summary>
        /// The page; setting it shows its text and, once the control has a handle, raises the
        /// document-ready callback (only the first time).
        /// </summary>
        public string HTML
        {
            get { return mHtml; }
            set
            {
                mHtml = value;
                var text = Regex.Replace(value ?? "", @"<(script|style)\b[\s\S]*?</\1\s*>", "", RegexOptions.IgnoreCase);
                text = Regex.Replace(text, @"<(br|/?(p|div|h\d|li|tr|title|table|ul))\b[^>]*>", "\n", RegexOptions.IgnoreCase);
                text = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", ""));
                mPage.Text = string.Join(Environment.NewLine, text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0));
                QueueReady();
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            QueueReady();
        }

        private void QueueReady()
        {
            if (mHtml == null || !IsHandleCreated || mReadyQueued) return;
            mReadyQueued = true;
            BeginInvoke(new Action(() => { PageLoaded = true; DocumentReadyCallback?.Invoke(); }));
        }

        /// <summary>
        /// Runs a script in the page: here it is only logged.
        /// </summary>
        public void InvokeJS(string js)
        {
            if (InvokeRequired) { Invoke(new Action<string>(InvokeJS), js); return; }
            mLog.AppendText(js + Environment.NewLine);
        }

        /// <summary>
        /// Calls `Name(arg, ...)` as page script does: the [JSFunctin] method Name of GlobalObjectJs,
        /// on the UI thread, with JS literals ('str', "str", numbers, true/false, null) converted to
        /// its parameter types. The input line runs this on Enter.
        /// </summary>
        public object RunJS(string line)
        {
            if (InvokeRequired) return Invoke(new Func<string, object>(RunJS), line);
            var m = Regex.Match(line, @"^\s*(\w+)\s*\((.*)\)\s*;?\s*$");
            var method = m.Success ? GlobalObjectJs?.GetType().GetMethods().FirstOrDefault(x => x.Name == m.Groups[1].Value && x.IsDefined(typeof(JSFunctinAttribute), true)) : null;
            if (method == null) throw new MissingMethodException("no [JSFunctin] method: " + line);
            var args = Regex.Matches(m.Groups[2].Value, @"\s*('(?:\\.|[^'\\])*'|""(?:\\.|[^""\\])*""|[^,]+?)\s*(?:,|$)")
                .Cast<Match>().Where(a => a.Length > 0).Select(a => a.Groups[1].Value)
                .Select(a => a.Length > 1 && (a[0] == '\'' || a[0] == '"') ? Regex.Unescape(a.Substring(1, a.Length - 2)) : a == "null" || a == "undefined" ? null : a)
                .ToArray();
            var ps = method.GetParameters();
            var values = ps.Select((p, i) => i < args.Length && args[i] != null ? Convert.ChangeType(args[i], p.ParameterType, CultureInfo.InvariantCulture)
                : p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null).ToArray();
            return method.Invoke(GlobalObjectJs, values);
        }
    }
}
