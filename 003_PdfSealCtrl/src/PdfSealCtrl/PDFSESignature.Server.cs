/*
 * Wraps each seal-server action as a form POST and hands back the JSON reply. CallServer with an
 * out parameter turns alternating name and value arguments into form fields, sends them to
 * mServerUrl plus the action name, and returns the reply's code, or ERR_TIMESTAMP_CONNECT when the
 * request throws a WebException. The ref overload adds the reply's "data" string as its result.
 * Each public method only picks an action and its fields and passes data, code or both back
 * through its return value and ref parameters. mServerUrl is the only shared state, so
 * SetServerIPAddr must run before any call meant for a server other than the local default.
 */
using System;
using System.Collections.Specialized;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace PdfSealCtrl
{
    /// <summary>
    /// 服务器签章：印章服务器的调用。POST http://ip:port/动作 (表单)，应答JSON {"code":0,"data":"..."}，
    /// code为0或Global.ERR_…；服务器无法连接时为ERR_TIMESTAMP_CONNECT
    /// </summary>
    public static partial class PDFSESignature
    {
        /// <summary>
        /// Base URL with no trailing slash; CallServer appends "/" and the action name. Until
        /// SetServerIPAddr runs it points at the local machine on the default HTTP port.
        /// </summary>
        static string mServerUrl = "http://127.0.0.1";

        public static void SetServerIPAddr( string strIPAddr, uint ulPort )
        {
            // The port follows a colon, so port 8080 gives a base ending in ":8080", and the
            // getSeal action is then posted to that base plus "/getSeal".
            mServerUrl = "http://" + strIPAddr + ":" + ulPort;
        }

        /// <summary>
        /// 调用服务器的动作，args为表单的名和值，ans为应答
        /// </summary>
        static int CallServer( string action, out JObject ans, params string[] args )
        {
            // args is read in pairs: args[0] is a field name and args[1] its value, and so on. For
            // example "sessionID","s1","signedNum","2" gives two fields. A repeated name keeps
            // only the later value, because the indexer replaces it.
            var form = new NameValueCollection();
            for( int i = 0; i < args.Length; i += 2 )
                form[args[i]] = args[i + 1];
            // Set before the request so that after a connection failure the caller still gets an
            // object whose "data" and "count" lookups yield null, which the callers turn into ""
            // and 0.
            ans = new JObject();
            try
            {
                // UploadValues sends the fields form-encoded, and the reply bytes are decoded as
                // UTF-8 and parsed as one JSON object. The WebClient is disposed after each call.
                using( var wc = new WebClient() )
                    ans = JObject.Parse( Encoding.UTF8.GetString( wc.UploadValues( mServerUrl + "/" + action, form ) ) );
            }
            catch( WebException )
            {
                return Global.ERR_TIMESTAMP_CONNECT;
            }
            // The server's own code, 0 on success.
            return (int)ans["code"];
        }

        /// <summary>
        /// 调用服务器的动作，返回应答的数据，iRet为code
        /// </summary>
        static string CallServer( string action, ref uint iRet, params string[] args )
        {
            // The int code is cast to uint for the ref-style API used by the public methods.
            iRet = (uint)CallServer( action, out JObject ans, args );
            // A missing or null "data" becomes "", so callers always receive a string.
            return (string)ans["data"] ?? "";
        }

        public static int GetSealDataFromSvr( string strUsrCert, ref string strSealData )
        {
            uint iRet = 0;
            strSealData = CallServer( "getSeal", ref iRet, "cert", strUsrCert );
            return (int)iRet;
        }

        public static int GetPicFromSeal( string strSealData, ref string strImgData )
        {
            uint iRet = 0;
            strImgData = CallServer( "getPic", ref iRet, "seal", strSealData );
            return (int)iRet;
        }

        public static string GetPdfDataFromServer( string strSessionID, ref uint iRet )
        {
            return CallServer( "getPdf", ref iRet, "sessionID", strSessionID );
        }

        public static string GetSignedPdfFromServer( string strSessionID, ref uint iRet )
        {
            return CallServer( "getSignedPdf", ref iRet, "sessionID", strSessionID );
        }

        public static string GetPdfDiffDataFromServer( string strSessionID, uint iSignedNum, ref uint iSignCount, ref uint iRet )
        {
            // Uses the out overload directly because the reply's "count" is needed as well. It is
            // 0 when absent or when the server could not be reached.
            iRet = (uint)CallServer( "getDiff", out JObject ans, "sessionID", strSessionID, "signedNum", iSignedNum.ToString() );
            iSignCount = (uint?)ans["count"] ?? 0;
            return (string)ans["data"] ?? "";
        }

        public static string GetPermissionIDFromServer( string strSessionID, uint iSignedNum, ref UInt64 iPermissionID, ref uint iRet )
        {
            string strPermissionID = CallServer( "getPermission", ref iRet, "sessionID", strSessionID, "signedNum", iSignedNum.ToString() );
            // Parsed only when the code is 0. Otherwise iPermissionID keeps the caller's value,
            // and the raw data string is returned either way.
            if( iRet == 0 ) iPermissionID = UInt64.Parse( strPermissionID );
            return strPermissionID;
        }

        public static uint SaveDiffDataToServer( string strSessionID, string strIncreaseID, string strDiffData, string strStamperInfo )
        {
            uint iRet = 0;
            // Only the code matters for this action, so the reply's data is discarded.
            // SignByServer, RegisterCSign and ReleasePermission follow the same pattern.
            CallServer( "saveDiff", ref iRet, "sessionID", strSessionID, "increaseID", strIncreaseID, "diffData", strDiffData, "stamperInfo", strStamperInfo );
            return iRet;
        }

        public static uint RegisterCSign( string strPdfUrl, string strSessionID, uint iIsUkey, string strIDNum, string strSignCoordinate, string strKeyword, uint iTimeout, string strPdfHash, string strCallback )
        {
            uint iRet = 0;
            // Numeric arguments travel as decimal text, like every other form field.
            CallServer( "register", ref iRet, "pdfUrl", strPdfUrl, "sessionID", strSessionID, "isUkey", iIsUkey.ToString(), "idNum", strIDNum,
                "signCoordinate", strSignCoordinate, "keyword", strKeyword, "timeout", iTimeout.ToString(), "pdfHash", strPdfHash, "callback", strCallback );
            return iRet;
        }

        public static string GetSignerInfo( string strSealID, string strSessionID, ref uint iRet )
        {
            return CallServer( "signerInfo", ref iRet, "sealID", strSealID, "sessionID", strSessionID );
        }

        /// <summary>
        /// 签章者信息(GetSignerInfo)中第iIndex个增量数据ID
        /// </summary>
        public static string GetIncreaseID( string strSignerInfo, uint iIndex, ref uint iRet )
        {
            JArray ids;
            try
            {
                // Both a parse failure and an "increaseIDs" value that is not an array throw here
                // and give ERR_SIGNINFO_INVALID. For example, with {"increaseIDs":["a","b"]},
                // iIndex 1 returns "b".
                ids = (JArray)JObject.Parse( strSignerInfo )["increaseIDs"];
            }
            catch( Exception )
            {
                iRet = (uint)Global.ERR_SIGNINFO_INVALID;
                return "";
            }
            // A missing key yields null and is reported as an index error, not a parse error. With
            // the two-element example, iIndex 2 also gets ERR_SEAL_INDEX_INVALID.
            if( ids == null || iIndex >= ids.Count )
            {
                iRet = (uint)Global.ERR_SEAL_INDEX_INVALID;
                return "";
            }
            iRet = 0;
            return (string)ids[(int)iIndex];
        }

        public static uint SignByServer( string strSessionID, string strPermissionID, string strSealID )
        {
            uint iRet = 0;
            CallServer( "signByServer", ref iRet, "sessionID", strSessionID, "permissionID", strPermissionID, "sealID", strSealID );
            return iRet;
        }

        public static string GetIncreaseDataID( string strSessionID, string strCertSN, ref uint iRet )
        {
            return CallServer( "increaseDataID", ref iRet, "sessionID", strSessionID, "certSN", strCertSN );
        }

        public static uint ReleasePermission( string strSessionID, UInt64 strPermissionID )
        {
            uint iRet = 0;
            // The 64-bit permission ID is sent as decimal text, the same form
            // GetPermissionIDFromServer parses.
            CallServer( "release", ref iRet, "sessionID", strSessionID, "permissionID", strPermissionID.ToString() );
            return iRet;
        }
    }
}
