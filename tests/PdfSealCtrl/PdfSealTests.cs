/*
 * Drives the seal control through a fresh PdfSealInterface for each fact, since xUnit builds a new
 * PdfSealTests per test and Dispose closes whatever PDF was left open. Most tests first sign a
 * fixture document through the Sign helper. They then reopen the output with Infosec_OpenPDF and
 * read it back through the query calls, which work on the currently opened document and answer
 * NOOPENED without one. Some results are also checked directly on the written file with
 * iTextSharp's PdfReader. Return values are compared against the error constants below, with 0
 * meaning success.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using iTextSharp.text.pdf;
using Newtonsoft.Json.Linq;
using PdfSealCtrl;
using Xunit;

namespace CAHelper.Tests.PdfSealCtrl
{
    /// <summary>
    /// PdfSealCtrl's document jobs, called through PdfSealInterface as the host page calls them.
    /// </summary>
    [Collection("PdfSealCtrl")]
    public class PdfSealTests : IDisposable
    {
        // Global.ERR_… codes
        const int ISENCRYPTED = 0x60001001, IMAGE_DATA = 0x60001002, NOOPENED = 0x60001003, FIELD_NOEXIST = 0x60001004,
            SEAL_NOTLAST = 0x60001006, PAGE_NOTENOUGH = 0x6000100C, EDGESEAL_REVOKE = 0x6000100E, KEYWORD_NOTEXIST = 0x60001010,
            SEAL_INVALID = 0x60001011, TEXTWATER_FONTSIZE = 0x60001014, STREAM_OPEN = 0x60001016, BASE64_INVALID = 0x60001019,
            CERTTIME_OVERRANGE = 0x6000101A, SIGNCERT_NOTEXIST = 0x6000101C, BOOKMARK_NOTEXIST = 0x6000101D;

        /// <summary>
        /// Supplies the fixture document, seal, certificates and output names; tests that change a
        /// document in place work on a Copy of it.
        /// </summary>
        readonly PdfSealFiles f;
        readonly PdfSealInterface ctrl = new PdfSealInterface();

        public PdfSealTests(PdfSealFiles files)
        {
            f = files;
        }

        public void Dispose()
        {
            // Runs after every fact, so a test that fails midway still leaves no document opened
            // in the control.
            ctrl.Infosec_ClosePDF();
        }

        /// <summary>
        /// Opens doc (or the given file) and signs it with the seal into out; returns the code.
        /// </summary>
        int Sign(string input, string output, int isRsa = 1, bool pkcs7 = false, int page = 1, string cert = null)
        {
            // Asserting the open here means any nonzero code the helper returns comes from the
            // signing call, not from opening the input.
            Assert.True(ctrl.Infosec_OpenPDF(input));
            // Both paths sign at x 200, y 300 on the given page, which the first test reads back
            // as left 200 and bottom 300; a null cert falls back to the fixture certificate, while
            // an empty string is passed through unchanged.
            return pkcs7 ? ctrl.Infosec_SignPkcs7(output, cert ?? f.Cert, page, 200, 300, f.Seal, isRsa, 0, 8192)
                : ctrl.Infosec_SignSeal(output, cert ?? f.Cert, page, 200, 300, f.Seal, isRsa, 0, 8192);
        }

        [Fact]
        public void SignSeal_WritesSignedFileWithSealAtPlace()
        {
            string signed = f.Path2("signed.pdf");
            Assert.Equal(0, Sign(f.Pdf, signed));
            // Signing writes a new file, so the control must be pointed at that output before its
            // field can be inspected.
            Assert.True(ctrl.Infosec_OpenPDF(signed));
            Assert.Equal(1, ctrl.Infosec_GetSealCount());
            string name = ctrl.Infosec_GetSignFieldName(0);
            int page = 0;
            float bottom = 0, left = 0, width = 0, height = 0;
            // The position call returns 0 as a uint and fills the five values through ref; the 60
            // by 40 size is what the test expects for the fixture seal.
            Assert.Equal(0u, ctrl.Infosec_GetSealPostion(name, ref page, ref bottom, ref left, ref width, ref height));
            Assert.Equal(new float[] { 1, 300, 200, 60, 40 }, new[] { page, bottom, left, width, height });
            Assert.Equal(0, ctrl.Infosec_VerifySign(name, false));
            Assert.Equal(0, ctrl.Infosec_GetSignType(name));
            Assert.Equal("Test Signer", ctrl.Infosec_GetSigner(name));
            // Only closeness to the current time is checked, with a five-minute margin.
            Assert.True(DateTime.Now - DateTime.Parse(ctrl.Infosec_GetSignTime(name)) < TimeSpan.FromMinutes(5));
            Assert.Equal(f.Cert, ctrl.Infosec_GetSignCert(name));
            // iTextSharp confirms independently that the signature's byte range reaches the end of
            // the file.
            Assert.True(new PdfReader(signed).AcroFields.SignatureCoversWholeDocument(name));
        }

        [Fact]
        public void SignTypes_Sm2AndPkcs7_AreRecordedAndVerify()
        {
            // Chains two signatures: an SM2 seal (isRsa 0) on the plain document, then a PKCS#7
            // signature on top, so p7.pdf holds both fields in signing order.
            Assert.Equal(0, Sign(f.Pdf, f.Path2("sm2.pdf"), isRsa: 0));
            Assert.Equal(0, Sign(f.Path2("sm2.pdf"), f.Path2("p7.pdf"), pkcs7: true));
            Assert.True(ctrl.Infosec_OpenPDF(f.Path2("p7.pdf")));
            string[] names = { ctrl.Infosec_GetSignFieldName(0), ctrl.Infosec_GetSignFieldName(1) };
            // Field 0 is the SM2 seal with type 1 and field 1 the PKCS#7 signature with type 2; an
            // RSA seal reports 0 and an edge seal 3 elsewhere in this class.
            Assert.Equal(new[] { 1, 2 }, names.Select(ctrl.Infosec_GetSignType));
            // The earlier field still verifies after a later signature was added.
            Assert.All(names, n => Assert.Equal(0, ctrl.Infosec_VerifySign(n, false)));
        }

        [Fact]
        public void Sign_Errors()
        {
            // Nothing has been opened in this instance yet, so signing answers NOOPENED.
            Assert.Equal(NOOPENED, ctrl.Infosec_SignSeal(f.Path2("x.pdf"), f.Cert, 1, 0, 0, f.Seal, 1, 0, 8192));
            Assert.Equal(PAGE_NOTENOUGH, Sign(f.Pdf, f.Path2("x.pdf"), page: 3));
            // An expired certificate gives CERTTIME_OVERRANGE, and an empty one, which Sign does
            // not replace, gives SIGNCERT_NOTEXIST.
            Assert.Equal(CERTTIME_OVERRANGE, Sign(f.Pdf, f.Path2("x.pdf"), cert: f.ExpiredCert));
            Assert.Equal(SIGNCERT_NOTEXIST, Sign(f.Pdf, f.Path2("x.pdf"), cert: ""));
            // GetErrCode maps a code to its message text.
            Assert.Equal("签名证书不存在", ctrl.Infosec_GetErrCode(SIGNCERT_NOTEXIST));
            // Passing the PDF path where the seal image belongs yields IMAGE_DATA; the document
            // opened by the previous Sign call is still open here.
            Assert.Equal(IMAGE_DATA, ctrl.Infosec_SignSeal(f.Path2("x.pdf"), f.Cert, 1, 0, 0, f.Pdf, 1, 0, 8192));
            // None of the failed calls leaves an output file behind.
            Assert.False(File.Exists(f.Path2("x.pdf")));
        }

        [Fact]
        public void Field_Errors_NoPdfOrUnknownName()
        {
            int page = 0;
            float x = 0;
            Assert.Equal(NOOPENED, ctrl.Infosec_GetSealCount());
            Assert.Equal(NOOPENED, ctrl.Infosec_VerifySign("Signature1", false));
            Assert.True(ctrl.Infosec_OpenPDF(f.Pdf));
            // The position call returns a uint, so the int constant is cast; one float serves all
            // four ref outputs because only the code matters.
            Assert.Equal((uint)FIELD_NOEXIST, ctrl.Infosec_GetSealPostion("nope", ref page, ref x, ref x, ref x, ref x));
            Assert.Equal(FIELD_NOEXIST, ctrl.Infosec_GetSignType("nope"));
            Assert.Equal(FIELD_NOEXIST, ctrl.Infosec_VerifySign("nope", false));
            // Opening a missing file returns false rather than an error code.
            Assert.False(ctrl.Infosec_OpenPDF(f.Path2("missing.pdf")));
        }

        [Fact]
        public void Verify_ChangedDocument_IsInvalid()
        {
            Assert.Equal(0, Sign(f.Pdf, f.Path2("tampered.pdf")));
            byte[] data = File.ReadAllBytes(f.Path2("tampered.pdf"));
            data[7] = (byte)'7';    // %PDF-1.4 -> %PDF-1.7, inside the signed range
            File.WriteAllBytes(f.Path2("tampered.pdf"), data);
            Assert.True(ctrl.Infosec_OpenPDF(f.Path2("tampered.pdf")));
            // With the header byte changed, verification reports SEAL_INVALID instead of 0.
            Assert.Equal(SEAL_INVALID, ctrl.Infosec_VerifySign(ctrl.Infosec_GetSignFieldName(0), false));
        }

        [Fact]
        public void DiffDataAndRevoke_LastSealOnly()
        {
            Assert.Equal(0, Sign(f.Pdf, f.Path2("one.pdf")));
            // two.pdf is one.pdf plus a second seal, so one.pdf is exactly the revision before the
            // second signature.
            Assert.Equal(0, Sign(f.Path2("one.pdf"), f.Path2("two.pdf")));
            Assert.True(ctrl.Infosec_OpenPDF(f.Path2("two.pdf")));
            string first = ctrl.Infosec_GetSignFieldName(0), second = ctrl.Infosec_GetSignFieldName(1);
            // ret starts nonzero so the check below shows the call wrote 0.
            uint ret = 1;
            // The diff data of the first field is the Base64 of the file up to that signature,
            // which equals one.pdf byte for byte.
            Assert.Equal(File.ReadAllBytes(f.Path2("one.pdf")), Convert.FromBase64String(ctrl.Infosec_GetDiffData(first, ref ret)));
            Assert.Equal(0u, ret);
            // Only the last signature may be revoked; the earlier one gives SEAL_NOTLAST.
            Assert.Equal(SEAL_NOTLAST, ctrl.Infosec_RevokeSign(f.Path2("two.pdf"), first));
            // Revoking the last one rewrites two.pdf in place back to its prior revision,
            // identical to one.pdf.
            Assert.Equal(0, ctrl.Infosec_RevokeSign(f.Path2("two.pdf"), second));
            Assert.Equal(File.ReadAllBytes(f.Path2("one.pdf")), File.ReadAllBytes(f.Path2("two.pdf")));
            // The field is gone after that, so revoking it again answers FIELD_NOEXIST.
            Assert.Equal(FIELD_NOEXIST, ctrl.Infosec_RevokeSign(f.Path2("two.pdf"), second));
        }

        [Fact]
        public void EdgeSeal_ImageOnEveryPage_SignedAndNotRevocable()
        {
            string doc = f.Copy("edge.pdf");
            // Seal data here is Base64 rather than a file path, and a string that does not decode
            // is refused with BASE64_INVALID.
            Assert.Equal(BASE64_INVALID, ctrl.Infosec_AddEdgeSeal(doc, f.Path2("edge_tmp.pdf"), "not base64!", f.Cert, 1, 0));
            // The edge seal is written into the document in place by way of the temporary path,
            // which no longer exists afterwards.
            Assert.Equal(0, ctrl.Infosec_AddEdgeSeal(doc, f.Path2("edge_tmp.pdf"), f.SealBase64, f.Cert, 1, 0));
            Assert.False(File.Exists(f.Path2("edge_tmp.pdf")));
            PdfReader reader = new PdfReader(doc);
            // An image XObject is painted with the Do operator, so its presence in the content of
            // both pages shows a seal piece landed on each.
            Assert.All(new[] { 1, 2 }, p => Assert.Contains(" Do", Encoding.ASCII.GetString(reader.GetPageContent(p))));
            Assert.True(ctrl.Infosec_OpenPDF(doc));
            // The signature behind the edge seal reports type 3, and revoking it is refused with
            // EDGESEAL_REVOKE even though it is the last one.
            Assert.Equal(3, ctrl.Infosec_GetSignType(ctrl.Infosec_GetSignFieldName(0)));
            Assert.Equal(EDGESEAL_REVOKE, ctrl.Infosec_RevokeSign(doc, ctrl.Infosec_GetSignFieldName(0)));
        }

        [Fact]
        public void Encrypt_ThenSecondEncryptAndSignRefused()
        {
            string doc = f.Copy("crypt.pdf");
            // Encrypts the copy in place, after which iTextSharp reports it as encrypted.
            Assert.Equal(0, ctrl.Infosec_ShedCryptDocument(doc));
            Assert.True(new PdfReader(doc).IsEncrypted());
            Assert.Equal(ISENCRYPTED, ctrl.Infosec_ShedCryptDocument(doc));
            // The encrypted file still opens, as Sign asserts, so the ISENCRYPTED here comes from
            // the signing step.
            Assert.Equal(ISENCRYPTED, Sign(doc, f.Path2("crypt_signed.pdf")));
        }

        [Fact]
        public void Watermarks_TextAndImage()
        {
            string doc = f.Copy("water.pdf");
            Assert.Equal(0, ctrl.Infosec_SetTextWaterMark(doc, "DRAFT", 2, 100, 300, 40, 0xFF0000, 45));
            // DRAFT is looked for in page 2's content read as big-endian UTF-16 with zero
            // characters dropped.
            Assert.Contains(Encoding.BigEndianUnicode.GetString(Encoding.BigEndianUnicode.GetBytes("DRAFT")),
                Encoding.BigEndianUnicode.GetString(new PdfReader(doc).GetPageContent(2)).Replace("\0", ""), StringComparison.Ordinal);
            // The image watermark goes on page 1 and shows up there as a Do operator.
            Assert.Equal(0, ctrl.Infosec_SetImageWaterMark(doc, 1, f.SealBase64, 50, 50));
            Assert.Contains(" Do", Encoding.ASCII.GetString(new PdfReader(doc).GetPageContent(1)));
            // All-zero size and place arguments are refused with TEXTWATER_FONTSIZE.
            Assert.Equal(TEXTWATER_FONTSIZE, ctrl.Infosec_SetTextWaterMark(doc, "DRAFT", 1, 0, 0, 0, 0, 0));
            Assert.Equal(PAGE_NOTENOUGH, ctrl.Infosec_SetImageWaterMark(doc, 3, f.SealBase64, 0, 0));
            // The watermark calls take a path instead of the opened document and report a missing
            // file as STREAM_OPEN.
            Assert.Equal(STREAM_OPEN, ctrl.Infosec_SetImageWaterMark(f.Path2("missing.pdf"), 1, f.SealBase64, 0, 0));
        }

        [Fact]
        public void TextAnnotation_Added()
        {
            string doc = f.Copy("annot.pdf");
            Assert.Equal(0, ctrl.Infosec_AddTextAnnotation(doc, 1, 100, 500, "Approved", "Tester", "SimSun", 12, 1, "#000000", "#FFFF00", 128, true, 3));
            // The annotation is read back as the first entry of page 1's Annots array to check its
            // contents and FreeText subtype.
            PdfDictionary annot = new PdfReader(doc).GetPageN(1).GetAsArray(PdfName.Annots).GetAsDict(0);
            Assert.Equal("Approved", annot.GetAsString(PdfName.Contents).ToUnicodeString());
            Assert.Equal(PdfName.Freetext, annot.GetAsName(PdfName.Subtype));
            // Page 0 is out of range just like a page past the end.
            Assert.Equal(PAGE_NOTENOUGH, ctrl.Infosec_AddTextAnnotation(doc, 0, 1, 1, "x", "", "", 12, 0, "#000000", "#FFFFFF", 255, false, 0));
        }

        [Fact]
        public void Bookmarks_FindAndAddUnderRoot()
        {
            int page = 0;
            float x = 0, y = 0;
            string doc = f.Copy("marks.pdf");
            // Adds Added under the existing Chapter1 entry, pointing at page 2, x 50, y 60.
            Assert.Equal(0, ctrl.Infosec_AddBookmark(doc, "Chapter1", "Added", 2, 50, 60));
            // A parent title that does not exist is refused with BOOKMARK_NOTEXIST, so Added2 is
            // never created, as the later lookup confirms.
            Assert.Equal(BOOKMARK_NOTEXIST, ctrl.Infosec_AddBookmark(doc, "NoRoot", "Added2", 1, 0, 0));
            Assert.True(ctrl.Infosec_OpenPDF(doc));
            Assert.Equal(0, ctrl.Infosec_FindBookmark("Chapter2", ref page, ref x, ref y));
            // Chapter2 comes from the fixture and gives page 2 at 72, 718.
            Assert.Equal(new float[] { 2, 72, 718 }, new[] { page, x, y });
            Assert.Equal(0, ctrl.Infosec_FindBookmark("Added", ref page, ref x, ref y));
            Assert.Equal(new float[] { 2, 50, 60 }, new[] { page, x, y });
            Assert.Equal(BOOKMARK_NOTEXIST, ctrl.Infosec_FindBookmark("Added2", ref page, ref x, ref y));
            Assert.Equal("印章书签不存在", ctrl.Infosec_GetErrCode(BOOKMARK_NOTEXIST));
            Assert.Equal(0, ctrl.Infosec_FindBookmark("KeepPosition", ref page, ref x, ref y));
            // KeepPosition reports its page with both coordinates 0.
            Assert.Equal(new float[] { 2, 0, 0 }, new[] { page, x, y });
        }

        [Fact]
        public void Keyword_FoundAtItsPlace()
        {
            int page = 0, x = 0, y = 0;
            // FindByKeyword works on a path without opening it and reports the place as whole
            // numbers.
            Assert.Equal(0u, ctrl.Infosec_FindByKeyword(f.Pdf, "KEYWORD", ref page, ref x, ref y));
            Assert.Equal(2, page);
            Assert.InRange(x, 150, 260);     // after "Kindly sign here: " (its K too) starting at 100
            Assert.Equal(700, y);
            // the longer keyword's partial match on page 2 is not carried into the next search
            Assert.Equal((uint)KEYWORD_NOTEXIST, ctrl.Infosec_FindByKeyword(f.Pdf, "Kindly sign here: KEYWORDS", ref page, ref x, ref y));
            Assert.Equal((uint)KEYWORD_NOTEXIST, ctrl.Infosec_FindByKeyword(f.Pdf, "absent", ref page, ref x, ref y));
        }

        [Fact]
        public void ObjectSafety_ScriptingHostFindsItAndIsAnswered()
        {
            // the host asks for IID_IObjectSafety, then for IDispatch's options
            Assert.Equal(new Guid("CB5BDC81-93C1-11CF-8F20-00805F2CD064"), typeof(IObjectSafety).GUID);
            // The control object itself implements IObjectSafety, which the implicit conversion
            // shows.
            IObjectSafety safety = ctrl;
            Guid dispatch = new Guid("00020400-0000-0000-C000-000000000046");
            int supported = 0, enabled = 0;
            Assert.Equal(0, safety.GetInterfaceSafetyOptions(ref dispatch, ref supported, ref enabled));
            // For IDispatch the call returns 0 with 3 as the supported options and 1 as the
            // enabled ones.
            Assert.Equal(new[] { 3, 1 }, new[] { supported, enabled });
        }

        [Fact]
        public void WordInArea()
        {
            // Area checks need an opened document.
            Assert.Equal(NOOPENED, ctrl.Infosec_IsHasWord(1, 0, 0, 100, 100));
            Assert.True(ctrl.Infosec_OpenPDF(f.Pdf));
            // device pixels at 96 dpi: the text on page 1 starts at (133, 933)
            Assert.Equal(1, ctrl.Infosec_IsHasWord(1, 120, 900, 400, 1000));
            // A band far above the text answers 0, while the area around it answered 1.
            Assert.Equal(0, ctrl.Infosec_IsHasWord(1, 120, 100, 400, 200));
            Assert.Equal(PAGE_NOTENOUGH, ctrl.Infosec_IsHasWord(5, 0, 0, 100, 100));
        }

        [Fact]
        public void SignInfoAndSealInfo_ReportTheSeal()
        {
            // Starts nonzero so each check shows the call cleared it.
            uint err = 1;
            Assert.Equal(0, Sign(f.Pdf, f.Path2("info.pdf")));
            // GetSealInfo takes no path and describes the signing just done by this control
            // instance.
            JObject last = JObject.Parse(ctrl.Infosec_GetSealInfo(ref err));
            Assert.Equal(0u, err);
            // GetSignInfo reads the file by path and lists its signatures under signInfos; Single
            // asserts there is exactly one.
            JArray infos = (JArray)JObject.Parse(ctrl.Infosec_GetSignInfo(f.Path2("info.pdf"), ref err))["signInfos"];
            Assert.Equal(0u, err);
            Assert.Equal((string)last["fieldName"], (string)infos.Single()["fieldName"]);
            Assert.Equal("Test Signer", (string)infos[0]["signer"]);
            // The sealImage entry is Base64 that must load as a picture.
            Assert.NotNull(System.Drawing.Image.FromStream(new MemoryStream(Convert.FromBase64String((string)infos[0]["sealImage"]))));
            // The return value is ignored; only the error written through err is checked.
            ctrl.Infosec_GetSignInfo(f.Path2("missing.pdf"), ref err);
            Assert.Equal((uint)STREAM_OPEN, err);
            Assert.Equal("PDF未打开", ctrl.Infosec_GetErrCode(NOOPENED));
        }
    }
}
