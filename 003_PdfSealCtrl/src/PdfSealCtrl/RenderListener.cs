/*
 * Receives each text fragment from iTextSharp's content parser and does two jobs with it. First,
 * it searches for a keyword that may be split across fragments, keeping the match progress and the
 * found position in static fields, so all instances share one search. Second, it converts the
 * fragment's baseline box from points to screen pixels and sets result to 1 if the box overlaps
 * the rectangle given through the Set methods. Callers set the keyword and the rectangle before
 * parsing, then read GetFlag, GetPosX, GetPosY and GetResult.
 */
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.parser;
using System.Text.RegularExpressions;
using System.Drawing;
using System.Text;
using System.Drawing.Text;

namespace PdfSealCtrl
{
    class RenderListener : IRenderListener
    {
        private static string strKeyword;
        /// <summary>
        /// Hit-test rectangle, compared against DPI-scaled fragment boxes, so it is in screen
        /// pixels. Y grows upward here, so top should be at least bottom.
        /// </summary>
        public int iRectLeft;
        public int iRectTop;
        public int iRectRight;
        public int iRectBottom;
        public int result;

        /// <summary>
        /// Keyword state is static, so it is shared by every instance; SetKeyword starts a new
        /// search.
        /// </summary>
        private static int x = 0, y = 0;
        private static int tempX = 0, tempY = 0;
        private static bool bFind = false;
        private static bool bStart = false;
        /// <summary>
        /// Index of the next keyword byte to match. A value above 0 means a partial match carries
        /// over into the next fragment.
        /// </summary>
        private static int patrPos = 0;

        public void BeginTextBlock(){}

        public void EndTextBlock() {}

        public void RenderImage(ImageRenderInfo renderInfo) {}

        public void SetLeft(int iLeft)
        {
            this.iRectLeft = iLeft;
        }

        public void SetTop(int iTop)
        {
            this.iRectTop = iTop;
        }

        public void SetRight(int iRight)
        {
            this.iRectRight = iRight;
        }
        
        public void SetBottom(int iBottom)
        {
            this.iRectBottom = iBottom;
        }

        public int GetResult()
        {
            return this.result;
        }
        
        public void RenderText(TextRenderInfo textRenderInfo)
        {
            string text = textRenderInfo.GetText();

            // Whitespace-only fragments are skipped, which also keeps the byte count used as a
            // divisor below from being zero.
            if (text.Trim() == "" || text == "\t")
            {
                return;
            }

            // Keyword search: a whole match in this fragment, or the end of a match begun in an
            // earlier fragment, gives the baseline start of the keyword's first character.
            if (strKeyword != null && !bFind)
            {
                System.util.RectangleJ baseRect = textRenderInfo.GetBaseline().GetBoundingRectange();
                int iMatch = Match(strKeyword, text);
                // A result of 1 with bStart set means a partial match began in this fragment, so
                // its baseline start is remembered. A result of 2 means the whole keyword is
                // inside this fragment, offset by GetSpace. A result of 0 means an earlier partial
                // match has just completed. Results 0 and 2 then commit the position and stop the
                // search.
                if (iMatch == 1 && bStart)
                {
                    tempX = (int)baseRect.X;
                    tempY = (int)baseRect.Y;
                }
                if (iMatch == 2)
                {
                    tempX = (int)baseRect.X + GetSpace(strKeyword, textRenderInfo);
                    tempY = (int)baseRect.Y;
                }
                if (iMatch == 0 || iMatch == 2)
                {
                    x = tempX;
                    y = tempY;
                    bFind = true;
                }
            }

            textRenderInfo.GetFillColor();
            textRenderInfo.GetStrokeColor();

            System.util.RectangleJ rect = textRenderInfo.GetBaseline().GetBoundingRectange();

            // The screen Graphics is used only for its DPI. Example: rect.X 144 pt, width 72 pt, 4
            // bytes at 96 DPI gives iLeft 192, iWidth 96/4*2 = 48, iRight 192+96-48 = 240, and
            // iTop iBottom+36.
            using (Graphics graphics = Graphics.FromHwnd(System.IntPtr.Zero))
            {
                byte[] textBytes = Encoding.Default.GetBytes(text);

                float dpiX = graphics.DpiX;
                float dpiY = graphics.DpiY;
                int iWidth = (int)rect.Width * (int)dpiX / 72 / textBytes.Length * 2;
                int iLeft = (int)rect.X * (int)dpiX / 72;
                int iBottom = (int)rect.Y * (int)dpiY / 72;
                int iRight = iLeft + (int)rect.Width * (int)dpiX / 72 - iWidth;
                int iTop = iBottom + iWidth * 3 / 4;

                // These are separating tests: the box lies right of, left of, below or above the
                // rectangle. The boxes overlap when none of them holds, and touching edges count
                // as overlap.
                bool flagLeftRect = (iLeft > this.iRectRight);
                bool flagRightRect = (iRight < this.iRectLeft);
                bool flagTopRect = (iTop < this.iRectBottom);
                bool flagBottomRect = (iBottom > this.iRectTop);

                if (!flagLeftRect && !flagRightRect && !flagTopRect && !flagBottomRect)
                    this.result = 1;
            }
        }

