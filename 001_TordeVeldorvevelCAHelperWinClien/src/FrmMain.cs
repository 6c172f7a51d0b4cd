/*
 * Hosts the main window, which draws its interface as generated HTML in an embedded
 * MiniBlinkPinvoke browser and keeps a local catalogue of software packages. The constructor
 * builds the browser. Load fills the page template and starts a fade-in timer. When the browser
 * reports the page ready, the remaining start-up steps run in a fixed order. initXmlDB and
 * writeXmlDB move three in-memory lists (CA, sign and OCX software) to and from Interop.db.dll in
 * the start-up folder, which holds one binary-serialized MdData whose Content is Base64 of UTF-8
 * XML. A close request only hides the window until isExit is set, and a shadow form, when present,
 * follows each visibility, move and size change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Drawing;
using System.ServiceProcess;
using TordeVel.dorvevel.CAHelper.WinClient.Base;
using TordeVel.dorvevel.CAHelper.WinClient.Utils;
using System.Net.Http;
using TordeVel.dorvevel.CAHelper.WinClient.Models;
using System.Configuration.Install;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Net;
using System.IO.Compression;

namespace TordeVel.dorvevel.CAHelper.WinClient
{
    public partial class FrmMain : FrmBase
    {

        /// <summary>
        /// WM_DEVICECHANGE message code and the DBT_* event values that come with it in wParam; the
        /// WndProc override below passes every message to the base handler without acting on any of
        /// them.
        /// </summary>
        public const int WM_DEVICECHANGE = 0x219;
        public const int DBT_DEVICEARRIVAL = 0x8000;
        public const int DBT_CONFIGCHANGECANCELED = 25;
        public const int DBT_CONFIGCHANGED = 24;
        public const int DBT_CUSTOMEVENT = 0x8006;
        public const int DBT_DEVICEQUERYREMOVE = 0x8001;
        public const int DBT_DEVICEQUERYREMOVEFAILED = 0x8002;
        public const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        public const int DBT_DEVICEREMOVEPENDING = 0x8003;
        public const int DBT_DEVICETYPESPECIFIC = 0x8005;
        public const int DBT_DEVNODES_CHANGED = 7;
        public const int DBT_QUERYCHANGECONFIG = 0x17;
        public const int DBT_USERDEFINED = 0xFFFF;

        /// <summary>
        /// Icon handed in by the four-argument constructor; it stays null when the form is built
        /// with the parameterless constructor alone.
        /// </summary>
        private System.Windows.Forms.NotifyIcon mNotifyIcon;
        /// <summary>
        /// Last applied client width and height; both start at 0, and the four-argument constructor
        /// compares the requested size against them.
        /// </summary>
        private int mWidth = 0;
        private int mHeight = 0;
        private System.IO.FileSystemWatcher watcher;
        /// <summary>
        /// usbkey状态
        /// </summary>
        private Boolean mScanUsbKeyState = true;
        /// <summary>
        /// Chooses the path in FrmMain_FormClosing: while false, a close request only hides the
        /// form; once true, the close goes ahead, mScanUsbKeyState is cleared and the shadow form
        /// is released.
        /// </summary>
        private bool isExit = false;

        /// <summary>
        /// Fade-in timer: FrmMain_Load starts it and its own tick handler disposes it once the form
        /// is fully opaque.
        /// </summary>
        System.Windows.Forms.Timer timer4start;


        /// <summary>
        /// Browser control that fills the client area and shows the page built by initHtml;
        /// initBrowser creates it from the constructor, so it exists before Load runs.
        /// </summary>
        private MiniBlinkPinvoke.BlinkBrowser mb = null;
        private string mCurrentVersionInfo = "";
        private string mCurrentVersionUrl = "";
        private string mCurrentVersionCompulsory = "";
        private DateTime mCurrentVersionTime = DateTime.Now;
        
        /// <summary>
        /// 判断是否已经收集了USBKEY信息
        /// </summary>
        private Boolean isReadUsbkey = false;

        private MdCAUsbKey mCurrentUsbKey = null;
        private MdCASoftware mCurrentCASoftware = null;

        /// <summary>
        /// Parsed catalogue document; initXmlDB clears its XmlResolver before loading, so external
        /// entities or DTD references in the stored XML are not resolved.
        /// </summary>
        private XmlDocument mCurrentXmlDB = new XmlDocument();
        private List<MdCACertificate> mCurrentCertificateList = new List<MdCACertificate>();
        /// <summary>
        /// initXmlDB fills these lists from the stored file and writeXmlDB serializes them back, so
        /// what they hold at write time is exactly what the file will hold.
        /// </summary>
        private List<MdCASoftware> mCurrentCASoftwareList = new List<MdCASoftware>();
        private List<MdSignSoftware> mCurrentSignSoftwareList = new List<MdSignSoftware>();
        private List<MdOcxSoftware> mCurrentOcxSoftwareList = new List<MdOcxSoftware>();

        private bool testActionRunning = false;
        private string testTaskSign = "";
        private string mDownloadTaskSign = "";

        private Dictionary<string, string> mDownloadTask4Yjjc = new Dictionary<string, string>();

        private System.ComponentModel.IContainer components = null;

        public FrmMain()
        {
            // Designer components come first and the browser second, so mb is already in Controls
            // when the Load handler or any caller uses it.
            InitializeComponent();
            // 初始化浏览器
            initBrowser();
        }
        public FrmMain(NotifyIcon notifyIcon, int width, int height, Point location) : this()
        {
            // Chains to the parameterless constructor first, then applies the requested geometry.
            // mWidth and mHeight are still 0 at this point, so a request of 800 by 600 passes the
            // test and sets both ClientSize and Location; only a requested 0 by 0 skips both, and
            // the location is then not applied either.
            mNotifyIcon = notifyIcon;
            if (mWidth != width || mHeight != height)
            {
                mWidth = width;
                mHeight = height;
                this.ClientSize = new Size(mWidth, mHeight);
                this.Location = location;
            }
        }
        private void FrmMain_Load(object sender, EventArgs e)
        {
            // The page is filled before the fade-in starts; the timer then ticks every 50 ms and
            // timer4start_Tick raises Opacity.
            initHtml();

            timer4start.Interval = 50;
            timer4start.Enabled = true;
            timer4start.Start();

        }

        private void FrmMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            // With isExit false the close is cancelled and the form hidden, so this instance, its
            // browser and its page stay alive and can be shown again; with isExit true the USB key
            // scan flag is cleared and the shadow form is closed and disposed before the form
            // closes.
            if (!isExit)
            {
                e.Cancel = true;
                this.Hide();
            }
            else
            {
                mScanUsbKeyState = false;
                if (mShadowSkin != null)
                {
                    mShadowSkin.Close();
                    mShadowSkin.Dispose();
                }
            }
        }
        private void FrmMain_VisibleChanged(object sender, EventArgs e)
        {
            // Mirrors this form's visibility onto mShadowSkin; when showing, the shadow also
            // copies TopMost, and this form is brought to the front after the shadow becomes
            // visible.
            if (this.Visible)
            {
                if (mShadowSkin != null)
                {
                    mShadowSkin.ChangeVisible(this.Visible);
                    mShadowSkin.Visible = this.Visible;
                    mShadowSkin.TopMost = this.TopMost;
                    this.BringToFront();
                }
            }
            else
            {
                if (mShadowSkin != null)
                    mShadowSkin.Visible = this.Visible;
            }

        }

        private void FrmMain_Move(object sender, EventArgs e)
        {
            // Each move turns TopMost on for both forms and moves the shadow to this form's new
            // top-left corner.
            if (mShadowSkin != null)
            {
                this.TopMost = true;
                mShadowSkin.TopMost = this.TopMost;
                mShadowSkin.ChangeVisible(true);
                mShadowSkin.ChangeLocation(this.Location.X, this.Location.Y);
            }
        }

        private void FrmMain_SizeChanged(object sender, EventArgs e)
        {
            if (mShadowSkin != null)
            {
                // The shadow takes the full outer size (Width and Height, not ClientSize) and is
                // placed again at the form's location.
                mShadowSkin.ChangeSize(this.Width, this.Height);
                mShadowSkin.ChangeLocation(this.Location.X, this.Location.Y);
            }
        }

        private void FrmMain_Enter(object sender, EventArgs e)
        {
            // Entering and leaving both copy this form's TopMost onto the shadow, so the two never
            // differ in top-most state after a focus change.
            if (mShadowSkin != null)
            {
                mShadowSkin.TopMost = this.TopMost;
                this.BringToFront();
            }
        }

        private void FrmMain_Leave(object sender, EventArgs e)
        {
            if (mShadowSkin != null)
            {
                mShadowSkin.TopMost = this.TopMost;
            }
        }

        private void timer4start_Tick(object sender, EventArgs e)
        {

            // Fade-in step: each 50 ms tick adds 0.1 to Opacity. Form opacity is held to the range
            // 0 to 1, so starting from 0 about ten ticks, roughly half a second, reach 1.0. The
            // timer is then stopped and disposed, and no further ticks run.
            if (this.Opacity == 1.0)
            {
                timer4start.Stop();
                timer4start.Enabled = false;
                timer4start.Dispose();
            }
            else
            {
                this.Opacity += 0.1;
            }
        }

        private void mb_DocumentReadyCallback()
        {
            // Runs when the browser reports the loaded page ready, which follows initHtml setting
            // mb.HTML; these five start-up steps run in this order on that callback.
            initWatcher();
            initRun();
            initDevice();
            initVersion();
            initService();
        }
        protected override CreateParams CreateParams
        {
            get
            {
                // Adds the extra style bit 0x00020000 to the parameters used when the window
                // handle is created; it takes effect only at handle creation.
                CreateParams cp = base.CreateParams;
                cp.Style = cp.Style | 0x00020000;
                return cp;
            }
        }

        //用于重写此formWindowMessage函数
        protected override void WndProc(ref Message m)
        {
            // Every message, device-change messages included, gets the default handling unchanged.
            base.WndProc(ref m);
        }



        /// <summary>
        /// 初始化控件
        /// </summary>
        private void initBrowser()
        {
            this.mb = new MiniBlinkPinvoke.BlinkBrowser();
            this.mb.GlobalObjectJs = this;
            this.mb.Dock = DockStyle.Fill;
            // The ready callback is hooked here, before Load assigns HTML, so it is already in
            // place for the first page.
            this.mb.DocumentReadyCallback += mb_DocumentReadyCallback;
            this.Controls.Add(this.mb);
        }

        private void initHtml()
        {
            // Builds the page from the embedded 'index' template by plain string replacement of
            // the {{...}} placeholders and then hands the result to the browser; the values are
            // inserted as they are.
            var html = ResourceHelper.getHtml(ResourceNameSpace, "index");

            // Machine name and IP address are read once, when the page is built, and do not change
            // until the page is rebuilt.
            html = html.Replace("{{ComputerName}}", SystemHelper.GetComputerName());
            html = html.Replace("{{IPAddress}}", NetworkHelper.GetAddressIP());
            html = html.Replace("{{AppWindowZoom}}", BaseData.WindowZoom.ToString());
            // The jQuery source is inlined into a script element instead of being linked by URL.
            html = html.Replace("{{AppJqueryScript}}", "<script>" + ResourceHelper.getHtml(ResourceNameSpace, "jquery") + "</script>");

            // Each link becomes one clickable tile that calls the page's WinOpenUrl with its
            // WebUrl. A tile with an image URL shows the image as a covering background and puts
            // the title in the tooltip; otherwise the title is shown as text. A null or empty list
            // empties the placeholder.
            if (BaseData.LinkList != null && BaseData.LinkList.Count > 0)
            {
                StringBuilder sb = new StringBuilder();
                foreach (MdLink link in BaseData.LinkList)
                {
                    if (link.ImgUrl.Trim().Length > 0)
                    {
                        sb.AppendLine("<div class='item' title='" + link.Title + "' style='background:#2083fb url(" + link.ImgUrl + ") center center no-repeat;background-size:cover; ' onclick='WinOpenUrl(\"" + link.WebUrl + "\")'></div>");
                    }
                    else
                    {
                        sb.AppendLine("<div class='item' onclick='WinOpenUrl(\"" + link.WebUrl + "\")'>" + link.Title + "</div>");
                    }
                }
                html = html.Replace("{{APPYWBL}}", sb.ToString());
            }
            else
            {
                html = html.Replace("{{APPYWBL}}", "");
            }

            // Only tools with a non-blank DownUrl get a row, so three tools with one blank DownUrl
            // give two rows. If every DownUrl is blank, the placeholder becomes empty rather than
            // showing the no-tools notice, which appears only for a null or empty list. Each row's
            // button calls tool_downbtn_action with the tool's ID, DbName and DownUrl.
            if (BaseData.ToolList != null && BaseData.ToolList.Count > 0)
            {
                StringBuilder sb = new StringBuilder();
                foreach (MdTool tool in BaseData.ToolList)
                {
                    if (tool.DownUrl.Trim().Length > 0)
                    {
                        sb.AppendLine("<div class='tools-item'>"
                            + "<div class='tools-img'><img src='" + tool.ImgUrl + "' /></div>"
                            + "<div class='tools-info'><h1>" + tool.ToolName + "</h1><p><span>版本：<em>v" + tool.Version + "</em></span><span>更新：<em>" + tool.FbTime + "</em></span></p></div>"
                            + "<div class='tools-size'>" + tool.ToolSize + "</div>"
                            + "<div class='tools-btn'><span id='tbtn_" + tool.ID + "' onclick='tool_downbtn_action(" + tool.ID + ",\"" + tool.DbName + "\",\"" + tool.DownUrl + "\")'>下载安装</span></div>"
                            + "</div>");
                    }
                }
                html = html.Replace("{{APPTOOLS}}", sb.ToString());
            }
            else
            {
                // Null or empty tool list: an inline Base64 PNG with a notice that there is
                // nothing to download.
                html = html.Replace("{{APPTOOLS}}", "<div class='no-tools'><img src='data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAAEQAAAA1CAYAAAD4bU3WAAAAGXRFWHRTb2Z0d2FyZQBBZG9iZSBJbWFnZVJlYWR5ccllPAAAAyNpVFh0WE1MOmNvbS5hZG9iZS54bXAAAAAAADw/eHBhY2tldCBiZWdpbj0i77u/IiBpZD0iVzVNME1wQ2VoaUh6cmVTek5UY3prYzlkIj8+IDx4OnhtcG1ldGEgeG1sbnM6eD0iYWRvYmU6bnM6bWV0YS8iIHg6eG1wdGs9IkFkb2JlIFhNUCBDb3JlIDYuMC1jMDAzIDc5LjE2NDUyNywgMjAyMC8xMC8xNS0xNzo0ODozMiAgICAgICAgIj4gPHJkZjpSREYgeG1sbnM6cmRmPSJodHRwOi8vd3d3LnczLm9yZy8xOTk5LzAyLzIyLXJkZi1zeW50YXgtbnMjIj4gPHJkZjpEZXNjcmlwdGlvbiByZGY6YWJvdXQ9IiIgeG1sbnM6eG1wPSJodHRwOi8vbnMuYWRvYmUuY29tL3hhcC8xLjAvIiB4bWxuczp4bXBNTT0iaHR0cDovL25zLmFkb2JlLmNvbS94YXAvMS4wL21tLyIgeG1sbnM6c3RSZWY9Imh0dHA6Ly9ucy5hZG9iZS5jb20veGFwLzEuMC9zVHlwZS9SZXNvdXJjZVJlZiMiIHhtcDpDcmVhdG9yVG9vbD0iQWRvYmUgUGhvdG9zaG9wIDIyLjEgKFdpbmRvd3MpIiB4bXBNTTpJbnN0YW5jZUlEPSJ4bXAuaWlkOjE2MkE2MTRFNzdGRjExRUJBQTAwOUFDMzMyMEVCMTFDIiB4bXBNTTpEb2N1bWVudElEPSJ4bXAuZGlkOjE2MkE2MTRGNzdGRjExRUJBQTAwOUFDMzMyMEVCMTFDIj4gPHhtcE1NOkRlcml2ZWRGcm9tIHN0UmVmOmluc3RhbmNlSUQ9InhtcC5paWQ6MTYyQTYxNEM3N0ZGMTFFQkFBMDA5QUMzMzIwRUIxMUMiIHN0UmVmOmRvY3VtZW50SUQ9InhtcC5kaWQ6MTYyQTYxNEQ3N0ZGMTFFQkFBMDA5QUMzMzIwRUIxMUMiLz4gPC9yZGY6RGVzY3JpcHRpb24+IDwvcmRmOlJERj4gPC94OnhtcG1ldGE+IDw/eHBhY2tldCBlbmQ9InIiPz6Y/3K3AAAHiUlEQVR42uybe2wUVRTGZ9sCpYW2ElpaikWKaCCIAZ+JlcQYo9EQ/EMToxE1iGAiiaBGFEWEKBJEY4yiQlRMRA0q6j+IaKKCUfCVKBpf9EFJ3y3l0ScteH7Duc1l2G1nZ5fdinuSj9nZeezc737ncc+U0PHjx53/kKUJcnXbfLp+IN52lWCZbuNh5wuWC74Q9ApaBE2Cd08HIaFYFVJeXu5uS0tLC2XznmCmdfgVOX5vkPvK/dK5XnC3/f2xY8dOzGSaO5c3C94fdApRMjZDRnd3t3PgwAFzaIEcWxfgfiWy+RIymLDDhw87tbW1TkVFhVNZWWnf/8p4KyQjDmTw8B8ILoYMHry3t9fF6NGjDSmOX6XIuVmyeVtQxv3q6+udo0ePJjRIxWKQsQUyurq6+sjADh065DQ1NdlKedXnPdcZMmpqahJKRqyEoK5PBTO8ZBiDlIaGBrN7z0CkyPHLZDMHN0EZJl54LT093XxsGEyErBZM7ujocMmI9PBHjhzxkrKhn3veZYiMpIwRI0Y4eXl5ZnfnYCKkjH9aWloikmGTwoxrRpvbDylukCSIRiKjoKDA7L4mcekr2c4TvCX42MKDyUi7awWLcZO6ujoHtxnIsrKynDFjxjihUIjdieUmZ59wl7PgF3LJJD7ImC/XEHxvjfBzDwmeTaRCHqAGwJ+LioqcYcOGDXhBe3u7q5YIKXM8//T09Jw6a0Jgfn5+WDIgsLGx0VWggdoNycgyFEabKJIgJTMzs9+TR44c6UKsTbDD74+gYrKO2nabDOIXLtbW1uYC0mOpUWIuzGS2brNJGT58eMRzeWB1rWwKOa1hjFW5qSsjfGlE8FbbbJPhdVUrA+1PWqWqpGxE2oWFhW6sCGeeQcwgbQspE/UelJ9/QOyQIUNOufbgwYNOc3OzqwDcKhwZmDUhOwIF1b1790ZzPoFigiCsb4wfP36FzNAsU0fw8KRIJG3XKAya4MrDy7mVUoovzMnJmSvquJHj1dXVgQuysWPHuq7b2dm5XAo71PSPoDvehKTrinORyj2iEfyIE5CCzFGLXdLbgRI1QQqDRxVcQ82CawUxk4n4vf37+zymVbBS8DzhKF4u84LgsYHIwIj4KIIBQwbyHjp0qBtfLP92B0+6hjRDBqoKSga/oWsnt7CzLE9LhA3xUshswUfW/i7BKhMEI5nINjs3N3eGDPB3edA14ibTwymFQTCzkGEFzqgsOzvbVSauKPfeWlVV9SjhRDBL8Ih16nWCbbEQAru/4Zq6T5Pm+mh80tMeKLNJYRAMJlKAtAeM0uxzUCDuJrHHDuKbNMDb9qLgPv1cLZiKiIIS8qbgDv1MPT1JUB9jz8QlBTAgyLBqjFMMBTFo42ZGXZ70XCF4SchYGy60CP60JpUF5oIgMeRqiwzs6aBkaFqt00JuJ/5OJmB53x8Zo0aN6iNDbDeqgAiLjO2CJYJpEchwl1Iet5nv6er5Ugj+9yvrDd1ncTFZ0BmHrloZWQVlhCvT+3xV0jWEhFHsk5Q0ghohocdvNtXYd4nuo5gLBV1+FfKERYajsxALGVSkn9iNn/7IQBWGDMijKNNF6J2Cp4SIfVGQ4Wi6vd/TuF7qVyHTBD9a7cVvBVf4yeERyJioXbULCIqkWm8jybveIdhCGK0FsxjExahbtLlMY/l2ISXaSXpHcIt+pvKbrkkjokKQ1npPr3VRDGQwE1shQyrHsF21cOmTWoTCCjKoXYgdnutvoo+rLYNo7GFL6awPXtYxRySEjtWlHkZ3BSRjiqbpSQN11UyvhCqztbX1pPZhSUmJU1xc7AZSFGa5G+l/i8Ymv7ZPO33GZnr7KbbLUHP8RfWt+53qa/sCkEGu/4ZwwHrG6paFNdIv7kCFazWm+zINAdYOxJDD+WQrsZ9QjLhPhc/Hy9JxFlt92XO1rDhJIUstMrDnYiDjF8hA8sSM/sigscRCj2DLatZ8Z1a8xBHAPuU/W89ql1XzNvndTJ+P2K6uY6xAk8ZJLkO3aqF1EvXGMwGTCo2ZkKfjHnH9YQIlayBDHN/hJqYLhxtBlk0KsQT30XJ/UpQNoU2eULBYcLbtMix85lonzPO7GOIllMeMQkJO4uxvLc6iyTqXawZ17AoWhRQJ5lgHKMhej+Hh9mjq/tpHdiLl8f52nf6u/XqBynO35zuyy0YKX0v+LNauDZCCv1Ol2AmlCIU8Lh9WWAfqYinRwxgP+qFgjagpUPqWwYa0/J6tTap4WY42vIwty9AS1rZCRTyNN3KNgjcCXu9WqAlwvelpThxeePu0CTFcOyVBz5iW5iTOzkkSmYnvuvu06yQWpAeIH8SMa85EQvI1kkdr8zX4nXGEYKtlxkujUAc9mJWJfMBEE0KT43MZ6FQfZLA0/yyR6kgGISZA7pIBrxIUhSFinGCNVpHjEv1wGU5yLEsXVEtk8Ht0ERnSNdUUJ4mW4STfpioGhaU5KUsRkiIkRUiKkBQhp5OQjhQNfdYNId+neOiznyGELlZDigv3f2ithxD++o8/cq39H5NBH5k3gU2mdP9BcJ5z4rXeRU58G7mD2XjTxZs//hDYfav+rwADAI1lp9KWMSwbAAAAAElFTkSuQmCC' /><p>暂无工具可下载</p></div>");
            }


            // Assigning HTML loads the page; its ready callback then carries on with start-up in
            // mb_DocumentReadyCallback.
            mb.HTML = html;
        }


        /// <summary>
        /// 加载XMLDB数据
        /// </summary>
        private void initXmlDB()
        {
            // Reads the catalogue file beside the executable. It holds one binary-serialized
            // MdData whose Content is Base64 text; decoding that gives UTF-8 XML whose root
            // element holds CASoftware, SignSoftware and OcxSoftware sections of item elements. A
            // missing file leaves every list and the document untouched.
            var vCurDbFilePath = System.Windows.Forms.Application.StartupPath + "\\Interop.db.dll";
            if (System.IO.File.Exists(vCurDbFilePath))
            {
                MdData curData = null;

                BinaryFormatter formatter = new BinaryFormatter();
                // Type lookup goes through MdDataBinder, which resolves names only inside MdData's
                // assembly and throws for anything else. Deserialize sits outside the try below,
                // so such an exception, or one from a damaged file, leaves this method and reaches
                // its caller.
                formatter.Binder = new MdDataBinder();
                using (FileStream stream = new FileStream(vCurDbFilePath, FileMode.OpenOrCreate, FileAccess.Read))
                {
                    // 'as' gives null when the stored object is not an MdData, and the method then
                    // does nothing more.
                    curData = formatter.Deserialize(stream) as MdData;
                    stream.Dispose();
                }

                if (curData != null)
                {
                    // An empty Content skips parsing. A Base64 or XML error is logged and parsing
                    // stops, but the root lookup below still runs on whatever the document then
                    // holds; without a root element no list changes.
                    if (curData.Content.Length > 0)
                    {
                        try
                        {
                            var vByt = Convert.FromBase64String(curData.Content);
                            var vData = Encoding.UTF8.GetString(vByt);
                            mCurrentXmlDB.XmlResolver = null;
                            mCurrentXmlDB.LoadXml(vData);
                        }
                        catch (Exception ex)
                        {
                            this.Log("数据库加载异常：" + ex.Message);
                        }

                        XmlNode rootNode = mCurrentXmlDB.SelectSingleNode("root");
                        if (rootNode != null)
                        {
                            #region CA证书客户端软件

                            // Each list is cleared and refilled only when its section has at least
                            // one item, so a missing or empty section leaves that list as it was.
                            // A missing attribute or child element becomes a null field, not an
                            // error.
                            XmlNodeList itemCAList = rootNode.SelectNodes("CASoftware/item");
                            if (itemCAList != null && itemCAList.Count > 0)
                            {
                                this.mCurrentCASoftwareList.Clear();
                                foreach (XmlNode item in itemCAList)
                                {
                                    this.mCurrentCASoftwareList.Add(new MdCASoftware()
                                    {
                                        id = item.Attributes["id"]?.Value,
                                        name = item.Attributes["name"]?.Value,
                                        fileName = item.Attributes["fileName"]?.Value,
                                        version = item.Attributes["version"]?.Value,
                                        productCode = item.SelectSingleNode("productCode")?.InnerText,
                                        packTool = item.SelectSingleNode("instSoftware")?.InnerText,
                                        updateTime = item.SelectSingleNode("updateTime")?.InnerText,
                                        updateType = item.SelectSingleNode("updateType")?.InnerText,
                                        uninstallType = item.SelectSingleNode("uninstallType")?.InnerText,
                                        md5 = item.SelectSingleNode("md5")?.InnerText,
                                        instPath = item.SelectSingleNode("instPath")?.InnerText,
                                        uninPath = item.SelectSingleNode("uninPath")?.InnerText,
                                        description = item.SelectSingleNode("description")?.InnerText,
                                        companyId = item.SelectSingleNode("companyId")?.InnerText,
                                        companyCode = item.SelectSingleNode("companyCode")?.InnerText,
                                        companyName = item.SelectSingleNode("companyName")?.InnerText,
                                        sourcePath = item.SelectSingleNode("sourcePath")?.InnerText,
                                        shortcutName = item.SelectSingleNode("shortcutName")?.InnerText,
                                        uninstallName = item.SelectSingleNode("uninstallName")?.InnerText
                                    });
                                }
                                itemCAList = null;
                            }
                            #endregion

                            #region 签名验签客户端

                            // Same pattern for sign software; here the instSoftware element goes
                            // to the instSoftware field, while the CA list above stores the same
                            // element in packTool.
                            XmlNodeList itemKqList = rootNode.SelectNodes("SignSoftware/item");
                            if (itemKqList != null && itemKqList.Count > 0)
                            {
                                this.mCurrentSignSoftwareList.Clear();
                                foreach (XmlNode item in itemKqList)
                                {
                                    this.mCurrentSignSoftwareList.Add(new MdSignSoftware()
                                    {
                                        id = item.Attributes["id"]?.Value,
                                        name = item.Attributes["name"]?.Value,
                                        fileName = item.Attributes["fileName"]?.Value,
                                        version = item.Attributes["version"]?.Value,
                                        productCode = item.SelectSingleNode("productCode")?.InnerText,
                                        instSoftware = item.SelectSingleNode("instSoftware")?.InnerText,
                                        updateTime = item.SelectSingleNode("updateTime")?.InnerText,
                                        updateType = item.SelectSingleNode("updateType")?.InnerText,
                                        uninstallType = item.SelectSingleNode("uninstallType")?.InnerText,
                                        md5 = item.SelectSingleNode("md5")?.InnerText,
                                        instPath = item.SelectSingleNode("instPath")?.InnerText,
                                        uninPath = item.SelectSingleNode("uninPath")?.InnerText,
                                        description = item.SelectSingleNode("description")?.InnerText,
                                        companyId = item.SelectSingleNode("companyId")?.InnerText,
                                        companyCode = item.SelectSingleNode("companyCode")?.InnerText,
                                        companyName = item.SelectSingleNode("companyName")?.InnerText,
                                        sourcePath = item.SelectSingleNode("sourcePath")?.InnerText,
                                        shortcutName = item.SelectSingleNode("shortcutName")?.InnerText,
                                        uninstallName = item.SelectSingleNode("uninstallName")?.InnerText
                                    });
                                }
                                itemKqList = null;
                            }
                            #endregion


                            #region 文档控件客户端

                            // OCX items carry fewer fields: instSoftware, updateType,
                            // uninstallType, shortcutName and uninstallName are not read for them.
                            XmlNodeList itemOcxList = rootNode.SelectNodes("OcxSoftware/item");
                            if (itemOcxList != null && itemOcxList.Count > 0)
                            {
                                this.mCurrentOcxSoftwareList.Clear();
                                foreach (XmlNode item in itemOcxList)
                                {
                                    this.mCurrentOcxSoftwareList.Add(new MdOcxSoftware()
                                    {
                                        id = item.Attributes["id"]?.Value,
                                        name = item.Attributes["name"]?.Value,
                                        fileName = item.Attributes["fileName"]?.Value,
                                        version = item.Attributes["version"]?.Value,
                                        productCode = item.SelectSingleNode("productCode")?.InnerText,
                                        updateTime = item.SelectSingleNode("updateTime")?.InnerText,
                                        md5 = item.SelectSingleNode("md5")?.InnerText,
                                        instPath = item.SelectSingleNode("instPath")?.InnerText,
                                        uninPath = item.SelectSingleNode("uninPath")?.InnerText,
                                        description = item.SelectSingleNode("description")?.InnerText,
                                        companyId = item.SelectSingleNode("companyId")?.InnerText,
                                        companyCode = item.SelectSingleNode("companyCode")?.InnerText,
                                        companyName = item.SelectSingleNode("companyName")?.InnerText,
                                        sourcePath = item.SelectSingleNode("sourcePath")?.InnerText
                                    });
                                }
                                itemOcxList = null;
                            }
                            #endregion
                        }
                    }
                }
            }
        }


        /// <summary>
        /// 写入CurrentXmlDB
        /// </summary>
        private void writeXmlDB()
        {
            // Rebuilds the whole XML from the three lists and overwrites the catalogue file,
            // reversing initXmlDB: XML text, then UTF-8 bytes, then Base64 into MdData.Content
            // with the current time, then binary serialization. Element names match what initXmlDB
            // reads, and their order inside an item does not matter because reading looks up each
            // child by name.
            try
            {
                // DbIsWriting stays true for the whole write and is reset in finally, even when
                // building or saving fails; any exception is logged, not rethrown.
                BaseData.DbIsWriting = true;
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\" ?>");
                sb.AppendLine("<root>");

                // A null or empty list writes no section at all, so on the next load initXmlDB
                // leaves that list as it was instead of clearing it.
                if (mCurrentCASoftwareList != null && mCurrentCASoftwareList.Count > 0)
                {
                    sb.AppendLine("<CASoftware>");
                    foreach (var item in mCurrentCASoftwareList)
                    {
                        // Attribute values and element texts outside CDATA are XML-escaped, so a
                        // value holding a quote, "<" or "&" still makes a document that initXmlDB
                        // can parse.
                        sb.AppendLine("<item id=\"" + SecurityElement.Escape(item.id) + "\" name=\"" + SecurityElement.Escape(item.name) + "\" version=\"" + SecurityElement.Escape(item.version) + "\" fileName=\"" + SecurityElement.Escape(item.fileName) + "\">");
                        // Only some CA fields are wrapped in CDATA, which is read back as it is.
                        sb.AppendLine("<productCode><![CDATA[" + item.productCode + "]]></productCode>");
                        sb.AppendLine("<companyCode><![CDATA[" + item.companyCode + "]]></companyCode>");
                        sb.AppendLine("<companyId>" + SecurityElement.Escape(item.companyId) + "</companyId>");
                        sb.AppendLine("<companyName>" + SecurityElement.Escape(item.companyName) + "</companyName>");
                        sb.AppendLine("<description><![CDATA[" + item.description + "]]></description>");
                        sb.AppendLine("<instPath>" + SecurityElement.Escape(item.instPath) + "</instPath>");
                        // The CA packTool field is stored under instSoftware, the element that
                        // initXmlDB maps back into packTool.
                        sb.AppendLine("<instSoftware>" + SecurityElement.Escape(item.packTool) + "</instSoftware>");
                        sb.AppendLine("<md5>" + SecurityElement.Escape(item.md5) + "</md5>");
                        sb.AppendLine("<shortcutName>" + SecurityElement.Escape(item.shortcutName) + "</shortcutName>");
                        sb.AppendLine("<sourcePath>" + SecurityElement.Escape(item.sourcePath) + "</sourcePath>");
                        sb.AppendLine("<uninPath>" + SecurityElement.Escape(item.uninPath) + "</uninPath>");
                        sb.AppendLine("<uninstallName>" + SecurityElement.Escape(item.uninstallName) + "</uninstallName>");
                        sb.AppendLine("<uninstallType>" + SecurityElement.Escape(item.uninstallType) + "</uninstallType>");
                        sb.AppendLine("<updateTime>" + SecurityElement.Escape(item.updateTime) + "</updateTime>");
                        sb.AppendLine("<updateType>" + SecurityElement.Escape(item.updateType) + "</updateType>");
                        sb.AppendLine("</item>");
                    }
                    sb.AppendLine("</CASoftware>");
                }

                // Sign and OCX items escape every text field and use no CDATA; the OCX item writes
                // exactly the fields that initXmlDB reads for it.
                if (mCurrentSignSoftwareList != null && mCurrentSignSoftwareList.Count > 0)
                {
                    sb.AppendLine("<SignSoftware>");
                    foreach (var item in mCurrentSignSoftwareList)
                    {
                        sb.AppendLine("<item id=\"" + SecurityElement.Escape(item.id) + "\" name=\"" + SecurityElement.Escape(item.name) + "\" version=\"" + SecurityElement.Escape(item.version) + "\" fileName=\"" + SecurityElement.Escape(item.fileName) + "\">");
                        sb.AppendLine("<productCode>" + SecurityElement.Escape(item.productCode) + "</productCode>");
                        sb.AppendLine("<companyCode>" + SecurityElement.Escape(item.companyCode) + "</companyCode>");
                        sb.AppendLine("<companyId>" + SecurityElement.Escape(item.companyId) + "</companyId>");
                        sb.AppendLine("<companyName>" + SecurityElement.Escape(item.companyName) + "</companyName>");
                        sb.AppendLine("<description>" + SecurityElement.Escape(item.description) + "</description>");
                        sb.AppendLine("<instPath>" + SecurityElement.Escape(item.instPath) + "</instPath>");
                        sb.AppendLine("<instSoftware>" + SecurityElement.Escape(item.instSoftware) + "</instSoftware>");
                        sb.AppendLine("<md5>" + SecurityElement.Escape(item.md5) + "</md5>");
                        sb.AppendLine("<shortcutName>" + SecurityElement.Escape(item.shortcutName) + "</shortcutName>");
                        sb.AppendLine("<sourcePath>" + SecurityElement.Escape(item.sourcePath) + "</sourcePath>");
                        sb.AppendLine("<uninPath>" + SecurityElement.Escape(item.uninPath) + "</uninPath>");
                        sb.AppendLine("<uninstallName>" + SecurityElement.Escape(item.uninstallName) + "</uninstallName>");
                        sb.AppendLine("<uninstallType>" + SecurityElement.Escape(item.uninstallType) + "</uninstallType>");
                        sb.AppendLine("<updateTime>" + SecurityElement.Escape(item.updateTime) + "</updateTime>");
                        sb.AppendLine("<updateType>" + SecurityElement.Escape(item.updateType) + "</updateType>");
                        sb.AppendLine("</item>");
                    }
                    sb.AppendLine("</SignSoftware>");
                }

                if (mCurrentOcxSoftwareList != null && mCurrentOcxSoftwareList.Count > 0)
                {
                    sb.AppendLine("<OcxSoftware>");
                    foreach (var item in mCurrentOcxSoftwareList)
                    {
                        sb.AppendLine("<item id=\"" + SecurityElement.Escape(item.id) + "\" name=\"" + SecurityElement.Escape(item.name) + "\" version=\"" + SecurityElement.Escape(item.version) + "\" fileName=\"" + SecurityElement.Escape(item.fileName) + "\">");
                        sb.AppendLine("<productCode>" + SecurityElement.Escape(item.productCode) + "</productCode>");
                        sb.AppendLine("<companyCode>" + SecurityElement.Escape(item.companyCode) + "</companyCode>");
                        sb.AppendLine("<companyId>" + SecurityElement.Escape(item.companyId) + "</companyId>");
                        sb.AppendLine("<companyName>" + SecurityElement.Escape(item.companyName) + "</companyName>");
                        sb.AppendLine("<description>" + SecurityElement.Escape(item.description) + "</description>");
                        sb.AppendLine("<instPath>" + SecurityElement.Escape(item.instPath) + "</instPath>");
                        sb.AppendLine("<md5>" + SecurityElement.Escape(item.md5) + "</md5>");
                        sb.AppendLine("<sourcePath>" + SecurityElement.Escape(item.sourcePath) + "</sourcePath>");
                        sb.AppendLine("<uninPath>" + SecurityElement.Escape(item.uninPath) + "</uninPath>");
                        sb.AppendLine("<updateTime>" + SecurityElement.Escape(item.updateTime) + "</updateTime>");
                        sb.AppendLine("</item>");
                    }
                    sb.AppendLine("</OcxSoftware>");
                }

                sb.AppendLine("</root>");


                // Base64 turns each group of three UTF-8 bytes into four characters, rounding the
                // last group up; for example, 300 bytes of XML become 400 characters of Content.
                var curData = new MdData()
                {
                    Content = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(sb.ToString())),
                    datetime = DateTime.Now
                };

                // Same path that initXmlDB reads from, so the next load sees this write.
                var vCurDbFilePath = System.Windows.Forms.Application.StartupPath + "\\Interop.db.dll";

                // Unlike the reading formatter, this one is given no binder.
                BinaryFormatter formatter = new BinaryFormatter();
                // Create truncates the file, so a shorter payload leaves no old bytes behind.
                using (FileStream stream = new FileStream(vCurDbFilePath, FileMode.Create))
                {
                    formatter.Serialize(stream, curData);
                    stream.Dispose();
                }

                sb.Clear();
            }
            catch (Exception ex)
            {
                this.Log("数据库操作异常[2003]:" + ex.Message);
            }
            finally
            {
                BaseData.DbIsWriting = false;
            }
        }

        /// <summary>
        /// 仅允许反序列化本程序的数据类型
        /// </summary>
        private sealed class MdDataBinder : SerializationBinder
        {
            /// <summary>
            /// Resolves typeName inside MdData's own assembly and ignores assemblyName, so any
            /// assembly name recorded in the stream still binds to this assembly's type of that
            /// name. A name not found there raises SerializationException, which ends the
            /// Deserialize call in initXmlDB.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                var vType = typeof(MdData).Assembly.GetType(typeName);
                if (vType == null)
                {
                    throw new SerializationException("不支持的数据类型：" + typeName);
                }
                return vType;
            }
        }
    }
}
