// Stand-in for iTextSharp 5's iTextSharp.text.pdf.parser (IRenderListener, TextRenderInfo, LineSegment,
// ImageRenderInfo) and System.util.RectangleJ, which the served package iTextSharp.LGPLv2.Core (a port of
// iTextSharp 4.1.6) lacks.
using System;
using System.util;

namespace iTextSharp.text.pdf.parser
{
    /// <summary>
    /// Told by PdfContentStreamProcessor of each text block, shown string and image of a content stream.
    /// </summary>
    public interface IRenderListener
    {
        void BeginTextBlock();
        void RenderText(TextRenderInfo renderInfo);
        void EndTextBlock();
        void RenderImage(ImageRenderInfo renderInfo);
    }

    /// <summary>
    /// A straight line in user space.
    /// </summary>
    public class LineSegment
    {
        private readonly float mX1, mY1, mX2, mY2;

        internal LineSegment(float x1, float y1, float x2, float y2)
        {
            mX1 = x1; mY1 = y1; mX2 = x2; mY2 = y2;
        }

        /// <summary>
        /// The smallest box holding the line (the name is spelt as in iTextSharp 5).
        /// </summary>
        public RectangleJ GetBoundingRectange()
        {
            float x = Math.Min(mX1, mX2), y = Math.Min(mY1, mY2);
            return new RectangleJ(x, y, Math.Max(mX1, mX2) - x, Math.Max(mY1, mY2) - y);
        }
    }

    /// <summary>
    /// One shown string (Tj, ', " or one string of a TJ) with its place and colours.
    /// </summary>
    public class TextRenderInfo
    {
        private readonly string mText;
        // Text space to user space (text matrix times CTM) where the string starts.
        private readonly float[] mMatrix;
        private readonly float mWidth, mRise;
        private readonly BaseColor mFillColor, mStrokeColor;

        internal TextRenderInfo(string text, float[] matrix, float width, float rise, BaseColor fill, BaseColor stroke)
        {
            mText = text; mMatrix = matrix; mWidth = width; mRise = rise; mFillColor = fill; mStrokeColor = stroke;
        }

        public string GetText()
        {
            return mText;
        }

        /// <summary>
        /// From the first glyph's origin to the last glyph's advance (less its character and word
        /// spacing), raised by the text rise, in user space.
        /// </summary>
        public LineSegment GetBaseline()
        {
            float[] m = mMatrix;
            float x = m[2] * mRise + m[4], y = m[3] * mRise + m[5];
            return new LineSegment(x, y, x + m[0] * mWidth, y + m[1] * mWidth);
        }

        public BaseColor GetFillColor()
        {
            return mFillColor;
        }

        public BaseColor GetStrokeColor()
        {
            return mStrokeColor;
        }
    }

    /// <summary>
    /// One image XObject drawn by the content stream.
    /// </summary>
    public class ImageRenderInfo
    {
        private readonly PrStream mStream;

        internal ImageRenderInfo(PrStream stream)
        {
            mStream = stream;
        }

        public PdfImageObject GetImage()
        {
            return new PdfImageObject(mStream);
        }
    }
}

namespace System.util
{
    public class RectangleJ
    {
        public float X { get; }
        public float Y { get; }
        public float Width { get; }
        public float Height { get; }

        public RectangleJ(float x, float y, float width, float height)
        {
            X = x; Y = y; Width = width; Height = height;
        }
    }
}
