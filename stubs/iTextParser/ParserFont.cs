// Part of the stand-in for iTextSharp 5's iTextSharp.text.pdf.parser, which the served package
// iTextSharp.LGPLv2.Core (a port of iTextSharp 4.1.6) lacks: a page font read for text extraction.
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace iTextSharp.text.pdf.parser
{
    /// <summary>
    /// Turns a font's codes into text (its ToUnicode map, else its simple encoding) and gives their
    /// widths in thousandths of text space. Type0 fonts take 2-byte codes, the others 1-byte.
    /// </summary>
    internal class ParserFont
    {
        public readonly int CodeLength = 1;
        private readonly Dictionary<int, string> mToUnicode = new Dictionary<int, string>();
        private readonly Dictionary<int, float> mWidths = new Dictionary<int, float>();
        private readonly string mEncoding = PdfEncodings.ConvertToString(Enumerable.Range(0, 256).Select(i => (byte)i).ToArray(), "Cp1252");
        private readonly BaseFont mStandardFont;
        private readonly float mDefaultWidth;

        public ParserFont(PdfDictionary font)
        {
            if (PdfName.Type0.Equals(font.GetAsName(PdfName.Subtype)))
            {
                CodeLength = 2;
                PdfDictionary cidFont = font.GetAsArray(PdfName.Descendantfonts).GetAsDict(0);
                mDefaultWidth = cidFont.GetAsNumber(PdfName.Dw)?.FloatValue ?? 1000;
                PdfArray w = cidFont.GetAsArray(PdfName.W);
                // Entries are "first [w1 w2 ...]" or "first last w".
                for (int i = 0; w != null && i + 1 < w.Size; i += 2)
                {
                    int first = w.GetAsNumber(i).IntValue;
                    PdfArray list = w.GetAsArray(i + 1);
                    if (list != null)
                        for (int k = 0; k < list.Size; k++)
                            mWidths[first + k] = list.GetAsNumber(k).FloatValue;
                    else
                        for (int code = first, last = w.GetAsNumber(++i).IntValue; code <= last; code++)
                            mWidths[code] = w.GetAsNumber(i + 1).FloatValue;
                }
            }
            else
            {
                // WinAnsi serves for the base encodings of Latin text; /Differences names the others.
                char[] encoding = mEncoding.ToCharArray();
                PdfArray differences = font.GetAsDict(PdfName.Encoding)?.GetAsArray(PdfName.Differences);
                for (int i = 0, code = 0; differences != null && i < differences.Size; i++)
                    if (differences[i] is PdfNumber number)
                        code = number.IntValue;
                    else
                    {
                        int[] unicode = GlyphList.NameToUnicode(PdfName.DecodeName(differences[i].ToString()));
                        if (unicode != null && code < 256)
                            encoding[code] = (char)unicode[0];
                        code++;
                    }
                mEncoding = new string(encoding);
                int firstChar = font.GetAsNumber(PdfName.Firstchar)?.IntValue ?? 0;
                PdfArray widths = font.GetAsArray(PdfName.Widths);
                for (int k = 0; widths != null && k < widths.Size; k++)
                    mWidths[firstChar + k] = widths.GetAsNumber(k).FloatValue;
                mDefaultWidth = font.GetAsDict(PdfName.Fontdescriptor)?.GetAsNumber(new PdfName("MissingWidth"))?.FloatValue ?? 0;
                // The standard 14 fonts may come without /Widths: the package knows their metrics.
                PdfName baseFont = font.GetAsName(PdfName.Basefont);
                if (widths == null && baseFont != null)
                    mStandardFont = BaseFont.CreateFont(PdfName.DecodeName(baseFont.ToString()), BaseFont.WINANSI, false,
                        false, null, null, true);
            }
            if (PdfReader.GetPdfObject(font.Get(PdfName.Tounicode)) is PrStream cmap)
                ReadToUnicode(PdfReader.GetStreamBytes(cmap));
        }

        public string Decode(int code)
        {
            if (mToUnicode.TryGetValue(code, out string text))
                return text;
            return CodeLength == 1 ? mEncoding[code].ToString() : ((char)code).ToString();
        }

        public float GetWidth(int code)
        {
            if (mWidths.TryGetValue(code, out float width))
                return width;
            return mStandardFont != null ? mStandardFont.GetWidth(mEncoding[code]) : mDefaultWidth;
        }

        /// <summary>
        /// Reads the bfchar and bfrange sections of a ToUnicode CMap.
        /// </summary>
        private void ReadToUnicode(byte[] cmap)
        {
            PdfContentParser parser = new PdfContentParser(new PrTokeniser(cmap));
            List<PdfObject> ops = new List<PdfObject>();
            while (parser.Parse(ops).Count > 0)
            {
                string op = ops[ops.Count - 1].ToString();
                int step = op == "endbfchar" ? 2 : op == "endbfrange" ? 3 : 0;
                for (int i = 0; step > 0 && i + step < ops.Count; i += step)
                {
                    int first = Code(ops[i]), last = step == 2 ? first : Code(ops[i + 1]);
                    PdfObject dst = ops[i + step - 1];
                    for (int code = first; code <= last; code++)
                        mToUnicode[code] = dst is PdfArray list
                            ? Unicode(list.GetAsString(code - first).GetBytes(), 0)
                            : Unicode(((PdfString)dst).GetBytes(), code - first);
                }
            }
        }

        private static int Code(PdfObject str)
        {
            int code = 0;
            foreach (byte b in ((PdfString)str).GetBytes())
                code = code << 8 | b;
            return code;
        }

        /// <summary>
        /// UTF-16BE bytes read as text after adding a count to their last bytes (bfrange steps).
        /// </summary>
        private static string Unicode(byte[] utf16, int add)
        {
            byte[] b = (byte[])utf16.Clone();
            for (int i = b.Length - 1; add > 0 && i >= 0; i--, add >>= 8)
            {
                add += b[i];
                b[i] = (byte)add;
            }
            return Encoding.BigEndianUnicode.GetString(b);
        }
    }
}
