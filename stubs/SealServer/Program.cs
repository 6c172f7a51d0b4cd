// Stand-in for the seal server (电子签章服务器) that PdfSealCtrl's server calls talk to; the real
// one cannot be had. Start: mono SealServer.exe <data.json> [port] (port 9102 if none).
// Protocol: POST http://127.0.0.1:port/<action> with a form (application/x-www-form-urlencoded);
// the answer is JSON {"code":0,"data":"...","count":n}, code 0 or the control's Global.ERR_… number.
// Seals come from the data file (each: id, name, certSN = the owner certificate's serial number in
// hex, img = PNG file path relative to the data file, begin/end = validity dates). Sessions are
// kept in memory: the registered PDF, its revisions in order (diff data: Base64 of the document up
// to that seal, as the control's GetDiffData gives it), one permission at a time, and seals signed
// by the server with its own key (made at start) as further revisions.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace SealServer
{
    class Session
    {
        public NameValueCollection Info;       // the RegisterCSign form
        public byte[] Pdf, Doc;                 // registered PDF; its latest revision
        public List<string[]> Diffs = new List<string[]>();      // increaseID, diffData, stamperInfo
        public List<string[]> IncreaseIDs = new List<string[]>(); // certSN, increaseID
        public ulong Permission;                // 0: free
    }

    class Fail : Exception { public int Code; public Fail(int code) { Code = code; } }

    class ServerSignature : IExternalSignature
    {
        public AsymmetricKeyParameter Key;
        public string GetHashAlgorithm() { return "SHA-256"; }
        public string GetEncryptionAlgorithm() { return "RSA"; }
        public byte[] Sign(byte[] message)
        {
            var signer = SignerUtilities.GetSigner("SHA256withRSA");
            signer.Init(true, Key);
            signer.BlockUpdate(message, 0, message.Length);
            return signer.GenerateSignature();
        }
    }

    class Program
    {
        // the control's Global.ERR_… numbers
        const int ERR_SEAL_INDEX_INVALID = 0x60001005, ERR_SEAL_NOTLAST = 0x60001006, ERR_SEAL_ISEMPTY = 0x60001008,
            ERR_ARGUMENTS_BAD = 0x6000100B, ERR_SIGNINFO_INVALID = 0x6000100F, ERR_SEAL_INVALID = 0x60001011,
            ERR_SIGNTIME_OVERRANGE = 0x60001013, ERR_STREAM_OPEN = 0x60001016, ERR_GETSEALPIC = 0x60001017,
            ERR_BASE64DATA_INVALID = 0x60001019;

        static JArray mSeals;
        static string mDataDir;
        static Dictionary<string, Session> mSessions = new Dictionary<string, Session>();
        static ulong mLastPermission = (ulong)DateTime.Now.Ticks;
        static ServerSignature mSignature = new ServerSignature();
        static X509Certificate mCert;

        static void Main(string[] args)
        {
            mDataDir = Path.GetDirectoryName(Path.GetFullPath(args[0]));
            mSeals = (JArray)JObject.Parse(File.ReadAllText(args[0]))["seals"];
            var gen = new RsaKeyPairGenerator();
            gen.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            var keys = gen.GenerateKeyPair();
            var certGen = new X509V3CertificateGenerator();
            var name = new X509Name("CN=SealServer");
            certGen.SetSerialNumber(BigInteger.ValueOf(DateTime.Now.Ticks));
            certGen.SetIssuerDN(name);
            certGen.SetSubjectDN(name);
            certGen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            certGen.SetNotAfter(DateTime.UtcNow.AddYears(10));
            certGen.SetPublicKey(keys.Public);
            mCert = certGen.Generate(new Asn1SignatureFactory("SHA256WithRSA", keys.Private));
            mSignature.Key = keys.Private;

            var listener = new HttpListener();
            var prefix = "http://127.0.0.1:" + (args.Length > 1 ? args[1] : "9102") + "/";
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("SealServer " + prefix);
            while (true)
            {
                var ctx = listener.GetContext();
                var ans = new JObject { ["code"] = 0 };
                try
                {
                    NameValueCollection form;
                    using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                        form = HttpUtility.ParseQueryString(r.ReadToEnd());
                    Handle(ctx.Request.Url.AbsolutePath.Trim('/'), form, ans);
                }
                catch (Fail e) { ans["code"] = e.Code; }
                catch (Exception e) { ans["code"] = ERR_ARGUMENTS_BAD; ans["msg"] = e.Message; }
                Console.WriteLine(ctx.Request.Url.AbsolutePath + " " + ans["code"]);
                var bytes = Encoding.UTF8.GetBytes(ans.ToString(Formatting.None));
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        }

        static void Handle(string action, NameValueCollection f, JObject ans)
        {
            switch (action)
            {
                case "getSeal":     // the seal of a user certificate (Base64 DER), as Base64 of its JSON
                    var sn = new X509CertificateParser().ReadCertificate(Convert.FromBase64String(f["cert"])).SerialNumber;
                    var seal = mSeals.FirstOrDefault(s => new BigInteger((string)s["certSN"], 16).Equals(sn)) ?? throw new Fail(ERR_SEAL_ISEMPTY);
                    var info = new JObject { ["id"] = seal["id"], ["name"] = seal["name"], ["certSN"] = seal["certSN"], ["begin"] = seal["begin"], ["end"] = seal["end"] };
                    ans["data"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(info.ToString(Formatting.None)));
                    break;
                case "getPic":      // the picture (PNG, Base64) of seal data that getSeal gave
                    string json;
                    try { json = Encoding.UTF8.GetString(Convert.FromBase64String(f["seal"])); }
                    catch (FormatException) { throw new Fail(ERR_BASE64DATA_INVALID); }
                    ans["data"] = Convert.ToBase64String(File.ReadAllBytes(SealImg(Seal((string)JObject.Parse(json)["id"], ERR_GETSEALPIC))));
                    break;
                case "register":    // RegisterCSign: the session's PDF from a URL or a path
                    var s0 = new Session { Info = f };
                    try { s0.Pdf = s0.Doc = f["pdfUrl"].StartsWith("http") ? new WebClient().DownloadData(f["pdfUrl"]) : File.ReadAllBytes(f["pdfUrl"]); }
                    catch (Exception) { throw new Fail(ERR_STREAM_OPEN); }
                    mSessions[f["sessionID"]] = s0;
                    break;
                case "getPdf":
                    ans["data"] = Convert.ToBase64String(Sess(f).Pdf);
                    break;
                case "getSignedPdf":
                    ans["data"] = Convert.ToBase64String(Sess(f).Doc);
                    break;
                case "getDiff":     // the diff data of revision signedNum (from 0), and how many there are
                    var s1 = Sess(f);
                    int i = int.Parse(f["signedNum"]);
                    if (i >= s1.Diffs.Count) throw new Fail(ERR_SEAL_INDEX_INVALID);
                    ans["data"] = s1.Diffs[i][1];
                    ans["count"] = s1.Diffs.Count;
                    break;
                case "getPermission":   // one signer at a time, and only on the latest revision
                    var s2 = Sess(f);
                    if (s2.Permission != 0) throw new Fail(ERR_SEAL_INDEX_INVALID);
                    if (int.Parse(f["signedNum"]) != s2.Diffs.Count) throw new Fail(ERR_SEAL_NOTLAST);
                    s2.Permission = ++mLastPermission;
                    ans["data"] = s2.Permission.ToString();
                    break;
                case "release":
                    var s3 = Sess(f);
                    if (s3.Permission.ToString() != f["permissionID"]) throw new Fail(ERR_ARGUMENTS_BAD);
                    s3.Permission = 0;
                    break;
                case "increaseDataID":  // a new id for the next revision of a signer (certificate SN)
                    var s4 = Sess(f);
                    var id = f["sessionID"] + "-" + (s4.IncreaseIDs.Count + 1);
                    s4.IncreaseIDs.Add(new[] { f["certSN"], id });
                    ans["data"] = id;
                    break;
                case "saveDiff":    // diff data: Base64 of the document up to the signer's new revision
                    var s5 = Sess(f);
                    if (!s5.IncreaseIDs.Any(x => x[1] == f["increaseID"])) throw new Fail(ERR_ARGUMENTS_BAD);
                    s5.Doc = Convert.FromBase64String(f["diffData"]);
                    s5.Diffs.Add(new[] { f["increaseID"], f["diffData"], f["stamperInfo"] });
                    break;
                case "signerInfo":  // the seal's signer and the ids of its revisions in the session
                    var s6 = Sess(f);
                    var seal6 = Seal(f["sealID"], ERR_SEAL_INVALID);
                    ans["data"] = new JObject
                    {
                        ["sealID"] = seal6["id"], ["name"] = seal6["name"], ["certSN"] = seal6["certSN"], ["idNum"] = s6.Info["idNum"],
                        ["increaseIDs"] = new JArray(s6.IncreaseIDs.Where(x => string.Equals(x[0], (string)seal6["certSN"], StringComparison.OrdinalIgnoreCase)).Select(x => x[1]))
                    }.ToString(Formatting.None);
                    break;
                case "signByServer":    // the server signs the document with the seal at signCoordinate "page,x,y"
                    var s7 = Sess(f);
                    if (s7.Permission.ToString() != f["permissionID"]) throw new Fail(ERR_ARGUMENTS_BAD);
                    var seal7 = Seal(f["sealID"], ERR_SEAL_INVALID);
                    if (DateTime.Now < (DateTime)seal7["begin"] || DateTime.Now > (DateTime)seal7["end"]) throw new Fail(ERR_SIGNTIME_OVERRANGE);
                    var c = s7.Info["signCoordinate"].Split(',').Select(float.Parse).ToArray();
                    var img = iTextSharp.text.Image.GetInstance(File.ReadAllBytes(SealImg(seal7)));
                    var ms = new MemoryStream();
                    var stamper = PdfStamper.CreateSignature(new PdfReader(s7.Doc), ms, '\0', null, true);
                    var ap = stamper.SignatureAppearance;
                    ap.Acro6Layers = true;
                    ap.SetVisibleSignature(new iTextSharp.text.Rectangle(c[1], c[2], c[1] + 100, c[2] + 100), (int)c[0], null);
                    ap.GetLayer(2).AddImage(img, 100, 0, 0, 100, 0, 0);
                    MakeSignature.SignDetached(ap, mSignature, new[] { mCert }, null, null, null, 0, CryptoStandard.Cms);
                    s7.Doc = ms.ToArray();
                    s7.Diffs.Add(new[] { "", Convert.ToBase64String(s7.Doc), (string)seal7["id"] });
                    break;
                default:
                    throw new Fail(ERR_ARGUMENTS_BAD);
            }
        }

        static Session Sess(NameValueCollection f)
        {
            return mSessions.TryGetValue(f["sessionID"] ?? "", out var s) ? s : throw new Fail(ERR_SIGNINFO_INVALID);
        }

        static JToken Seal(string id, int err)
        {
            return mSeals.FirstOrDefault(s => (string)s["id"] == id) ?? throw new Fail(err);
        }

        static string SealImg(JToken seal)
        {
            return Path.Combine(mDataDir, (string)seal["img"]);
        }
    }
}
