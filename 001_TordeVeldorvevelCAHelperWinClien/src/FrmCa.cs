/*
 * Shows a borderless, topmost window with no taskbar entry, holding an embedded BlinkBrowser page
 * built from the "ca" resource template, and a separate ShadowSkin window drawn as its border
 * shadow. The constructor scales the size by BaseData.WindowZoom, creates the browser, rounds the
 * corners and creates the shadow. Load then fills in the HTML, and the document-ready callback
 * pushes the app version into the page. Page script calls WinClose back on this form, and the
 * move, size, visibility and closing handlers keep the shadow window in step.
 */
using System;
using System.Net;
using System.Drawing;
using System.Timers;
using System.Windows.Forms;
using Newtonsoft.Json;
using System.Resources;
using TordeVel.dorvevel.CAHelper.WinClient.Base;
using TordeVel.dorvevel.CAHelper.WinClient.Utils;
using TordeVel.dorvevel.CAHelper.WinClient.Models;
using TordeVel.dorvevel.CAHelper.WinClient.Shadow;
using MiniBlinkPinvoke;
namespace TordeVel.dorvevel.CAHelper.WinClient
{
    public partial class FrmCa : FrmBase
    {
        /// <summary>
        /// 菜单弹出索引，多屏使用
        /// </summary>
        public static int mShowIndex = 0;

        /// <summary>
        /// 点击关闭时的执行函数
        /// </summary>
        public FrmCa.CloseDelegate OnCloseClick;
        /// <summary>
        /// 点击关闭时的执行函数
        /// </summary>
        public delegate void CloseDelegate();


        /// <summary>
        /// Created in the constructor, so it already exists when Load assigns the HTML.
        /// </summary>
        private BlinkBrowser mb = null;
        /// <summary>
        /// 核心就绪后的操作
        /// </summary>
        void mb_DocumentReadyCallback()
        {
            // Runs the script call through the browser control's Invoke, so it executes on the
            // thread that owns the control.
            mb.Invoke(new Action(() => {
                string version = BaseData.mCurrentApp.version;
                // The check ignores case, so "1.2.0" becomes "V1.2.0" while "v1.2" is passed as
                // is.
                if (!version.ToLower().StartsWith("v"))
                    version = "V" + version;

                // Escaping keeps quotes and other special characters from breaking the
                // single-quoted JavaScript literal; "V1.2 beta" arrives as "V1.2%20beta".
                mb.InvokeJS("changeVersionInfo('" + Uri.EscapeDataString(version) + "');");
                
            }));   
        }

        /// <summary>
        /// 初始化浏览器控件
        /// </summary>
        private void initBrowser()
        {
            mb = new BlinkBrowser();
            // Exposes this form's [JSFunctin] methods, such as WinClose, to the page script.
            mb.GlobalObjectJs = this;
            mb.Dock = System.Windows.Forms.DockStyle.Fill;
            // Registered before Load assigns the HTML, so the ready callback is already in place
            // when the page loads.
            mb.DocumentReadyCallback += new BlinkBrowser.DocumentReady(mb_DocumentReadyCallback);

            this.Controls.Add(mb);
        }

        /// <summary>
        /// 初始化Html
        /// </summary>
        private void initHtml()
        {
            // Each {{...}} token in the template is replaced with literal text, including the zoom
            // level so the page can scale itself.
            string html = ResourceHelper.getHtml(ResourceNameSpace, "ca");
            html = html.Replace("{{ComputerName}}", SystemHelper.GetComputerName());
            html = html.Replace("{{IPAddress}}", NetworkHelper.GetAddressIP());
            html = html.Replace("{{AppWindowZoom}}", BaseData.WindowZoom.ToString());
            // jQuery is inlined as a script block, so the page needs no external file.
            html = html.Replace("{{AppJqueryScript}}", "<script>" + ResourceHelper.getHtml(ResourceNameSpace, "jquery") + "</script>");
            mb.HTML = html;
        }

        /// <summary>
        /// 主窗体
        /// </summary>
        public FrmCa()
        {
            InitializeComponent();
            this.SetStyles();
            // With the 800x500 designer size, zoom 2 gives 1600x1000 and zoom 3 gives 2400x1500;
            // any other value keeps the original size.
            if (BaseData.WindowZoom == 2) {
                ClientSize = new Size(this.Width * 2, this.Height * 2);
                this.ResumeLayout();
            }
            else if(BaseData.WindowZoom == 3)
            {
                ClientSize = new Size(this.Width * 3, this.Height * 3);
                this.ResumeLayout();
            }
            this.initBrowser();

            // Applied after scaling, so the corner radius of 5 clips the final size.
            FrmBase.SetFormRoundRectRgn(this, 5);

            #region 初始边框阴影
            // The shadow starts from the final size and position; the event handlers below keep it
            // in step afterwards.
            this.mShadowSkin = new ShadowSkin(this.Width, this.Height, this.Location.X, this.Location.Y);
            this.mShadowSkin.Show();
            #endregion
        }

        private void FrmCa_Load(object sender, EventArgs e)
        {
            this.initHtml();
        }

        /// <summary>
        /// 关闭窗体
        /// </summary>
        private void closeSelf()
        {
            // The browser is disposed before the form closes.
            if (this.mb != null) this.mb.Dispose();
            this.Close();
            this.Dispose();
        }

        /// <summary>
        /// 关闭窗口
        /// </summary>
        [JSFunctin]
        public void WinClose()
        {
            // The callback runs before the form is closed and disposed.
            if (this.OnCloseClick != null)
            {
                this.OnCloseClick();
            }
            this.closeSelf();
        }

        #region 阴影处理
        private void FrmCa_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (this.mShadowSkin != null)
            {
                // The shadow is a separate window, so it must be closed and disposed along with
                // this form.
                this.mShadowSkin.Close();
                this.mShadowSkin.Dispose();
            }
        }
        private void FrmCa_VisibleChanged(object sender, EventArgs e)
        {
            if (this.Visible)
            {
                if (this.mShadowSkin != null)
                {
                    this.mShadowSkin.ChangeVisible(this.Visible);
                    this.mShadowSkin.Visible = this.Visible;
                    this.mShadowSkin.TopMost = this.TopMost;
                    // Called after the shadow is shown, so the form stays above its own shadow.
                    this.BringToFront();
                }
            }
            else
            {
                if (this.mShadowSkin != null) this.mShadowSkin.Visible = this.Visible;
            }
        }

        private void FrmCa_SizeChanged(object sender, EventArgs e)
        {
            if (this.mShadowSkin != null)
            {
                this.mShadowSkin.ChangeSize(this.Width, this.Height);
                // A resize also reapplies the location, so the shadow moves together with the new
                // size.
                this.mShadowSkin.ChangeLocation(this.Location.X, this.Location.Y);
            }
        }

        private void FrmCa_Move(object sender, EventArgs e)
        {
            if (this.mShadowSkin != null)
            {
                this.mShadowSkin.ChangeLocation(this.Location.X, this.Location.Y);
            }
        }
        #endregion
    }
}