        /// <summary>
        /// Returns the baseline offset of the keyword within the fragment, in the fragment's own
        /// units.
        /// </summary>
        public int GetSpace(string keyword, TextRenderInfo textRenderInfo)
        {
            string text = textRenderInfo.GetText();
            int iPos = text.IndexOf(keyword);

            // Zero when the keyword is at the start or not found at all.
            if (iPos <= 0)
                return 0;

            // The offset is the width scaled by the prefix's share of bytes. For example, text
            // "ABkey" with width 50 and keyword "key" gives 50*2/5 = 20.
            string strPre = text.Substring(0, iPos);
            System.util.RectangleJ rect = textRenderInfo.GetBaseline().GetBoundingRectange();

            byte[] textBytes = Encoding.Default.GetBytes(text);
            byte[] prefixBytes = Encoding.Default.GetBytes(strPre);
            int iDelta = (int)rect.Width * prefixBytes.Length / textBytes.Length;

            return iDelta;
        }

        public int Match(string keyword, string text)
        {
            //find keyword
            if(text.Contains(strKeyword))
            {
                return 2;
            }
            else
            {
                return KeyIsPart(keyword, text);
            }
        }

        /// <summary>
        /// Continues a byte-wise match that may span fragments. It returns 0 when the last keyword
        /// byte matches, 1 while a partial match is pending, and 3 when none is pending. Only the
        /// first min(text, keyword) bytes of the fragment are compared.
        /// </summary>
        public int KeyIsPart(string keyword, string text)
        {
            //find part of keyword
            byte[] bytepat = Encoding.Default.GetBytes(keyword);
            byte[] bytestr = Encoding.Default.GetBytes(text);
            int lengthT = bytestr.Length;
            int lengthP = bytepat.Length;

            if (patrPos > 0)
            {
                bStart = false;
            }
            else
            {
                bStart = true;
            }
            for (int i = 0; i < (lengthT >= lengthP ? lengthP : lengthT); i++)
            {
                if (bytestr[i] == bytepat[patrPos])
                {
                    if (patrPos + 1 == bytepat.Length)
                    {
                        return 0;
                    }
                    else
                    {
                        patrPos = patrPos + 1;
                    }
                }
                else
                {
                    // A mismatch restarts the match here, the current byte retried as the keyword's
                    // first.
                    patrPos = bytestr[i] == bytepat[0] ? 1 : 0;
                    bStart = true;
                }
            }

            if (patrPos == 0)
            {
                return 3;
            }

            return 1;
        }

        public bool GetFlag()
        {
            return bFind;
        }

        public bool GetIsStartPos()
        {
            return bStart;
        }

        public int GetPosX()
        {
            return x;
        }

        public int GetPosY()
        {
            return y;
        }

        /// <summary>
        /// Starts a new search. x, y and bStart keep their old values until a new match sets them.
        /// </summary>
        public void SetKeyword(string keyword)
        {
            strKeyword = keyword;
            bFind = false;
            patrPos = 0;
        }
    }
}
