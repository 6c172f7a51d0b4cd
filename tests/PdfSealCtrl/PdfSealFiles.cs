using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;

namespace CAHelper.Tests.PdfSealCtrl
{
    /// <summary>
    /// Test input made at run time: a two-page PDF with text and bookmarks, a seal PNG and
    /// certificates (valid and expired), in a fresh folder.
    /// </summary>
    public class PdfSealFiles : IDisposable
    {
        /// <summary>
        /// A fresh folder for each fixture keeps parallel or repeated runs apart; Dispose deletes
        /// it with everything the tests wrote into it.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "pdfseal_" + Guid.NewGuid().ToString("N"));
        public string Pdf => Path.Combine(Dir, "doc.pdf");
        public string Seal => Path.Combine(Dir, "seal.png");
        /// <summary>
        /// Read from disk on every call, so it always reflects the file as it is now.
        /// </summary>
        public string SealBase64 => Convert.ToBase64String(File.ReadAllBytes(Seal));
        public readonly string Cert, ExpiredCert;

        public PdfSealFiles()
        {
            Directory.CreateDirectory(Dir);
            using (FileStream fs = new FileStream(Pdf, FileMode.Create))
            {
                Document doc = new Document(PageSize.A4);
                PdfWriter writer = PdfWriter.GetInstance(doc, fs);
                doc.Open();
                PdfContentByte cb = writer.DirectContent;
                PdfOutline root = cb.RootOutline;
                BaseFont bf = BaseFont.CreateFont(BaseFont.HELVETICA, BaseFont.WINANSI, false);
                // Reassigning root nests each chapter under the one before: Chapter2 is a child of
                // Chapter1, not of the outline root.
                for (int page = 1; page <= 2; page++)
                {
                    if (page > 1) doc.NewPage();
                    cb.BeginText();
                    cb.SetFontAndSize(bf, 12);
                    cb.ShowTextAligned(Element.ALIGN_LEFT, page == 1 ? "Contract text" : "Kindly sign here: KEYWORD", 100, 700, 0);
                    cb.EndText();
                    // The top is 720 - page: Chapter1 points at (72, 719) and Chapter2 at (72,
                    // 718), as Bookmarks_FindAndAddUnderRoot expects.
                    root = new PdfOutline(root, new PdfDestination(PdfDestination.XYZ, 72, 720 - page, 0), "Chapter" + page);
                }
                // /XYZ null null 0: keeps the position
                new PdfOutline(cb.RootOutline, new PdfDestination(PdfDestination.XYZ, -1, -1, 0), "KeepPosition");
                doc.Close();
            }
            // The 60x40 size comes back as the seal's width and height in
            // SignSeal_WritesSignedFileWithSealAtPlace.
            using (Bitmap bmp = new Bitmap(60, 40))
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(System.Drawing.Color.White);
                g.DrawEllipse(Pens.Red, 2, 2, 56, 36);
                bmp.Save(Seal, ImageFormat.Png);
            }
            // Valid from a day back, so a small clock difference cannot make it not yet valid. The
            // expired one ended a year ago.
            Cert = MakeCert(DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddYears(1));
            ExpiredCert = MakeCert(DateTime.UtcNow.AddYears(-2), DateTime.UtcNow.AddYears(-1));
        }

        /// <summary>
        /// A self-signed RSA certificate for "CN=Test Signer", Base64 DER as the page passes it.
        /// </summary>
        public static string MakeCert(DateTime from, DateTime to)
        {
            RsaKeyPairGenerator gen = new RsaKeyPairGenerator();
            gen.Init(new Org.BouncyCastle.Crypto.KeyGenerationParameters(new SecureRandom(), 1024));
            var keys = gen.GenerateKeyPair();
            X509V3CertificateGenerator cg = new X509V3CertificateGenerator();
            cg.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            cg.SetIssuerDN(new X509Name("CN=Test Signer"));
            cg.SetSubjectDN(new X509Name("CN=Test Signer"));
            cg.SetNotBefore(from);
            cg.SetNotAfter(to);
            cg.SetPublicKey(keys.Public);
            return Convert.ToBase64String(cg.Generate(new Asn1SignatureFactory("SHA256WithRSA", keys.Private)).GetEncoded());
        }

        public string Copy(string name)
        {
            string path = Path.Combine(Dir, name);
            // Overwrites any earlier copy. Each test edits its own copy, so doc.pdf stays as
            // created.
            File.Copy(Pdf, path, true);
            return path;
        }

        public string Path2(string name) => Path.Combine(Dir, name);

        public void Dispose() => Directory.Delete(Dir, true);
    }

    /// <summary>
    /// Classes in this collection share one PdfSealFiles and never run at the same time.
    /// </summary>
    [CollectionDefinition("PdfSealCtrl", DisableParallelization = true)]
    public class PdfSealCollection : ICollectionFixture<PdfSealFiles> { }
}
