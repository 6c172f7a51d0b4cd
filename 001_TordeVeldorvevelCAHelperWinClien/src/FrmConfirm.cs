/*
 * Shows a borderless, topmost confirmation dialog whose title and message are inserted into the
 * "confirm" resource template and shown in an embedded BlinkBrowser. Unlike the CA window, it
 * builds the browser during Load rather than in the constructor. Page script calls WinOK,
 * WinCancel or WinClose. OK runs OnOkClick, while cancel and close both run OnCancelClick. Each of
 * them then disposes the browser and closes the form. A ShadowSkin window follows the form's size,
 * position and visibility and closes with it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using TordeVel.dorvevel.CAHelper.WinClient.Base;
using TordeVel.dorvevel.CAHelper.WinClient.Utils;
using TordeVel.dorvevel.CAHelper.WinClient.Shadow;
using TordeVel.dorvevel.CAHelper.WinClient.Models;

using MiniBlinkPinvoke;
namespace TordeVel.dorvevel.CAHelper.WinClient
{
    public partial class FrmConfirm : FrmBase
    {
        /// <summary>
        /// 点击确定时的执行函数
        /// </summary>
        public FrmConfirm.OkDelegate OnOkClick;
        /// <summary>
        /// Both callbacks are optional; a null one is skipped, and the dialog still closes.
        /// </summary>
        public delegate void OkDelegate();

        /// <summary>
        /// 点击取消时的执行函数
        /// </summary>
        public FrmConfirm.CancelDelegate OnCancelClick;
        public delegate void CancelDelegate();


        private BlinkBrowser mb = null;

        /// <summary>
        /// The constructor always overwrites both fields, so these initial values never reach the
        /// page.
        /// </summary>
        string mTitle = "系统提示";
        string mMessage = "";

        /// <summary>
        ///  确认框
        /// </summary>
        /// <param name="title">标题</param>
        /// <param name="message">内容</param>
        public FrmConfirm(string title, string message)
        {
            // Stored before Load runs, because initHtml reads them when it builds the page.
            this.mTitle = title;
            this.mMessage = message;
            InitializeComponent();
            if (BaseData.WindowZoom == 2)
            {
                // With the 900x600 designer size, zoom 2 gives 1800x1200 and zoom 3 gives
                // 2700x1800; other values keep 900x600.
                ClientSize = new Size(this.Width * 2, this.Height * 2);
                this.ResumeLayout();
            }
            else if (BaseData.WindowZoom == 3)
            {
                ClientSize = new Size(this.Width * 3, this.Height * 3);
                this.ResumeLayout();
            }
            // Corner radius 3 is applied after scaling, so it clips the final size.
            FrmBase.SetFormRoundRectRgn(this, 3);

            #region 初始边框阴影
            this.mShadowSkin = new ShadowSkin(this.Width, this.Height, this.Location.X, this.Location.Y);
            this.mShadowSkin.Show();
            #endregion
        }

        private void FrmConfirm_Load(object sender, EventArgs e)
        {
            // initBrowser must run first; initHtml does nothing while mb is still null.
            this.initBrowser();
            this.initHtml();
        }

        /// <summary>
        /// 初始化浏览器控件
        /// </summary>
        private void initBrowser()
        {
            mb = new BlinkBrowser();
            mb.BackColor = System.Drawing.Color.WhiteSmoke;
            // Makes the [JSFunctin] methods below callable from the page script.
            mb.GlobalObjectJs = this;
            mb.Dock = System.Windows.Forms.DockStyle.Fill;
            this.Controls.Add(mb);
        }
        /// <summary>
        /// 初始化Html
        /// </summary>
        private void initHtml()
        {
            if (this.mb != null)
            {
                string html = ResourceHelper.getHtml(ResourceNameSpace, "confirm");
                // Title and message are inserted as raw text, so any markup they contain becomes
                // part of the page.
                html = html.Replace("{{AppMessageTitle}}", this.mTitle);
                html = html.Replace("{{AppMessageContent}}", this.mMessage);
                html = html.Replace("{{AppWindowZoom}}", BaseData.WindowZoom.ToString());
                html = html.Replace("{{AppJqueryScript}}", "<script>" + ResourceHelper.getHtml(ResourceNameSpace, "jquery") + "</script>");
                this.mb.HTML = html;
            }
        }
        private void closeSelf()
        {
            // The browser is disposed before the form is closed and disposed.
            if (this.mb != null) mb.Dispose();
            this.Close();
            this.Dispose();
        }
        /// <summary>
        /// 关闭窗口
        /// </summary>
        [JSFunctin]
        public void WinClose()
        {
            // Closing the window counts as a cancel and fires the same callback as WinCancel.
            if (this.OnCancelClick != null)
            {
                this.OnCancelClick();
            }
            this.closeSelf();
        }
        /// <summary>
        /// 确定事件
        /// </summary>
        [JSFunctin]
        public void WinOK()
        {
            if (this.OnOkClick != null)
            {
                // The callback runs before closeSelf, while the form is still open.
                this.OnOkClick();
            }
            this.closeSelf();
        }
        /// <summary>
        /// 取消事件
        /// </summary>
        [JSFunctin]
        public void WinCancel()
        {
            if (this.OnCancelClick != null)
            {
                this.OnCancelClick();
            }
            this.closeSelf();
        }
        #region 阴影处理
        private void FrmConfirm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (this.mShadowSkin != null)
            {
                // The shadow is its own window, so it is closed and disposed along with this
                // dialog.
                this.mShadowSkin.Close();
                this.mShadowSkin.Dispose();
            }
        }
        private void FrmConfirm_VisibleChanged(object sender, EventArgs e)
        {
            if (this.Visible)
            {
                if (this.mShadowSkin != null)
                {
                    this.mShadowSkin.ChangeVisible(this.Visible);
                    this.mShadowSkin.Visible = this.Visible;
                    this.mShadowSkin.TopMost = this.TopMost;
                    // Called after the shadow is shown, so the dialog stays above its shadow.
                    this.BringToFront();
                }
            }
            else
            {
                if (this.mShadowSkin != null) this.mShadowSkin.Visible = this.Visible;
            }
        }

        private void FrmConfirm_SizeChanged(object sender, EventArgs e)
        {
            if (this.mShadowSkin != null)
            {
                this.mShadowSkin.ChangeSize(this.Width, this.Height);
                // A resize also reapplies the location, so the shadow moves together with the new
                // size.
                this.mShadowSkin.ChangeLocation(this.Location.X, this.Location.Y);
            }
        }

        private void FrmConfirm_Move(object sender, EventArgs e)
        {
            if (this.mShadowSkin != null)
            {
                // Moving the dialog only shifts the shadow; its size stays the same.
                this.mShadowSkin.ChangeLocation(this.Location.X, this.Location.Y);
            }
        }
        #endregion
    }
}
