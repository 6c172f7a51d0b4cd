using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using TordeVel.dorvevel.CAHelper.WinClient.Base;
using TordeVel.dorvevel.CAHelper.WinClient.Models;
using TordeVel.dorvevel.CAHelper.WinClient.Utils;

namespace TordeVel.dorvevel.CAHelper.WinClient
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。参数 data：打开数据生成工具
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // With "data" as the first argument only the data tool opens. The tray icon, config
            // and main window are skipped.
            if (args.Length > 0 && args[0] == "data")
            {
                Application.Run(new FrmData());
                return;
            }

            //系统缩放
            SystemHelper.SystemDpi(out int dpiX, out int dpiY);
            // Zoom is set before any window is sized, because the main window size below depends
            // on it.
            BaseData.WindowZoom = SystemHelper.SystemScaling(dpiX);

            //配置：程序信息、业务链接
            var objPath = Application.StartupPath + "\\config.xml";
            // config.xml is optional. When it is missing, no links are loaded and mCurrentApp
            // keeps its default.
            if (File.Exists(objPath))
            {
                var xmlDoc = new XmlDocument();
                xmlDoc.Load(objPath);
                var root = xmlDoc.SelectSingleNode("root");
                var xAppInfo = root?.SelectSingleNode("app");
                if (xAppInfo != null)
                {
                    BaseData.mCurrentApp = new MdApp()
                    {
                        id = xAppInfo.Attributes["id"]?.Value,
                        version = xAppInfo.Attributes["version"]?.Value,
                        time = xAppInfo.SelectSingleNode("time")?.InnerText,
                    };
                }
                // This runs even without an app node. A link missing its title, url or img
                // attribute gets "" for that value.
                foreach (XmlNode link in xmlDoc.SelectNodes("root/links/link"))
                {
                    BaseData.LinkList.Add(new MdLink()
                    {
                        Title = link.Attributes["title"]?.Value ?? "",
                        WebUrl = link.Attributes["url"]?.Value ?? "",
                        ImgUrl = link.Attributes["img"]?.Value ?? ""
                    });
                }
            }

            //托盘图标：双击显示主窗口，菜单打开CA信息
            NotifyIcon notifyIcon = new NotifyIcon();
            // The tray icon reuses the main form's resource icon, so both show the same image.
            notifyIcon.Icon = (Icon)new ComponentResourceManager(typeof(FrmMain)).GetObject("$this.Icon");
            notifyIcon.Text = "CA助手";
            notifyIcon.ContextMenuStrip = new ContextMenuStrip();
            notifyIcon.ContextMenuStrip.Items.Add("关于", null, (s, e) => { new FrmCa().Show(); });
            notifyIcon.Visible = true;

            //主窗口按缩放居中
            int width = (int)(960 * BaseData.WindowZoom);
            int height = (int)(600 * BaseData.WindowZoom);
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            FrmMain frmMain = new FrmMain(notifyIcon, width, height, new Point(area.Left + (area.Width - width) / 2, area.Top + (area.Height - height) / 2));
            // Manual start position keeps the location passed to the constructor instead of a
            // Windows default.
            frmMain.StartPosition = FormStartPosition.Manual;
            notifyIcon.DoubleClick += (s, e) =>
            {
                frmMain.Show();
                // This restores a minimized window, which Show alone would leave minimized.
                frmMain.WindowState = FormWindowState.Normal;
                frmMain.Activate();
            };
            Application.Run(frmMain);
            // Hide the icon once the message loop ends so no stale icon stays in the tray.
            notifyIcon.Visible = false;
        }
    }
}
