// Stand-in for the CCWin skin library (not served): the nine-slice image draw and the Win32 calls
// that ShadowSkin makes. The Windows API is absent here, so the Win32 calls do nothing: those that
// return handles return zero, and none fails.
using System;
using System.Drawing;

namespace CCWin
{
    public static class ImageDrawRect
    {
        /// <summary>
        /// Draws frame `index` (1-based) of an image made of `totalIndex` frames side by side into
        /// `r`, nine-slice: the margins lr.Left, lr.Top, lr.Right, lr.Bottom keep their size, the
        /// edges and the middle stretch.
        /// </summary>
        public static void DrawRect(Graphics g, Bitmap img, Rectangle r, Rectangle lr, int index, int totalIndex)
        {
            if (img == null) return;
            int w = img.Width / totalIndex, h = img.Height, x0 = (index - 1) * w;
            // Margins larger than the image are cut to it (a placeholder image may be 1 by 1).
            int[] sx = { x0, x0 + Math.Min(lr.Left, w), x0 + w - Math.Min(lr.Right, w), x0 + w }, sy = { 0, Math.Min(lr.Top, h), h - Math.Min(lr.Bottom, h), h };
            int[] dx = { r.Left, r.Left + lr.Left, r.Right - lr.Right, r.Right }, dy = { r.Top, r.Top + lr.Top, r.Bottom - lr.Bottom, r.Bottom };
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    if (sx[i + 1] > sx[i] && sy[j + 1] > sy[j] && dx[i + 1] > dx[i] && dy[j + 1] > dy[j])
                        // Each piece is cut out first: libgdiplus stretches a source rectangle wrongly.
                        using (var piece = img.Clone(Rectangle.FromLTRB(sx[i], sy[j], sx[i + 1], sy[j + 1]), img.PixelFormat))
                            g.DrawImage(piece, Rectangle.FromLTRB(dx[i], dy[j], dx[i + 1], dy[j + 1]));
        }
    }

    public static class Win32
    {
        public const int GWL_EXSTYLE = -20;
        public const byte AC_SRC_OVER = 0, AC_SRC_ALPHA = 1;
        public const int ULW_ALPHA = 2;

        public struct Point { public int x, y; public Point(int x, int y) { this.x = x; this.y = y; } }
        public struct Size { public int cx, cy; public Size(int cx, int cy) { this.cx = cx; this.cy = cy; } }
        public struct BLENDFUNCTION { public byte BlendOp, BlendFlags, SourceConstantAlpha, AlphaFormat; }

        public static IntPtr GetDC(IntPtr hWnd) => IntPtr.Zero;
        public static int ReleaseDC(IntPtr hWnd, IntPtr hDC) => 0;
        public static IntPtr CreateCompatibleDC(IntPtr hDC) => IntPtr.Zero;
        public static bool DeleteDC(IntPtr hdc) => true;
        public static IntPtr SelectObject(IntPtr hDC, IntPtr hObject) => IntPtr.Zero;
        public static bool DeleteObject(IntPtr hObject) => true;
        public static bool UpdateLayeredWindow(IntPtr hwnd, IntPtr hdcDst, ref Point pptDst, ref Size psize, IntPtr hdcSrc, ref Point pprSrc, int crKey, ref BLENDFUNCTION pblend, int dwFlags) => true;
        public static int GetWindowLong(IntPtr hWnd, int nIndex) => 0;
        public static int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong) => 0;
    }
}
