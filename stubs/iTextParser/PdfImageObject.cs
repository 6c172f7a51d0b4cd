// Stand-in for iTextSharp 5's PdfImageObject (iTextSharp.text.pdf.parser), which the served package
// iTextSharp.LGPLv2.Core (a port of iTextSharp 4.1.6) lacks: an image XObject as a JPEG, JPEG 2000 or PNG file.
using System;
using System.IO;
using System.util.zlib;

namespace iTextSharp.text.pdf.parser
{
    public class PdfImageObject
    {
        private readonly byte[] mImageBytes;

        public PdfImageObject(PrStream stream)
        {
            PdfObject filter = PdfReader.GetPdfObject(stream.Get(PdfName.Filter));
            if (filter is PdfArray filters && filters.Size == 1)
                filter = filters.GetAsName(0);
            if (PdfName.Dctdecode.Equals(filter) || PdfName.Jpxdecode.Equals(filter))
            {
                mImageBytes = PdfReader.GetStreamBytesRaw(stream);
                return;
            }
            int width = stream.GetAsNumber(PdfName.Width).IntValue, height = stream.GetAsNumber(PdfName.Height).IntValue;
            int bpc = stream.GetAsNumber(PdfName.Bitspercomponent)?.IntValue ?? 1;
            PdfObject colorSpace = PdfReader.GetPdfObject(stream.Get(PdfName.Colorspace));
            PdfArray array = colorSpace as PdfArray;
            PdfObject family = array != null ? array.GetAsName(0) : colorSpace;
            int components = PdfName.Devicergb.Equals(family) ? 3 : PdfName.Devicecmyk.Equals(family) ? 4
                : PdfName.Iccbased.Equals(family) ? array.GetAsStream(1).GetAsNumber(PdfName.N).IntValue : 1;
            // In this stub CMYK data not stored as JPEG or JPEG 2000 throws, unlike iTextSharp 5,
            // which writes it out as a TIFF file.
            if (components == 4)
                throw new NotSupportedException("CMYK image");
            byte[] palette = null;
            if (PdfName.Indexed.Equals(family))
            {
                PdfObject lookup = PdfReader.GetPdfObject(array[3]);
                palette = lookup is PrStream lookupStream ? PdfReader.GetStreamBytes(lookupStream) : lookup.GetBytes();
            }

            // PNG: colour type 0 gray, 2 RGB, 3 palette; each row starts with filter 0.
            byte[] data = PdfReader.GetStreamBytes(stream);
            int row = (width * components * bpc + 7) / 8;
            MemoryStream idat = new MemoryStream();
            ZDeflaterOutputStream zip = new ZDeflaterOutputStream(idat);
            for (int y = 0; y < height; y++)
            {
                zip.WriteByte(0);
                zip.Write(data, y * row, row);
            }
            zip.Close();
            MemoryStream png = new MemoryStream(), header = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            header.Write(BigEndian((uint)width), 0, 4);
            header.Write(BigEndian((uint)height), 0, 4);
            header.Write(new byte[] { (byte)bpc, (byte)(palette != null ? 3 : components == 3 ? 2 : 0), 0, 0, 0 }, 0, 5);
            WriteChunk(png, "IHDR", header.ToArray());
            if (palette != null)
                WriteChunk(png, "PLTE", palette);
            WriteChunk(png, "IDAT", idat.ToArray());
            WriteChunk(png, "IEND", new byte[0]);
            mImageBytes = png.ToArray();
        }

        /// <summary>
        /// The image as a file: JPEG or JPEG 2000 as stored, else PNG (a soft mask is left aside).
        /// </summary>
        public byte[] GetImageAsBytes()
        {
            return mImageBytes;
        }

        private static void WriteChunk(Stream png, string type, byte[] data)
        {
            byte[] body = new byte[4 + data.Length];
            for (int i = 0; i < 4; i++)
                body[i] = (byte)type[i];
            data.CopyTo(body, 4);
            uint crc = 0xFFFFFFFF;
            foreach (byte b in body)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                    crc = (crc >> 1) ^ (0xEDB88320 & (0 - (crc & 1)));
            }
            png.Write(BigEndian((uint)data.Length), 0, 4);
            png.Write(body, 0, body.Length);
            png.Write(BigEndian(~crc), 0, 4);
        }

        private static byte[] BigEndian(uint v)
        {
            return new byte[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
        }
    }
}
