/*
 * Draws a soft shadow around another window. The form is borderless and hidden from the taskbar,
 * and it is 10 pixels wider and taller than its target and placed 5 pixels up and left of it, so
 * the shadow rims the target by 5 pixels on every side. CreateParams makes the form a layered
 * window. SetBits paints a resource image into an off-screen bitmap and passes it to
 * UpdateLayeredWindow with per-pixel alpha. Callers keep the shadow on the target with ChangeSize,
 * which repaints, ChangeLocation, which only moves, and ChangeVisible.
 */
using CCWin;
using TordeVel.dorvevel.CAHelper.WinClient.Properties;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TordeVel.dorvevel.CAHelper.WinClient.Shadow
{
    public partial class ShadowSkin : Form
    {
        /// <summary>
        /// Keeps the designer size of 317 by 317, centered on the screen, and does not make the
        /// window click-through.
        /// </summary>
        public ShadowSkin()
        {
            InitializeComponent();
            SetBits();
        }

        /// <summary>
        /// Example: a target 300 by 200 at (100, 50) gives a 310 by 210 shadow at (95, 45).
        /// Location is set before SetBits because SetBits passes the current Left and Top to
        /// UpdateLayeredWindow.
        /// </summary>
        public ShadowSkin(int width, int height, int left, int top)
        {
            InitializeComponent();
            this.Width = width + 10;
            this.Height = height + 10;
            this.Location = new Point(left - 5, top - 5);
            SetBits();
            // Makes mouse input pass through the shadow to whatever lies beneath it.
            CanPenetrate();
        }

        /// <summary>
        /// 设置图片
        /// </summary>
        public void SetBits()
        {
            // A new Bitmap defaults to 32-bit ARGB, so the pixel-format check below passes for
            // this image.
            Bitmap bg = new Bitmap(this.Width, this.Height);
            var bgRect = new Rectangle(20, 20, 20, 20);
            Graphics g = Graphics.FromImage(bg);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            using (Bitmap bkg = Resources.main_light_bkg_top123)
                ImageDrawRect.DrawRect(g, bkg, this.ClientRectangle, Rectangle.FromLTRB(bgRect.X, bgRect.Y, bgRect.Width, bgRect.Height), 1, 1);
            if (!Image.IsCanonicalPixelFormat(bg.PixelFormat) ||
                !Image.IsAlphaPixelFormat(bg.PixelFormat))
                throw new ApplicationException("图片必须是32位带Alhpa通道的图片。");

            IntPtr oldBits = IntPtr.Zero;
            IntPtr screenDC = Win32.GetDC(IntPtr.Zero);
            IntPtr hBitmap = IntPtr.Zero;
            IntPtr memDc = Win32.CreateCompatibleDC(screenDC);

            try
            {
                Win32.Point topLoc = new Win32.Point(this.Left, this.Top);
                Win32.Size bitMapSize = new Win32.Size(this.Width, this.Height);
                Win32.BLENDFUNCTION blendFunc = new Win32.BLENDFUNCTION();
                Win32.Point srcLoc = new Win32.Point(0, 0);

                // GetHbitmap creates a GDI bitmap that this method owns and must delete. It is
                // selected into the memory DC so UpdateLayeredWindow can read from it.
                hBitmap = bg.GetHbitmap(Color.FromArgb(0));
                oldBits = Win32.SelectObject(memDc, hBitmap);

                blendFunc.BlendOp = Win32.AC_SRC_OVER;
                // 255 leaves the image's own per-pixel alpha as the only transparency, and
                // AC_SRC_ALPHA marks the source as having an alpha channel.
                blendFunc.SourceConstantAlpha = byte.Parse("255");//(透明度)
                blendFunc.AlphaFormat = Win32.AC_SRC_ALPHA;
                blendFunc.BlendFlags = 0;

                Win32.UpdateLayeredWindow(Handle, screenDC, ref topLoc, ref bitMapSize, memDc, ref srcLoc, 0, ref blendFunc, Win32.ULW_ALPHA);
            }
            finally
            {
                // The previous object is selected back before DeleteObject, because a bitmap still
                // selected into a DC is not deleted. The screen DC from GetDC is released and the
                // memory DC from CreateCompatibleDC is deleted.
                if (hBitmap != IntPtr.Zero)
                {
                    Win32.SelectObject(memDc, oldBits);
                    Win32.DeleteObject(hBitmap);
                }
                Win32.ReleaseDC(IntPtr.Zero, screenDC);
                Win32.DeleteDC(memDc);
                g.Dispose();
                bg.Dispose();
            }
        }

        private void CanPenetrate()
        {
            var iFlags = Win32.GetWindowLong(this.Handle, Win32.GWL_EXSTYLE);
            // Adds the layered and transparent bits to the existing extended style.
            Win32.SetWindowLong(Handle, Win32.GWL_EXSTYLE, iFlags | 524320);
        }

        //修改大小
        public void ChangeSize(int width, int height)
        {
            this.Width = width + 10;
            this.Height = height + 10;
            // Only a resize repaints, because the bitmap must match the new Width and Height.
            // ChangeLocation just moves the window that is already painted.
            SetBits();
        }

        //修改位置
        public void ChangeLocation(int left, int top)
        {
            this.Location = new Point(left - 5, top - 5);
        }

        //修改隐显
        public void ChangeVisible(bool visible)
        {
            this.Visible = visible;
        }


        //分层窗口
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // UpdateLayeredWindow needs this style when the window is created. The default
                // constructor relies on this alone, because only the sized constructor also calls
                // CanPenetrate.
                cp.ExStyle |= 0x80000; //WS_EX_LAYERED
                return cp;
            }
        }


    }

}
