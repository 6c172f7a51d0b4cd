/*
 * Runs the seal control against a separate seal server process on a loopback port, which
 * SealServerFixture starts once for the test class and kills in Dispose. The fixture writes the
 * server's data file and seal picture into a fresh temporary folder. It also makes a small PDF and
 * a certificate whose serial matches seal S001, then waits for the server's first output line
 * before any test connects. Each test takes its own PdfSealInterface from Client, which only sets
 * the server address. The Collection attribute puts these tests with PdfSealTests, so xUnit does
 * not run the two classes in parallel.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using iTextSharp.text.pdf;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using PdfSealCtrl;
using Xunit;

namespace CAHelper.Tests.PdfSealServer
{
    /// <summary>
    /// The seal server stand-in (SealServer.exe beside the tests) on a free loopback port, with a
    /// data file of two seals: S001 for the certificate Cert (serial 1A2B3C), S002 expired.
    /// </summary>
    public class SealServerFixture : IDisposable
    {
        /// <summary>
        /// A new folder per fixture, deleted with all its content in Dispose.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "sealsrv-" + Guid.NewGuid().ToString("N"));
        public readonly uint Port;
        public readonly string Cert, Pdf;
        readonly Process mServer;

        public SealServerFixture()
        {
            Directory.CreateDirectory(Dir);
            // A blank 40 by 30 picture; the seal image fetched back from the server is expected to
            // have exactly this size.
            using (var bmp = new Bitmap(40, 30))
                bmp.Save(Path.Combine(Dir, "seal.png"), System.Drawing.Imaging.ImageFormat.Png);
            // S001 is bound to serial 1A2B3C with a validity far ahead, S002 to another serial
            // with a validity that has already ended.
            File.WriteAllText(Path.Combine(Dir, "data.json"), @"{""seals"":[
 {""id"":""S001"",""name"":""测试章"",""certSN"":""1A2B3C"",""img"":""seal.png"",""begin"":""2020-01-01"",""end"":""2099-01-01""},
 {""id"":""S002"",""name"":""过期章"",""certSN"":""99"",""img"":""seal.png"",""begin"":""2020-01-01"",""end"":""2021-01-01""}]}");
            // Cert carries serial 1A2B3C, the serial S001 lists.
            Cert = MakeCert("1A2B3C");
            Pdf = Path.Combine(Dir, "in.pdf");
            // A one-paragraph PDF that the session tests register as their document.
            var doc = new iTextSharp.text.Document();
            PdfWriter.GetInstance(doc, new FileStream(Pdf, FileMode.Create));
            doc.Open();
            doc.Add(new iTextSharp.text.Paragraph("contract"));
            doc.Close();

            Port = FreePort();
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SealServer.exe");
            // Runs the server under mono with the data file and port as arguments; standard output
            // is redirected so the fixture can tell when the server is up.
            mServer = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" \"{Path.Combine(Dir, "data.json")}\" {Port}")
                { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocking on this first line keeps the tests from connecting before the server
            // listens.
            mServer.StandardOutput.ReadLine();   // "SealServer http://127.0.0.1:port/" once it listens
            // The rest of the output is drained in the background so the redirected pipe cannot
            // fill up and stall the server.
            mServer.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
        }

        /// <summary>
        /// A self-signed certificate (Base64 DER) with the serial number sn (hex).
        /// </summary>
        public static string MakeCert(string sn)
        {
            var gen = new RsaKeyPairGenerator();
            gen.Init(new KeyGenerationParameters(new SecureRandom(), 1024));
            AsymmetricCipherKeyPair keys = gen.GenerateKeyPair();
            var certGen = new X509V3CertificateGenerator();
            // The serial is parsed as hexadecimal, so "1A2B3C" and "77" become those hex numbers.
            certGen.SetSerialNumber(new BigInteger(sn, 16));
            certGen.SetIssuerDN(new X509Name("CN=Tester"));
            certGen.SetSubjectDN(new X509Name("CN=Tester"));
            // Valid from a day ago to a year ahead, so the certificate's own dates are current
            // while the tests run.
            certGen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            certGen.SetNotAfter(DateTime.UtcNow.AddYears(1));
            certGen.SetPublicKey(keys.Public);
            // Returned as Base64 of the DER encoding, the form the control takes for certificates.
            return Convert.ToBase64String(certGen.Generate(new Asn1SignatureFactory("SHA256WithRSA", keys.Private)).GetEncoded());
        }

        public static uint FreePort()
        {
            // Binding to port 0 lets the system pick an unused loopback port; the listener stops
            // at once so the number can go to the server, or be left with nothing listening in
            // ServerDown_ConnectError.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = (uint)((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public PdfSealInterface Client()
        {
            var c = new PdfSealInterface();
            c.Infosec_SetServerIPAddr("127.0.0.1", Port);
            return c;
        }

        public void Dispose()
        {
            // The server is killed before its folder, which holds its data file, is deleted.
            mServer.Kill();
            Directory.Delete(Dir, true);
        }
    }

    [Collection("PdfSealCtrl")]
    public class SealServerTests : IClassFixture<SealServerFixture>
    {
        readonly SealServerFixture F;
        public SealServerTests(SealServerFixture f) { F = f; }

        // Global.ERR_…
        const uint ERR_SEAL_INDEX_INVALID = 0x60001005, ERR_SEAL_NOTLAST = 0x60001006, ERR_SEAL_ISEMPTY = 0x60001008,
            ERR_ARGUMENTS_BAD = 0x6000100B, ERR_SIGNINFO_INVALID = 0x6000100F, ERR_SEAL_INVALID = 0x60001011,
            ERR_SIGNTIME_OVERRANGE = 0x60001013, ERR_STREAM_OPEN = 0x60001016, ERR_BASE64DATA_INVALID = 0x60001019,
            ERR_TIMESTAMP_CONNECT = 0x6000101B;

        [Fact]
        public void SealOfCertificate_PictureDecodes()
        {
            var c = F.Client();
            int iRet = -1;
            // The seal is looked up by certificate, and iRet is set to 0 when S001 is found.
            string seal = c.Infosec_GetSealFromSvr(F.Cert, ref iRet);
            Assert.Equal(0, iRet);
            // The seal's picture comes back as Base64 and must decode to the fixture's 40 by 30
            // bitmap.
            string img = c.Infosec_GetPicFromSeal(seal, ref iRet);
            Assert.Equal(0, iRet);
            using (var bmp = new Bitmap(new MemoryStream(Convert.FromBase64String(img))))
                Assert.Equal(new Size(40, 30), bmp.Size);

            c.Infosec_GetPicFromSeal("not base64!", ref iRet);
            // The constants are uint and are cast to match the int ref result.
            Assert.Equal((int)ERR_BASE64DATA_INVALID, iRet);
        }

        [Fact]
        public void ServerSession_TwoClients()
        {
            var c1 = F.Client();
            uint r = 1, count = 0;
            ulong perm = 0;
            Assert.Equal(0u, c1.Infosec_RegisterCSign(F.Pdf, "s1", 0, "110101", "1,300,300", "", 60, "", ""));
            // The server hands back exactly the bytes of the registered PDF.
            var pdf = Convert.FromBase64String(c1.Infosec_GetPdfDataFromServer("s1", ref r));
            Assert.Equal(File.ReadAllBytes(F.Pdf), pdf);
            // Permission index 0 comes back both as the ulong ref and as its decimal string, which
            // SignByServer later takes.
            string strPerm = c1.Infosec_GetPermissionIDFromServer("s1", 0, ref perm, ref r);
            Assert.Equal(perm.ToString(), strPerm);
            // Obtained for serial 1A2B3C and passed later to SaveDiffDataToServer with this
            // client's revision.
            string inc = c1.Infosec_GetIncreaseDataID("s1", "1A2B3C", ref r);
            // client 1 seals its copy and saves the seal's revision
            string local = Path.Combine(F.Dir, "c1.pdf"), sealed1 = Path.Combine(F.Dir, "c1-sealed.pdf");
            File.WriteAllBytes(local, pdf);
            Assert.True(c1.Infosec_OpenPDF(local));
            Assert.Equal(0, c1.Infosec_SignSeal(sealed1, F.Cert, 1, 100, 100, Path.Combine(F.Dir, "seal.png"), 1, 0, 8192));
            c1.Infosec_OpenPDF(sealed1);
            // The diff of the new signature field is client 1's revision, saved on the server
            // below under the increase ID and seal S001.
            string diff = c1.Infosec_GetDiffData(c1.Infosec_GetSignFieldName(0), ref r);
            c1.Infosec_ClosePDF();
            Assert.Equal(0u, c1.Infosec_SaveDiffDataToServer("s1", inc, diff, "S001"));
            // the server seals the latest revision with S001
            Assert.Equal(0u, c1.Infosec_SignByServer("s1", strPerm, "S001"));
            // Releasing with the same ulong ends this client's hold on the session.
            Assert.Equal(0u, c1.Infosec_ReleasePermission("s1", perm));

            var c2 = F.Client();
            // A second client gets the revision at index 0, identical to the one client 1 saved,
            // and a count of 2 once the server's seal is added.
            Assert.Equal(diff, c2.Infosec_GetPdfDiffDataFromServer("s1", 0, ref count, ref r));
            Assert.Equal(2u, count);
            // GetSignerInfo's JSON goes into GetIncreaseID, whose entry 0 is the ID client 1 used.
            Assert.Equal(inc, c2.Infosec_GetIncreaseID(c2.Infosec_GetSignerInfo("S001", "s1", ref r), 0, ref r));
            string result = Path.Combine(F.Dir, "result.pdf");
            File.WriteAllBytes(result, Convert.FromBase64String(c2.Infosec_GetSignedPdfFromServer("s1", ref r)));
            Assert.True(c2.Infosec_OpenPDF(result));
            // The final PDF holds client 1's seal and the server's, the second signed by
            // SealServer.
            Assert.Equal(2, c2.Infosec_GetSealCount());
            Assert.Equal("SealServer", c2.Infosec_GetSigner(c2.Infosec_GetSignFieldName(1)));
            c2.Infosec_ClosePDF();
        }

        [Fact]
        public void SealErrors()
        {
            var c = F.Client();
            int iRet = 0;
            uint r = 0;
            // A certificate with serial 77 matches no seal in the data file, giving
            // ERR_SEAL_ISEMPTY.
            c.Infosec_GetSealFromSvr(SealServerFixture.MakeCert("77"), ref iRet);
            Assert.Equal((int)ERR_SEAL_ISEMPTY, iRet);
            Assert.Equal(0u, c.Infosec_RegisterCSign(F.Pdf, "old", 0, "", "1,100,100", "", 60, "", ""));
            ulong perm = 0;
            string strPerm = c.Infosec_GetPermissionIDFromServer("old", 0, ref perm, ref r);
            // S002's validity ended before now, so server signing is refused with
            // ERR_SIGNTIME_OVERRANGE.
            Assert.Equal(ERR_SIGNTIME_OVERRANGE, c.Infosec_SignByServer("old", strPerm, "S002"));
            // A seal id absent from the data file gives ERR_SEAL_INVALID.
            Assert.Equal(ERR_SEAL_INVALID, c.Infosec_SignByServer("old", strPerm, "S404"));
        }

        [Fact]
        public void SessionErrors()
        {
            var c = F.Client();
            uint r = 0, count = 0;
            ulong perm = 0, perm2 = 0;
            c.Infosec_GetPdfDataFromServer("nosuch", ref r);
            // An unregistered session id gives ERR_SIGNINFO_INVALID.
            Assert.Equal(ERR_SIGNINFO_INVALID, r);
            // A missing file is refused with ERR_STREAM_OPEN, and the same session id can still be
            // registered with the real file afterwards.
            Assert.Equal(ERR_STREAM_OPEN, c.Infosec_RegisterCSign(F.Pdf + ".none", "e1", 0, "", "1,1,1", "", 60, "", ""));
            Assert.Equal(0u, c.Infosec_RegisterCSign(F.Pdf, "e1", 0, "", "1,1,1", "", 60, "", ""));
            c.Infosec_GetPdfDiffDataFromServer("e1", 0, ref count, ref r);
            // No revision has been saved yet, so index 0 has no diff data.
            Assert.Equal(ERR_SEAL_INDEX_INVALID, r);
            c.Infosec_GetPermissionIDFromServer("e1", 1, ref perm, ref r);
            // Asking for permission at index 1 gives ERR_SEAL_NOTLAST, while index 0 succeeds.
            Assert.Equal(ERR_SEAL_NOTLAST, r);
            c.Infosec_GetPermissionIDFromServer("e1", 0, ref perm, ref r);
            Assert.Equal(0u, r);
            F.Client().Infosec_GetPermissionIDFromServer("e1", 0, ref perm2, ref r);
            // While c holds the permission, another client asking for the same index gets
            // ERR_SEAL_INDEX_INVALID.
            Assert.Equal(ERR_SEAL_INDEX_INVALID, r);
            // Release takes only the exact permission value, so perm + 1 is refused.
            Assert.Equal(ERR_ARGUMENTS_BAD, c.Infosec_ReleasePermission("e1", perm + 1));
            // An increase ID the server never issued is refused with ERR_ARGUMENTS_BAD.
            Assert.Equal(ERR_ARGUMENTS_BAD, c.Infosec_SaveDiffDataToServer("e1", "e1-9", "", ""));
            Assert.Equal(0u, c.Infosec_ReleasePermission("e1", perm));
            // After the proper release another client can take the permission.
            F.Client().Infosec_GetPermissionIDFromServer("e1", 0, ref perm2, ref r);
            Assert.Equal(0u, r);
            // With an empty increaseIDs array, index 0 is out of range.
            c.Infosec_GetIncreaseID("{\"increaseIDs\":[]}", 0, ref r);
            Assert.Equal(ERR_SEAL_INDEX_INVALID, r);
        }

        [Fact]
        public void ServerDown_ConnectError()
        {
            var c = new PdfSealInterface();
            // A fresh free port with nothing listening, so every server call fails to connect.
            c.Infosec_SetServerIPAddr("127.0.0.1", SealServerFixture.FreePort());
            int iRet = 0;
            uint r = 0;
            c.Infosec_GetSealFromSvr(F.Cert, ref iRet);
            // The connection failure shows up as ERR_TIMESTAMP_CONNECT in both the int and uint
            // result forms.
            Assert.Equal((int)ERR_TIMESTAMP_CONNECT, iRet);
            c.Infosec_GetPdfDataFromServer("s1", ref r);
            Assert.Equal(ERR_TIMESTAMP_CONNECT, r);
            // GetErrCode gives the message text for that code.
            Assert.Equal("电子盖章服务器无法连接", c.Infosec_GetErrCode(r));
        }
    }
}
