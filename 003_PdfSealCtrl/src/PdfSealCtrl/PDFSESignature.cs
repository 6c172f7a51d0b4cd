/*
 * Holds one open PDF in static state and implements sealing, verification and editing on top of
 * iTextSharp and BouncyCastle. OpenPdf loads the file's bytes and a reader, and the query methods
 * (signature names, positions, certificates, types, verification, bookmarks, text in an area) read
 * that state after checking that it is open and, where a field is named, that the field exists.
 * SignDocument signs a fresh reader over the same bytes in append mode, with SealContainer
 * building the detached CMS structure around a value from ExtSignature. It writes the result to an
 * output file and records it in mLastSeal for GetSealInfo. Watermarks, annotations, bookmarks,
 * edge images and encryption go through Stamp, which reads a file, applies a lambda and rewrites
 * it, while DeleteSeal removes the last seal by truncating the file to its previous revision.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.parser;
using iTextSharp.text.pdf.security;
using Newtonsoft.Json;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.GM;
using System.util;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Security;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace PdfSealCtrl
{
    /// <summary>
    /// 文档逻辑：控件同一时间只打开一个文档（mPdfPath/mPdfData/mReader）；盖章以追加方式写入输出文件，
    /// 签名数据由 ExtSignature 给出。印章类型写在签名字典的 /SealType 中。
    /// </summary>
    public static partial class PDFSESignature
    {
        /// <summary>
        /// 印章类型，顺序同 Infosec_GetSignType 的注释；0、1 也是 ExtSignature 的类型。
        /// </summary>
        internal const int SEAL_RSA = 0, SEAL_SM2 = 1, SEAL_PKCS7 = 2, SEAL_EDGE = 3;
        /// <summary>
        /// Custom signature-dictionary keys written by SealContainer and read back through
        /// GetNumber. /SealType holds one of the SEAL_ constants, and /MulSign holds the isMulSign
        /// flag that DeleteSeal checks.
        /// </summary>
        internal static readonly PdfName SEALTYPE = new PdfName("SealType"), MULSIGN = new PdfName("MulSign");

        internal static string mPdfPath;
        /// <summary>
        /// The raw bytes are kept next to mReader because SignDocument builds a fresh reader from
        /// them and Verify hashes byte ranges of them directly.
        /// </summary>
        internal static byte[] mPdfData;
        internal static PdfReader mReader;
        /// <summary>
        /// Set only by a successful SignDocument and read by GetSealInfo. ClosePdf does not clear
        /// it, so it outlives the document it describes.
        /// </summary>
        private static SignInfoData mLastSeal;

        public static bool OpenPdf(string strPdfPath)
        {
            // Closing first means the previous document is released even if this open fails, and a
            // failed open leaves nothing open.
            ClosePdf();
            try
            {
                mPdfData = File.ReadAllBytes(strPdfPath);
                mReader = new PdfReader(mPdfData);
                // The path is assigned only after the reader has been built, so it never names a
                // file that failed to parse.
                mPdfPath = strPdfPath;
                return true;
            }
            catch (Exception)
            {
                ClosePdf();
                return false;
            }
        }

        public static void ClosePdf()
        {
            mReader?.Close();
            mReader = null;
            mPdfData = null;
            mPdfPath = null;
        }

        public static bool PdfIsOpened()
        {
            // Open state is judged by mReader alone. Methods that use it check this first and
            // return ERR_PDF_NOOPENED or an empty result.
            return mReader != null;
        }

        public static int SignSeal(string strSignedPdfPath, string strSignCert, int iPage, int iPosX, int iPosY, string imgPath, int isRsa, int isMulSign, int fileSize)
        {
            byte[] img = ReadImage(imgPath);
            if (img == null) return Global.ERR_IMAGE_DATA;
            // isRsa picks both the type stored in /SealType (1 gives SEAL_RSA, any other value
            // SEAL_SM2) and, inside SignDocument, the ExtSignature algorithm.
            return SignDocument(strSignedPdfPath, strSignCert, iPage, iPosX, iPosY, img, isRsa == 1 ? SEAL_RSA : SEAL_SM2, isRsa, isMulSign, fileSize);
        }

        public static int SignPkcs7(string strSignedPdfPath, string strSignCert, int iPage, int iPosX, int iPosY, string imgPath, int isRsa, int isMulSign, int fileSize)
        {
            byte[] img = ReadImage(imgPath);
            if (img == null) return Global.ERR_IMAGE_DATA;
            // The same path as SignSeal, but /SealType records SEAL_PKCS7 while isRsa still picks
            // the algorithm.
            return SignDocument(strSignedPdfPath, strSignCert, iPage, iPosX, iPosY, img, SEAL_PKCS7, isRsa, isMulSign, fileSize);
        }

        /// <summary>
        /// 对打开的文档盖章，写入 strOutPath。strSignCert 为 Base64 的 DER 证书；imgData 为 null 时不可见
        /// （骑缝章）。fileSize 为签名预留的字节数。
        /// </summary>
        internal static int SignDocument(string strOutPath, string strSignCert, int iPage, float fLeft, float fBottom, byte[] imgData, int iSealType, int isRsa, int isMulSign, int fileSize)
        {
            // Checks run in order (open, not encrypted, page in 1..NumberOfPages, certificate
            // given), and the first failure's code is returned before any signing work.
            if (mReader == null) return Global.ERR_PDF_NOOPENED;
            if (mReader.IsEncrypted()) return Global.ERR_PDF_ISENCRYPTED;
            if (iPage < 1 || iPage > mReader.NumberOfPages) return Global.ERR_PAGE_NOTENOUGH;
            if (string.IsNullOrEmpty(strSignCert)) return Global.ERR_SIGNCERT_NOTEXIST;
            X509Certificate cert;
            try
            {
                // A bad Base64 string and an unparsable certificate both end up as
                // ERR_BASE64DATA_INVALID.
                cert = new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(Convert.FromBase64String(strSignCert));
            }
            catch (Exception)
            {
                return Global.ERR_BASE64DATA_INVALID;
            }
            if (cert == null) return Global.ERR_SIGNCERT_NOTEXIST;
            // Validity is compared with the current time, so an expired or not-yet-valid
            // certificate gives ERR_CERTTIME_OVERRANGE.
            if (!cert.IsValidNow) return Global.ERR_CERTTIME_OVERRANGE;
            iTextSharp.text.Image img = null;
            try
            {
                if (imgData != null) img = iTextSharp.text.Image.GetInstance(imgData);
            }
            catch (Exception)
            {
                return Global.ERR_IMAGE_DATA;
            }
            try
            {
                ExtSignature ext = new ExtSignature();
                // 0 selects RSA and 1 selects SM2, the same numbers as SEAL_RSA and SEAL_SM2.
                ext.SetSigType(isRsa == 1 ? 0 : 1);
                using (MemoryStream ms = new MemoryStream())
                {
                    // A new reader over mPdfData leaves mReader untouched. Append mode writes the
                    // signature as an incremental update after the existing bytes, so earlier
                    // signatures stay intact and DeleteSeal can cut back to them. The open
                    // document still shows the unsigned state; the output file must be reopened to
                    // see the new seal.
                    PdfStamper stamper = PdfStamper.CreateSignature(new PdfReader(mPdfData), ms, '\0', null, true);
                    PdfSignatureAppearance sap = stamper.SignatureAppearance;
                    sap.SignDate = DateTime.Now;
                    sap.Acro6Layers = true;
                    // A 120×80 image at fLeft 100, fBottom 200 gives the rectangle
                    // (100,200)-(220,280). With no image the rectangle has zero size, which makes
                    // the signature invisible.
                    Rectangle rect = img == null ? new Rectangle(0, 0) : new Rectangle(fLeft, fBottom, fLeft + img.Width, fBottom + img.Height);
                    sap.SetVisibleSignature(rect, iPage, null);
                    // The image is drawn at its natural size from the appearance's origin, so it
                    // fills the rectangle exactly.
                    if (img != null) sap.GetLayer(2).AddImage(img, img.Width, 0, 0, img.Height, 0, 0);
                    // fileSize is the number of bytes reserved for the signature contents; 0 or
                    // less falls back to 8192. If the encoded container does not fit in the
                    // reserve, iText throws and ERR_PDF_STAMPER is returned.
                    MakeSignature.SignExternalContainer(sap, new SealContainer(ext, cert, iSealType, isMulSign), fileSize > 0 ? fileSize : 8192);
                    // No output file is written if signing throws before this line.
                    File.WriteAllBytes(strOutPath, ms.ToArray());
                    // Records the field iText chose, the local signing time and the image as
                    // Base64, or null for an invisible seal, so GetSealInfo can report it.
                    mLastSeal = new SignInfoData { fieldName = sap.FieldName, signType = iSealType, signer = GetCN(cert), signTime = sap.SignDate.ToString("yyyy-MM-dd HH:mm:ss"), page = iPage, cert = strSignCert, sealImage = imgData == null ? null : Convert.ToBase64String(imgData) };
                }
                return 0;
            }
            catch (Exception)
            {
                return Global.ERR_PDF_STAMPER;
            }
        }

        /// <summary>
        /// 签名容器：按 ExtSignature 的摘要与签名算法做 PKCS#7 detached 签名数据，签名值由 ExtSignature.Sign 给出。
        /// </summary>
        private class SealContainer : IExternalSignatureContainer
        {
            private readonly ExtSignature mExt;
            private readonly X509Certificate mCert;
            /// <summary>
            /// The seal type and multi-sign flag are copied into the signature dictionary
            /// unchanged.
            /// </summary>
            private readonly int mSealType, mMulSign;

            public SealContainer(ExtSignature ext, X509Certificate cert, int sealType, int mulSign)
            {
                mExt = ext; mCert = cert; mSealType = sealType; mMulSign = mulSign;
            }

            public void ModifySigningDictionary(PdfDictionary signDic)
            {
                // Filter and SubFilter declare a detached PKCS#7 signature, matching the
                // ContentInfo that Sign returns. /Name holds the signer's CN as a Unicode string.
                signDic.Put(PdfName.Filter, PdfName.AdobePpklite);
                signDic.Put(PdfName.Subfilter, PdfName.AdbePkcs7Detached);
                signDic.Put(PdfName.Name, new PdfString(GetCN(mCert), PdfObject.TEXT_UNICODE));
                signDic.Put(SEALTYPE, new PdfNumber(mSealType));
                signDic.Put(MULSIGN, new PdfNumber(mMulSign));
            }

            public byte[] Sign(Stream data)
            {
                // data holds the byte ranges iText selected, which is the whole file except
                // /Contents. The digest algorithm is the one ExtSignature names.
                DerObjectIdentifier digOid = DigestUtilities.GetObjectIdentifier(mExt.GetHashAlgorithm());
                byte[] hash = DigestUtilities.CalculateDigest(digOid, ReadAll(data));
                // The signed attributes are content type data, signing time in UTC and the digest
                // of the document bytes. Verify later reads this messageDigest back.
                DerSet attrs = new DerSet(new Org.BouncyCastle.Asn1.Cms.Attribute(CmsAttributes.ContentType, new DerSet(CmsObjectIdentifiers.Data)),
                    new Org.BouncyCastle.Asn1.Cms.Attribute(CmsAttributes.SigningTime, new DerSet(new Org.BouncyCastle.Asn1.Cms.Time(DateTime.UtcNow))),
                    new Org.BouncyCastle.Asn1.Cms.Attribute(CmsAttributes.MessageDigest, new DerSet(new DerOctetString(hash))));
                // Any encryption name other than "RSA" is labelled as SM2.
                DerObjectIdentifier encOid = mExt.GetEncryptionAlgorithm() == "RSA" ? Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers.RsaEncryption : GMObjectIdentifiers.sm2sign;
                // ExtSignature signs the DER encoding of the attribute SET, which is the form CMS
                // requires for signed attributes, not the document digest itself.
                SignerInfo si = new SignerInfo(new SignerIdentifier(new IssuerAndSerialNumber(mCert.CertificateStructure)), new AlgorithmIdentifier(digOid),
                    attrs, new AlgorithmIdentifier(encOid), new DerOctetString(mExt.Sign(attrs.GetEncoded(Asn1Encodable.Der))), null);
                // The encapsulated content is null because the signature is detached. The signer's
                // certificate is the only certificate, and no CRLs are included.
                SignedData sd = new SignedData(new DerSet(new AlgorithmIdentifier(digOid)), new ContentInfo(CmsObjectIdentifiers.Data, null),
                    new DerSet(mCert.CertificateStructure), null, new DerSet(si));
                // These DER bytes become /Contents, which iText pads out to the reserved size.
                return new ContentInfo(CmsObjectIdentifiers.SignedData, sd).GetEncoded(Asn1Encodable.Der);
            }
        }

        public static int GetSealCount()
        {
            if (mReader == null) return Global.ERR_PDF_NOOPENED;
            // Counts signature fields. When no document is open the error code is returned in
            // place of a count.
            return mReader.AcroFields.GetSignatureNames().Count;
        }

        public static string GetSignatureName(int iIndex)
        {
            if (mReader == null) return "";
            IList<string> names = mReader.AcroFields.GetSignatureNames();
            // An index outside the list gives "" rather than throwing.
            return iIndex >= 0 && iIndex < names.Count ? names[iIndex] : "";
        }

        public static uint GetSealPostion(string name, ref int ipage, ref float fbottom, ref float fleft, ref float fwidth, ref float fheight)
        {
            int iRet = CheckField(name);
            if (iRet != 0) return (uint)iRet;
            // GetFieldPositions gives five numbers per widget (page, llx, lly, urx, ury), and only
            // the first widget is read. For example, {2,100,200,220,280} yields page 2, left 100,
            // bottom 200, width 120 and height 80.
            float[] pos = mReader.AcroFields.GetFieldPositions(name);
            ipage = (int)pos[0];
            fleft = pos[1];
            fbottom = pos[2];
            fwidth = pos[3] - pos[1];
            fheight = pos[4] - pos[2];
            return 0;
        }

        /// <summary>
        /// 验证签章：所签字节的摘要须与签名数据中的摘要一致。isVerifyUI 时显示结果。
        /// </summary>
        public static int Verify(string fieldName, bool isVerifyUI)
        {
            int iRet = CheckField(fieldName);
            if (iRet != 0) return iRet;
            try
            {
                // ByteRange holds offset and length pairs that cover the whole file except
                // /Contents.
                PdfArray range = mReader.AcroFields.GetSignatureDictionary(fieldName).GetAsArray(PdfName.Byterange);
                // Only the first SignerInfo is considered, and its digest algorithm is used for
                // the recomputation.
                SignerInfo si = SignerInfo.GetInstance(GetSignedData(mReader, fieldName).SignerInfos[0]);
                Org.BouncyCastle.Crypto.IDigest digest = DigestUtilities.GetDigest(si.DigestAlgorithm.Algorithm);
                // For example, [0 1000 9192 500] hashes bytes 0–999 and 9192–9691. The offsets are
                // absolute in the whole file, so a seal from an earlier revision is checked
                // against its own bytes.
                for (int i = 0; i + 1 < range.Size; i += 2)
                    digest.BlockUpdate(mPdfData, range.GetAsNumber(i).IntValue, range.GetAsNumber(i + 1).IntValue);
                byte[] md = Asn1OctetString.GetInstance(new Org.BouncyCastle.Asn1.Cms.AttributeTable(si.AuthenticatedAttributes)[CmsAttributes.MessageDigest].AttrValues[0]).GetOctets();
                // A match gives 0. A mismatch, or any exception (missing dictionary, unparsable
                // /Contents, no messageDigest), gives ERR_SEAL_INVALID.
                iRet = Org.BouncyCastle.Utilities.Arrays.AreEqual(DigestUtilities.DoFinal(digest), md) ? 0 : Global.ERR_SEAL_INVALID;
            }
            catch (Exception)
            {
                iRet = Global.ERR_SEAL_INVALID;
            }
            // The dialog is modal and does not change the returned code.
            if (isVerifyUI)
            {
                using (Form form = new Form { Text = "验证签章", Width = 300, Height = 200, StartPosition = FormStartPosition.CenterScreen })
                {
                    form.Controls.Add(new Label { Text = iRet == 0 ? "文档自盖章后未被修改" : Global.GetErrorMsg((uint)iRet), Dock = DockStyle.Bottom, TextAlign = System.Drawing.ContentAlignment.MiddleCenter });
                    if (iRet == 0) form.Controls.Add(new PictureBox { Image = Properties.Resources.ok, Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.CenterImage });
                    form.ShowDialog();
                }
            }
            return iRet;
        }

        /// <summary>
        /// 签章所在版本的文档数据（Base64）。
        /// </summary>
        public static uint GetDiffData(string fieldName, ref string diffData)
        {
            int iRet = CheckField(fieldName);
            if (iRet != 0) return (uint)iRet;
            // ExtractRevision yields the bytes from the file start through the end of that
            // signature's revision, which is the document exactly as it was when sealed.
            diffData = Convert.ToBase64String(ReadAll(mReader.AcroFields.ExtractRevision(fieldName)));
            return 0;
        }

        public static bool IsEdgeSeal(string strPdfFile, string fieldName)
        {
            try
            {
                // Reads the file from disk on its own; the open document is neither used nor
                // changed.
                PdfReader reader = new PdfReader(File.ReadAllBytes(strPdfFile));
                // A missing /SealType defaults to SEAL_PKCS7, so only an explicit value of 3
                // counts. An unknown field or unreadable file gives false.
                return reader.AcroFields.GetSignatureNames().Contains(fieldName) && GetNumber(reader, fieldName, SEALTYPE, SEAL_PKCS7) == SEAL_EDGE;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 撤销签章：只撤销最后一个签章，文件回到盖章前的版本。iRemoveMulSign 为 0 时会签的签章不可撤销。
        /// </summary>
        public static int DeleteSeal(string strPdfFile, string fieldName, int iRemoveMulSign)
        {
            byte[] data;
            PdfReader reader;
            try
            {
                // The whole file is held in memory so it can be truncated in place further down.
                data = File.ReadAllBytes(strPdfFile);
                reader = new PdfReader(data);
            }
            catch (Exception)
            {
                return Global.ERR_STREAM_OPEN;
            }
            AcroFields fields = reader.AcroFields;
            if (!fields.GetSignatureNames().Contains(fieldName)) return Global.ERR_FIELDNAME_NOEXIST;
            // Only the seal of the latest revision may be removed; any earlier one gives
            // ERR_SEAL_NOTLAST.
            if (fields.GetRevision(fieldName) != fields.TotalRevisions) return Global.ERR_SEAL_NOTLAST;
            // /MulSign 1 blocks removal unless iRemoveMulSign is nonzero. A missing entry counts
            // as 0, so the seal may be removed.
            if (iRemoveMulSign == 0 && GetNumber(reader, fieldName, MULSIGN, 0) == 1) return Global.ERR_MULTISIGNED_NOTREMOVED;
            // 盖章以追加方式写入：签名内容之前的最后一个 %%EOF 就是上一版本的结尾
            int start = fields.GetSignatureDictionary(fieldName).GetAsArray(PdfName.Byterange).GetAsNumber(1).IntValue;
            // ByteRange[1] is the length of the first range, which is also the offset where
            // /Contents begins. The search runs backward from 5 bytes before it. For example,
            // "%%EOF\r\n" with its '%' at offset 5000 gives end 5005, then 5006 after the CR and
            // 5007 after the LF, so the first 5007 bytes are kept.
            int end = -1;
            for (int i = start - 5; i >= 0 && end < 0; i--)
                if (data[i] == '%' && data[i + 1] == '%' && data[i + 2] == 'E' && data[i + 3] == 'O' && data[i + 4] == 'F') end = i + 5;
            // Without a marker the file is left untouched.
            if (end < 0) return Global.ERR_REMOVE_SEAL;
            if (data[end] == '\r') end++;
            if (data[end] == '\n') end++;
            // Overwrites the file in place. mReader and mPdfData are not updated, even when this
            // is the open file.
            File.WriteAllBytes(strPdfFile, data.Take(end).ToArray());
            return 0;
        }

        public static int GetSignCert(string fieldName, ref string cert)
        {
            int iRet = CheckField(fieldName);
            if (iRet != 0) return iRet;
            // The first certificate in the signature's certificate set, DER-encoded and then
            // Base64-encoded.
            cert = Convert.ToBase64String(GetCert(mReader, fieldName).GetEncoded());
            return 0;
        }

        /// <summary>
        /// 骑缝章图片：把 strSealData（Base64 图片）按页数竖切，每页右边缘放一份，写入 strOutPdfPath。
        /// </summary>
        public static int AddEdgeImage(string strInPdfPath, string strOutPdfPath, string strSealData)
        {
            iTextSharp.text.Image img;
            // Decoding errors are returned before the input file is read.
            int iRet = DecodeImage(strSealData, out img);
            if (iRet != 0) return iRet;
            // Passing page 1 to Stamp only requires the document to have at least one page.
            return Stamp(strInPdfPath, strOutPdfPath, 1, (reader, stamper) =>
            {
                int n = reader.NumberOfPages;
                // Each page gets a strip w wide; a 300-wide image on 3 pages gives w = 100.
                float w = img.Width / n;
                for (int i = 1; i <= n; i++)
                {
                    Rectangle page = reader.GetPageSize(i);
                    // Centres the image vertically on the page.
                    float y = (page.Bottom + page.Top - img.Height) / 2;
                    PdfContentByte over = stamper.GetOverContent(i);
                    over.SaveState();
                    // Clips drawing to the rightmost w-wide strip of the page.
                    over.Rectangle(page.Right - w, y, w, img.Height);
                    over.Clip();
                    over.NewPath();
                    // The image is shifted left by w*i, so page i shows the i-th slice from the
                    // left. With w 100, page 1 starts the image at Right-100 and shows image x
                    // 0–100, while page 3 starts at Right-300 and shows 200–300.
                    over.AddImage(img, img.Width, 0, 0, img.Height, page.Right - w * i, y);
                    over.RestoreState();
                }
            }, Global.ERR_PAGE_ADDIMAGE);
        }

        /// <summary>
        /// 对打开的（已加骑缝章图片的）文档做不可见签名，写入 strOutPdfPath。
        /// </summary>
        public static int SignEdgeSeal(string strOutPdfPath, string strSealData, string strCertData, int isRsa)
        {
            if (string.IsNullOrEmpty(strSealData)) return Global.ERR_SEAL_ISEMPTY;
            // An invisible seal on page 1 typed SEAL_EDGE, with the multi-sign flag 0 and the
            // default 8192-byte reserve.
            return SignDocument(strOutPdfPath, strCertData, 1, 0, 0, null, SEAL_EDGE, isRsa, 0, 0);
        }

        public static int GetSignType(string fieldName)
        {
            int iRet = CheckField(fieldName);
            if (iRet != 0) return iRet;
            // A missing /SealType is reported as SEAL_PKCS7.
            return GetNumber(mReader, fieldName, SEALTYPE, SEAL_PKCS7);
        }

        /// <summary>
        /// 加密文档：无打开密码，随机所有者密码，只许打印。
        /// </summary>
        public static int ShedCryptDocument(string strPdfPath)
        {
            // Rewrites the file in place. The null user password lets it open without a password,
            // and the owner password is 16 random GUID bytes that are kept nowhere, with only
            // printing allowed. Afterwards Stamp and SignDocument reject the file with
            // ERR_PDF_ISENCRYPTED.
            return Stamp(strPdfPath, strPdfPath, 1, (reader, stamper) =>
                stamper.SetEncryption(null, Guid.NewGuid().ToByteArray(), PdfWriter.AllowPrinting, PdfWriter.STANDARD_ENCRYPTION_128), Global.ERR_PDF_STAMPER);
        }

        public static int SetTextWaterMark(string strPdfPath, string strWaterMarkText, int iPage, float fLeft, float fBottom, int iFontSize, int iColor, int iRotation)
        {
            // The size is checked before the file is read.
            if (iFontSize < 1 || iFontSize > 200) return Global.ERR_TEXTWATER_FONTSIZE;
            return Stamp(strPdfPath, strPdfPath, iPage, (reader, stamper) =>
            {
                PdfContentByte over = stamper.GetOverContent(iPage);
                over.BeginText();
                // A non-embedded CJK font with the UCS-2 horizontal encoding, so Chinese text can
                // be shown.
                over.SetFontAndSize(BaseFont.CreateFont("STSong-Light", "UniGB-UCS2-H", BaseFont.NOT_EMBEDDED), iFontSize);
                // iColor is read as 0xRRGGBB, so 0xFF8000 gives (255,128,0) and any higher bits
                // are ignored.
                over.SetColorFill(new BaseColor((iColor >> 16) & 0xFF, (iColor >> 8) & 0xFF, iColor & 0xFF));
                // The text starts at (fLeft, fBottom), and iRotation is in degrees about that
                // point.
                over.ShowTextAligned(Element.ALIGN_LEFT, strWaterMarkText, fLeft, fBottom, iRotation);
                over.EndText();
            }, Global.ERR_TEXTWATER_ADD);
        }

        public static int SetImageWaterMark(string strPdfPath, int iPage, string strImageData, float fLeft, float fBottom)
        {
            iTextSharp.text.Image img;
            int iRet = DecodeImage(strImageData, out img);
            if (iRet != 0) return iRet;
            return Stamp(strPdfPath, strPdfPath, iPage, (reader, stamper) =>
                stamper.GetOverContent(iPage).AddImage(img, img.Width, 0, 0, img.Height, fLeft, fBottom), Global.ERR_PAGE_ADDIMAGE);
        }

        /// <summary>
        /// 文字注释（FreeText）：字体、字号、样式与颜色写入 /DS，背景色 /C，透明度 /CA，圆角边框 /Border。
        /// </summary>
        public static int AddTextAnnotation(string strPdfPath, int iPage, int iXPos, int iYPos, string strAnnotation, string strAuthor, string fontName, float fontSize, int fontStyle, string fontColor, string backColor, int iAlpha, bool bHasBorder, int iRadius)
        {
            return Stamp(strPdfPath, strPdfPath, iPage, (reader, stamper) =>
            {
                BaseFont bf = BaseFont.CreateFont("STSong-Light", "UniGB-UCS2-H", BaseFont.NOT_EMBEDDED);
                // ColorTranslator.FromHtml accepts forms such as "#FF0000" or a named colour.
                System.Drawing.Color fc = System.Drawing.ColorTranslator.FromHtml(fontColor), bc = System.Drawing.ColorTranslator.FromHtml(backColor);
                PdfAppearance da = PdfAppearance.CreateAppearance(stamper.Writer, 0, 0);
                da.SetFontAndSize(bf, fontSize);
                da.SetColorFill(new BaseColor(fc.R, fc.G, fc.B));
                // Width is the text width plus 4 points and height is 1.5 times the font size.
                // With fontSize 12 and a text width of 60, the rectangle is (x,y)-(x+64,y+18).
                Rectangle rect = new Rectangle(iXPos, iYPos, iXPos + bf.GetWidthPoint(strAnnotation, fontSize) + 4, iYPos + fontSize * 1.5f);
                PdfAnnotation annot = PdfAnnotation.CreateFreeText(stamper.Writer, rect, strAnnotation, da);
                annot.Put(PdfName.T, new PdfString(strAuthor, PdfObject.TEXT_UNICODE));
                // fontName appears only in /DS, while the drawn appearance uses STSong-Light. Bit
                // 1 of fontStyle adds bold and bit 2 adds italic, so 3 gives both, as in "font:
                // Name 12pt; font-weight: bold; font-style: italic; color: #FF0000".
                annot.Put(PdfName.Ds, new PdfString(string.Format(CultureInfo.InvariantCulture, "font: {0} {1}pt;{2}{3} color: {4}", fontName, fontSize,
                    (fontStyle & 1) != 0 ? " font-weight: bold;" : "", (fontStyle & 2) != 0 ? " font-style: italic;" : "", fontColor), PdfObject.TEXT_UNICODE));
                annot.Put(PdfName.C, new PdfArray(new[] { bc.R / 255f, bc.G / 255f, bc.B / 255f }));
                // iAlpha 0–255 maps to 0–1: 255 is opaque and 128 is about 0.5.
                annot.Put(PdfName.CA, new PdfNumber(iAlpha / 255f));
                // The horizontal and vertical corner radius are both iRadius, and the border width
                // is 1 or 0.
                annot.Border = new PdfBorderArray(iRadius, iRadius, bHasBorder ? 1 : 0);
                stamper.AddAnnotation(annot, iPage);
            }, Global.ERR_ADD_ANNOTATION);
        }

        public static string GetSignInfo(string strPath, ref uint ulErrCode)
        {
            PdfReader reader;
            try
            {
                // Reads the file itself; the open document is not used.
                reader = new PdfReader(File.ReadAllBytes(strPath));
            }
            catch (Exception)
            {
                ulErrCode = (uint)Global.ERR_STREAM_OPEN;
                return "";
            }
            try
            {
                SignInfo info = new SignInfo { signInfos = new List<SignInfoData>() };
                foreach (string name in reader.AcroFields.GetSignatureNames())
                {
                    X509Certificate cert = GetCert(reader, name);
                    byte[] img = null;
                    try
                    {
                        // A failed image extraction only leaves sealImage null and does not fail
                        // the whole call.
                        img = new XyzmoSignatureDataExtractor(reader).extractImage(name)?.GetImageAsBytes();
                    }
                    catch (Exception)
                    {
                    }
                    // signType defaults to SEAL_PKCS7, and the page comes from the field's first
                    // widget.
                    info.signInfos.Add(new SignInfoData { fieldName = name, signType = GetNumber(reader, name, SEALTYPE, SEAL_PKCS7), signer = GetCN(cert), signTime = GetTime(reader, name),
                        page = reader.AcroFields.GetFieldItem(name).GetPage(0), cert = Convert.ToBase64String(cert.GetEncoded()), sealImage = img == null ? null : Convert.ToBase64String(img) });
                }
                ulErrCode = 0;
                return JsonConvert.SerializeObject(info);
            }
            catch (Exception)
            {
                // Any failure on one signature (certificate, time, page) discards the whole
                // result.
                ulErrCode = (uint)Global.ERR_SIGNINFO_INVALID;
                return "";
            }
        }

        public static string GetSealInfo(ref uint ulErrCode)
        {
            // Empty until SignDocument has succeeded at least once.
            if (mLastSeal == null)
            {
                ulErrCode = (uint)Global.ERR_SEAL_ISEMPTY;
                return "";
            }
            ulErrCode = 0;
            return JsonConvert.SerializeObject(mLastSeal);
        }

        /// <summary>
        /// 按关键字查找：第一个出现处的页码与位置（基线起点，单位为点）。
        /// </summary>
        public static uint FindByKeyword(string strPath, string strKeyword, ref int iPage, ref int iPosX, ref int iPosY)
        {
            if (string.IsNullOrEmpty(strKeyword)) return (uint)Global.ERR_ARGUMENTS_BAD;
            PdfReader reader;
            try
            {
                reader = new PdfReader(File.ReadAllBytes(strPath));
            }
            catch (Exception)
            {
                return (uint)Global.ERR_STREAM_OPEN;
            }
            RenderListener listener = new RenderListener();
            listener.SetKeyword(strKeyword);
            // Pages are processed in order with the same listener, and the first page where it
            // reports a hit wins. The coordinates come from the listener.
            for (int i = 1; i <= reader.NumberOfPages; i++)
            {
                new PdfContentStreamProcessor(listener).ProcessContent(ContentByteUtils.GetContentBytesForPage(reader, i), reader.GetPageN(i).GetAsDict(PdfName.Resources));
                if (listener.GetFlag())
                {
                    iPage = i;
                    iPosX = listener.GetPosX();
                    iPosY = listener.GetPosY();
                    return 0;
                }
            }
            return (uint)Global.ERR_KEYWORD_NOTEXIST;
        }

        /// <summary>
        /// 打开的文档第 iPage 页的区域内是否有文字：1 有，0 无（坐标为屏幕像素）。
        /// </summary>
        public static int IsHasWordInArea(int iPage, int iLeft, int iBottom, int iRight, int iTop)
        {
            if (mReader == null) return Global.ERR_PDF_NOOPENED;
            if (iPage < 1 || iPage > mReader.NumberOfPages) return Global.ERR_PAGE_NOTENOUGH;
            RenderListener listener = new RenderListener();
            listener.SetLeft(iLeft);
            listener.SetBottom(iBottom);
            listener.SetRight(iRight);
            listener.SetTop(iTop);
            // Only the requested page's content stream is run through the listener before its
            // result is read.
            new PdfContentStreamProcessor(listener).ProcessContent(ContentByteUtils.GetContentBytesForPage(mReader, iPage), mReader.GetPageN(iPage).GetAsDict(PdfName.Resources));
            return listener.GetResult();
        }

        public static string GetSignerStr(string fieldName)
        {
            // "" when nothing is open or the field is not a signature.
            return CheckField(fieldName) == 0 ? GetCN(GetCert(mReader, fieldName)) : "";
        }

        public static string GetSignStrTime(string fieldName)
        {
            return CheckField(fieldName) == 0 ? GetTime(mReader, fieldName) : "";
        }

        public static string GetErrCode(uint iErrCode)
        {
            return Global.GetErrorMsg(iErrCode);
        }

        public static int FindBookmark(string strBookMark, ref int iPage, ref float fPosX, ref float fPosY)
        {
            if (mReader == null) return Global.ERR_PDF_NOOPENED;
            // A depth-first search returns the first bookmark whose title matches.
            INullValueDictionary<string, object> mark = FindMark(SimpleBookmark.GetBookmark(mReader), strBookMark);
            string[] dest = (mark?["Page"] as string)?.Split(' ');
            if (dest == null) return Global.ERR_BOOKMARK_NOTEXIST;
            // "Page" has the form "3 XYZ 72 700 0": dest[0] is the page, and dest[2] and dest[3]
            // are x and y. A destination with fewer than four parts, such as "3 Fit", gives 0 for
            // both.
            iPage = int.Parse(dest[0]);
            // "null" keeps the position (/XYZ null null null): 0, as a missing value.
            fPosX = dest.Length > 3 && float.TryParse(dest[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) ? x : 0;
            fPosY = dest.Length > 3 && float.TryParse(dest[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float y) ? y : 0;
            return 0;
        }

        public static int AddBookmark(string strPdfPath, string strRootBookMark, string strBookMark, int iPage, float fPosX, float fPosY)
        {
            // Stamp has already checked iPage before the lambda runs.
            return Stamp(strPdfPath, strPdfPath, iPage, (reader, stamper) =>
            {
                // A document without an outline starts from an empty list.
                IList<INullValueDictionary<string, object>> marks = SimpleBookmark.GetBookmark(reader) ?? new List<INullValueDictionary<string, object>>();
                IList<INullValueDictionary<string, object>> kids = marks;
                // With no root title the bookmark goes at the top level.
                if (!string.IsNullOrEmpty(strRootBookMark))
                {
                    // A missing root throws, which Stamp turns into ERR_BOOKMARK_NOTEXIST, and the
                    // file is left unchanged.
                    INullValueDictionary<string, object> root = FindMark(marks, strRootBookMark) ?? throw new KeyNotFoundException(strRootBookMark);
                    kids = root["Kids"] as IList<INullValueDictionary<string, object>>;
                    // A root with no children gets a new Kids list that is stored back into it.
                    if (kids == null) root["Kids"] = kids = new List<INullValueDictionary<string, object>>();
                }
                // iPage 3 at 72.5, 700 gives "3 XYZ 72.5 700 0". The invariant culture keeps '.'
                // as the decimal point, and zoom 0 leaves the reader's zoom unchanged. This is the
                // format FindBookmark parses.
                kids.Add(new NullValueDictionary<string, object> { ["Title"] = strBookMark, ["Action"] = "GoTo",
                    ["Page"] = string.Format(CultureInfo.InvariantCulture, "{0} XYZ {1} {2} 0", iPage, fPosX, fPosY) });
                // The whole outline tree is replaced with the edited list.
                stamper.Outlines = marks;
            }, Global.ERR_BOOKMARK_NOTEXIST);
        }

        /// <summary>
        /// 读 strInPath，检查页码后交给 action 改动，写入 strOutPath（可同名）；action 抛出异常时文件不变，返回 iErr。
        /// </summary>
        private static int Stamp(string strInPath, string strOutPath, int iPage, Action<PdfReader, PdfStamper> action, int iErr)
        {
            PdfReader reader;
            try
            {
                // The input is read fully into memory first, so strOutPath may be the same file.
                reader = new PdfReader(File.ReadAllBytes(strInPath));
            }
            catch (Exception)
            {
                return Global.ERR_STREAM_OPEN;
            }
            // Encrypted files and page numbers outside 1..NumberOfPages are rejected before any
            // change.
            if (reader.IsEncrypted()) return Global.ERR_PDF_ISENCRYPTED;
            if (iPage < 1 || iPage > reader.NumberOfPages) return Global.ERR_PAGE_NOTENOUGH;
            try
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    PdfStamper stamper = new PdfStamper(reader, ms);
                    action(reader, stamper);
                    // Close flushes the edited PDF into ms, and only then is the file written. An
                    // exception from the lambda or from Close therefore leaves the file unchanged.
                    stamper.Close();
                    File.WriteAllBytes(strOutPath, ms.ToArray());
                }
                return 0;
            }
            catch (Exception)
            {
                return iErr;
            }
        }

        private static INullValueDictionary<string, object> FindMark(IList<INullValueDictionary<string, object>> marks, string title)
        {
            // A null list counts as empty. The search is pre-order: a bookmark is checked before
            // its children, and siblings in list order.
            foreach (INullValueDictionary<string, object> mark in marks ?? new List<INullValueDictionary<string, object>>())
            {
                if ((mark["Title"] as string) == title) return mark;
                INullValueDictionary<string, object> kid = FindMark(mark["Kids"] as IList<INullValueDictionary<string, object>>, title);
                if (kid != null) return kid;
            }
            return null;
        }

        private static int CheckField(string fieldName)
        {
            if (mReader == null) return Global.ERR_PDF_NOOPENED;
            // 0 only when a document is open and the name is one of its signature fields.
            return mReader.AcroFields.GetSignatureNames().Contains(fieldName) ? 0 : Global.ERR_FIELDNAME_NOEXIST;
        }

        private static SignedData GetSignedData(PdfReader reader, string name)
        {
            // /Contents holds the DER bytes followed by zero padding. ReadObject reads the single
            // leading object and leaves the padding unread.
            byte[] contents = reader.AcroFields.GetSignatureDictionary(name).GetAsString(PdfName.Contents).GetOriginalBytes();
            return SignedData.GetInstance(ContentInfo.GetInstance(new Asn1InputStream(contents).ReadObject()).Content);
        }

        private static X509Certificate GetCert(PdfReader reader, string name)
        {
            // The first certificate, which for seals made by SealContainer is the only one.
            return new X509Certificate(X509CertificateStructure.GetInstance(GetSignedData(reader, name).Certificates[0]));
        }

        private static string GetCN(X509Certificate cert)
        {
            // The first CN value, or the whole subject DN when there is no CN.
            return cert.SubjectDN.GetValueList(X509Name.CN).FirstOrDefault() ?? cert.SubjectDN.ToString();
        }

        private static string GetTime(PdfReader reader, string name)
        {
            // Decodes the /M date into the same "yyyy-MM-dd HH:mm:ss" form that SignDocument
            // records.
            return PdfDate.Decode(reader.AcroFields.GetSignatureDictionary(name).GetAsString(PdfName.M).ToString()).ToString("yyyy-MM-dd HH:mm:ss");
        }

        /// <summary>
        /// 签名字典中的数值；没有时（如别处盖的 PKCS#7 签章）为 iDefault。
        /// </summary>
        private static int GetNumber(PdfReader reader, string name, PdfName key, int iDefault)
        {
            return reader.AcroFields.GetSignatureDictionary(name).GetAsNumber(key)?.IntValue ?? iDefault;
        }

        private static byte[] ReadImage(string imgPath)
        {
            try
            {
                // Any read error gives null, which SignSeal and SignPkcs7 report as
                // ERR_IMAGE_DATA.
                return File.ReadAllBytes(imgPath);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static int DecodeImage(string strData, out iTextSharp.text.Image img)
        {
            img = null;
            // Checks run in order: empty gives ERR_SEAL_ISEMPTY, bad Base64 gives
            // ERR_BASE64DATA_INVALID, and bytes that are not an image give ERR_IMAGE_DATA.
            if (string.IsNullOrEmpty(strData)) return Global.ERR_SEAL_ISEMPTY;
            byte[] data;
            try
            {
                data = Convert.FromBase64String(strData);
            }
            catch (Exception)
            {
                return Global.ERR_BASE64DATA_INVALID;
            }
            try
            {
                img = iTextSharp.text.Image.GetInstance(data);
                return 0;
            }
            catch (Exception)
            {
                return Global.ERR_IMAGE_DATA;
            }
        }

        private static byte[] ReadAll(Stream s)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                byte[] buf = new byte[8192];
                int n;
                // Copies in 8 KB chunks until Read returns 0, so the whole rest of the stream is
                // returned.
                while ((n = s.Read(buf, 0, buf.Length)) > 0)
                    ms.Write(buf, 0, n);
                return ms.ToArray();
            }
        }
    }
}
