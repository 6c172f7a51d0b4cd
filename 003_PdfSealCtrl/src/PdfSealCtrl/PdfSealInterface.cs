/*
 * Exposes PDF sealing, verification, watermark, annotation, bookmark and server-session operations
 * from a Windows Forms user control with a fixed COM GUID, and answers the IObjectSafety queries a
 * COM host makes before scripting or initializing it. Nearly every Infosec_ method passes its
 * arguments unchanged to a static PDFSESignature method and returns its result. Any document state
 * managed by the open, close and is-opened calls is therefore held by that static class, not by
 * this control. Several wrappers turn a ref result code into a string return. Infosec_RevokeSign
 * and Infosec_AddEdgeSeal add their own open, close, check and file-delete steps around those
 * calls.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Net.Mail;
using System.IO;

namespace PdfSealCtrl
{
    /// <summary>
    /// Fixes the COM class identifier; a different value would no longer match existing
    /// registrations or pages that create the control by this GUID.
    /// </summary>
    [Guid("31C1F652-33D9-467A-B1F2-8FFF12D034E9")]
    public class PdfSealInterface : System.Windows.Forms.UserControl, IObjectSafety, PDFSealCtrl_Interface
    {
        //*********************************************
        //实现ObjectSafe对象安全接口
        //*********************************************
        private const string _IID_IDispatch = "{00020400-0000-0000-C000-000000000046}";
        /// <summary>
        /// Each IID is kept in uppercase braced form because the safety methods compare against
        /// riid.ToString("B").ToUpper().
        /// </summary>
        private const string _IID_IDispatchEx = "{A6EF9860-C720-11D0-9337-00A0C90DCAA9}";
        private const string _IID_IPersistStorage = "{0000010A-0000-0000-C000-000000000046}";
        private const string _IID_IPersistStream = "{00000109-0000-0000-C000-000000000046}";
        private const string _IID_IPersistPropertyBag = "{37D84F60-42CB-11CE-8135-00AA004BB851}";
        /// <summary>
        /// The two option bits are combined with | when both are reported, giving 3.
        /// </summary>
        private const int INTERFACESAFE_FOR_UNTRUSTED_CALLER = 0x00000001;
        private const int INTERFACESAFE_FOR_UNTRUSTED_DATA = 0x00000002;
        private const int S_OK = 0;
        /// <summary>
        /// unchecked is required because 0x80004005 is above int.MaxValue, so the HRESULT is stored
        /// as a negative int.
        /// </summary>
        private const int E_FAIL = unchecked((int)0x80004005);
        private const int E_NOINTERFACE = unchecked((int)0x80004002);

        /// <summary>
        /// Both flags are read by the Get and Set safety methods; each gates one category of IIDs.
        /// </summary>
        private bool _fSafeForScripting = true;
        private bool _fSafeForInitializing = true;

        public PdfSealInterface()
        {
        }

        ~PdfSealInterface()
        {
        }

        #region IObjectSafety 成员

        /// <summary>
        /// Reports both option bits as supported for every IID, then enables only the category's
        /// bit. For example, IDispatch gives enabled 1, IPersistStream gives 2, and an unlisted IID
        /// returns E_NOINTERFACE with pdwEnabledOptions left as passed in.
        /// </summary>
        public int GetInterfaceSafetyOptions(
            ref Guid riid,
            ref int pdwSupportedOptions,
            ref int pdwEnabledOptions)
        {
            int retval = E_FAIL;

            string iid = riid.ToString("B").ToUpper();
            // Assigned before the switch, so even an unlisted IID comes back with supported
            // options set to 3.
            pdwSupportedOptions = INTERFACESAFE_FOR_UNTRUSTED_CALLER |
                INTERFACESAFE_FOR_UNTRUSTED_DATA;

            switch( iid )
            {
                case _IID_IDispatch:
                case _IID_IDispatchEx:
                retval = S_OK;
                pdwEnabledOptions = 0;
                if( _fSafeForScripting == true )
                    pdwEnabledOptions = INTERFACESAFE_FOR_UNTRUSTED_CALLER;
                break;
                case _IID_IPersistStorage:
                case _IID_IPersistStream:
                case _IID_IPersistPropertyBag:
                retval = S_OK;
                pdwEnabledOptions = 0;
                if( _fSafeForInitializing == true )
                    pdwEnabledOptions = INTERFACESAFE_FOR_UNTRUSTED_DATA;
                break;
                default:
                retval = E_NOINTERFACE;
                break;
            }

            return retval;
        }

        /// <summary>
        /// Accepts a request only when the masked enabled bits equal exactly the category's single
        /// bit. For IDispatch, mask 3 with enabled 1 gives 1 and returns S_OK. Enabled 3 gives 3,
        /// and mask 0 gives 0; both keep E_FAIL.
        /// </summary>
        public int SetInterfaceSafetyOptions(
            ref Guid riid,
            int dwOptionSetMask,
            int dwEnabledOptions)
        {
            int retval = E_FAIL;

            string iid = riid.ToString("B").ToUpper();

            switch( iid )
            {
                case _IID_IDispatch:
                case _IID_IDispatchEx:
                // Masking first ignores enabled bits the caller did not mark in dwOptionSetMask.
                if( ( dwEnabledOptions & dwOptionSetMask )
                     != INTERFACESAFE_FOR_UNTRUSTED_CALLER )
                    break;
                if( _fSafeForScripting == true )
                    retval = S_OK;
                break;
                case _IID_IPersistStorage:
                case _IID_IPersistStream:
                case _IID_IPersistPropertyBag:
                if( ( dwEnabledOptions & dwOptionSetMask )
                     != INTERFACESAFE_FOR_UNTRUSTED_DATA )
                    break;
                if( _fSafeForInitializing == true )
                    retval = S_OK;
                break;
                default:
                retval = E_NOINTERFACE;
                break;
            }

            return retval;
        }

        /// <summary>
        /// Ignores riid and always reports the caller bit as supported and the data bit as enabled.
        /// </summary>
        public void GetInterfacceSafyOptions( int riid, out int pdwSupportedOptions, out int pdwEnabledOptions )
        {
            pdwSupportedOptions = INTERFACESAFE_FOR_UNTRUSTED_CALLER;
            pdwEnabledOptions = INTERFACESAFE_FOR_UNTRUSTED_DATA;
        }

        #endregion

        /// <summary>
        /// The result is whatever PDFSESignature.OpenPdf returns; later per-field calls are passed
        /// no path, only a field name or index.
        /// </summary>
        public bool Infosec_OpenPDF( string strPdfPath )
        {
            return PDFSESignature.OpenPdf( strPdfPath );
        }

        public void Infosec_ClosePDF()
        {
            PDFSESignature.ClosePdf();
        }

        public bool Infosec_PdfIsOpened()
        {
            return PDFSESignature.PdfIsOpened();
        }

        /// <summary>
        /// Passes every argument through unchanged, so the meaning of the int flags and the
        /// returned code is defined by PDFSESignature.SignSeal.
        /// </summary>
        public int Infosec_SignSeal( string strSignedPdfPath, string strSignCert, int iPage, int iPosX, int iPosY, string imgPath, int isRsa, int isMulSign, int fileSize )
        {
            return PDFSESignature.SignSeal( strSignedPdfPath, strSignCert, iPage, iPosX, iPosY, imgPath, isRsa,  isMulSign,  fileSize );
        }

        public int Infosec_SignPkcs7( string strSignedPdfPath, string strSignCert, int iPage, int iPosX, int iPosY, string imgPath, int isRsa, int isMulSign, int fileSize )
        {
            return PDFSESignature.SignPkcs7( strSignedPdfPath, strSignCert, iPage, iPosX, iPosY, imgPath, isRsa, isMulSign, fileSize );
        }

        public int Infosec_GetSealCount()
        {
            return PDFSESignature.GetSealCount();
        }

        public string Infosec_GetSignFieldName( int iIndex )
        {
            return PDFSESignature.GetSignatureName( iIndex );
        }

        /// <summary>
        /// The page and rectangle are written back through the ref arguments; the uint return is
        /// the call's status.
        /// </summary>
        public uint Infosec_GetSealPostion( string name, ref int ipage, ref float fbottom, ref float fleft, ref float fwidth, ref float fheight )
        {
            return PDFSESignature.GetSealPostion( name, ref ipage, ref fbottom, ref fleft, ref fwidth, ref fheight );
        }

        public int Infosec_VerifySign( string fieldName, bool isVerifyUI )
        {
            return PDFSESignature.Verify( fieldName, isVerifyUI );
        }

        /// <summary>
        /// Returns the diff data as a string and the status through iRet; the string starts empty,
        /// so it stays empty unless GetDiffData assigns it.
        /// </summary>
        public string Infosec_GetDiffData( string fieldName, ref uint iRet )
        {
            string diffDatastr = "";
            iRet = PDFSESignature.GetDiffData( fieldName, ref diffDatastr );
            return diffDatastr;
        }

        /// <summary>
        /// Closes any open document first, then refuses edge seals with Global.ERR_EDGESEAL_REVOKE
        /// before DeleteSeal is reached. Otherwise DeleteSeal is called with 0 as its third
        /// argument.
        /// </summary>
        public int Infosec_RevokeSign( string strPdfFile, string fieldName )
        {
            // Closing here means DeleteSeal and IsEdgeSeal work on strPdfFile without a document
            // still held open by PDFSESignature.
            if( PDFSESignature.PdfIsOpened() ) PDFSESignature.ClosePdf();
            if( PDFSESignature.IsEdgeSeal( strPdfFile, fieldName ) )
            {
                return Global.ERR_EDGESEAL_REVOKE;
            }
            return ( PDFSESignature.DeleteSeal( strPdfFile, fieldName, 0 ) );
        }

        /// <summary>
        /// Only the certificate string reaches the caller; it stays empty unless GetSignCert fills
        /// it through the ref argument.
        /// </summary>
        public string Infosec_GetSignCert( string fieldName )
        {
            string cert = "";
            PDFSESignature.GetSignCert( fieldName, ref cert );
            return cert;
        }

        public void Infosec_SetServerIPAddr( string strIPAddr, uint ulPort )
        {
            PDFSESignature.SetServerIPAddr( strIPAddr, ulPort );
        }

        /// <summary>
        /// Same pattern as the other string getters: data comes back as the return value and the
        /// status through iRet.
        /// </summary>
        public string Infosec_GetSealFromSvr( string strUsrCert, ref int iRet )
        {
            string retSeal = "";
            iRet = PDFSESignature.GetSealDataFromSvr( strUsrCert, ref retSeal );
            return retSeal;
        }

        public string Infosec_GetPicFromSeal( string strSealData, ref int iRet )
        {
            string imgData = "";
            iRet = PDFSESignature.GetPicFromSeal( strSealData, ref imgData );
            return imgData;
        }

        /// <summary>
        /// Runs in order: AddEdgeImage writes strOutPdfPath from the input, a nonzero code deletes
        /// that output and returns. Otherwise the output is opened, SignEdgeSeal runs with the
        /// input path, and the document is closed. The output file is then deleted and the signing
        /// code returned.
        /// </summary>
        public int Infosec_AddEdgeSeal( string strInPdfPath, string strOutPdfPath, string strSealData, string strCertData, int isRsa, int isPkcs7 )
        {
            int iRet = PDFSESignature.AddEdgeImage( strInPdfPath, strOutPdfPath, strSealData );
            if( iRet != 0 )
            {
                File.Delete( strOutPdfPath );
                return iRet;
            }
            // Opening the output before SignEdgeSeal makes it the document PDFSESignature
            // currently holds; the open result is not checked.
            Infosec_OpenPDF( strOutPdfPath );
            iRet = PDFSESignature.SignEdgeSeal( strInPdfPath, strSealData, strCertData, isRsa );
            // The close comes before File.Delete so the file is no longer held open when it is
            // removed.
            Infosec_ClosePDF();
            File.Delete( strOutPdfPath );
            return iRet;
        }

        public int Infosec_GetSignType( string fieldName )
        {
            return PDFSESignature.GetSignType( fieldName );
        }

        public int Infosec_ShedCryptDocument( string strPdfPath )
        {
            return PDFSESignature.ShedCryptDocument( strPdfPath );
        }

        public int Infosec_SetTextWaterMark( string strPdfPath, string strWaterMarkText, int iPage, float fLeft, float fBottom, int iFontSize, int iColor, int iRotation )
        {
            return PDFSESignature.SetTextWaterMark( strPdfPath, strWaterMarkText, iPage, fLeft, fBottom, iFontSize, iColor, iRotation );
        }

        public int Infosec_SetImageWaterMark( string strPdfPath, int iPage, string strImageData, float fLeft, float fBottom )
        {
            return PDFSESignature.SetImageWaterMark( strPdfPath, iPage, strImageData, fLeft, fBottom );
        }

        /// <summary>
        /// Error status comes back through ulErrCode, and the information itself is the return
        /// value.
        /// </summary>
        public string Infosec_GetSignInfo( string strPath, ref uint ulErrCode )
        {
            return PDFSESignature.GetSignInfo( strPath, ref ulErrCode );
        }

        public string Infosec_GetSealInfo( ref uint ulErrCode )
        {
            return PDFSESignature.GetSealInfo( ref ulErrCode );
        }

        /// <summary>
        /// The found page and position are written through the ref arguments; the uint return is
        /// the status.
        /// </summary>
        public uint Infosec_FindByKeyword( string strPath, string strKeyword, ref int iPage, ref int iPosX, ref int iPosY )
        {
            return PDFSESignature.FindByKeyword( strPath, strKeyword, ref iPage, ref iPosX, ref iPosY );
        }

        public int Infosec_IsHasWord( int iPage, int iLeft, int iBottom, int iRight, int iTop )
        {
            return PDFSESignature.IsHasWordInArea( iPage, iLeft, iBottom, iRight, iTop );
        }

        public string Infosec_GetSigner( string fieldName )
        {
            return PDFSESignature.GetSignerStr( fieldName );
        }

        public string Infosec_GetSignTime( string fieldName )
        {
            return PDFSESignature.GetSignStrTime( fieldName );
        }

        /// <summary>
        /// All formatting arguments, including colors as strings and iAlpha, are forwarded
        /// unchanged to PDFSESignature.AddTextAnnotation.
        /// </summary>
        public int Infosec_AddTextAnnotation( string strPdfPath, int iPage, int iXPos, int iYPos, string strAnnotation, string strAuthor, string fontName, float fontSize, int fontStyle, string fontColor, string backColor, int iAlpha, bool bHasBorder, int iRadius )
        {
            return PDFSESignature.AddTextAnnotation( strPdfPath, iPage, iXPos, iYPos, strAnnotation, strAuthor, fontName, fontSize, fontStyle, fontColor, backColor, iAlpha, bHasBorder, iRadius );
        }

        public string Infosec_GetPdfDataFromServer( string strSessionID, ref uint iRet )
        {
            return PDFSESignature.GetPdfDataFromServer( strSessionID, ref iRet );
        }

        public string Infosec_GetSignedPdfFromServer( string strSessionID, ref uint iRet )
        {
            return PDFSESignature.GetSignedPdfFromServer( strSessionID, ref iRet );
        }

        /// <summary>
        /// Besides the diff data string, the server's signature count comes back through iSignCount
        /// and the status through iRet.
        /// </summary>
        public string Infosec_GetPdfDiffDataFromServer( string strSessionID, uint iSignedNum, ref uint iSignCount, ref uint iRet )
        {
            return PDFSESignature.GetPdfDiffDataFromServer( strSessionID, iSignedNum, ref iSignCount, ref iRet );
        }

        /// <summary>
        /// The permission ID comes back as a UInt64 through the ref argument, the same type
        /// Infosec_ReleasePermission takes.
        /// </summary>
        public string Infosec_GetPermissionIDFromServer( string strSessionID, uint iSignedNum, ref UInt64 iPermissionID, ref uint iRet )
        {
            return PDFSESignature.GetPermissionIDFromServer( strSessionID, iSignedNum, ref iPermissionID, ref iRet );
        }

        /// <summary>
        /// Returns the status code directly, not through a ref argument.
        /// </summary>
        public uint Infosec_SaveDiffDataToServer( string strSessionID, string strIncreaseID, string strDiffData, string strStamperInfo )
        {
            return PDFSESignature.SaveDiffDataToServer( strSessionID, strIncreaseID, strDiffData, strStamperInfo );
        }

        public uint Infosec_RegisterCSign( string strPdfUrl, string strSessionID, uint iIsUkey, string strIDNum, string strSignCoordinate, string strKeyword, uint iTimeout, string strPdfHash, string strCallback )
        {
            return PDFSESignature.RegisterCSign( strPdfUrl, strSessionID, iIsUkey, strIDNum, strSignCoordinate, strKeyword, iTimeout, strPdfHash, strCallback );
        }

        public string Infosec_GetSignerInfo( string strSealID, string strSessionID, ref uint iRet )
        {
            return PDFSESignature.GetSignerInfo( strSealID, strSessionID, ref iRet );
        }

        public string Infosec_GetIncreaseID( string strSignerInfo, uint iIndex, ref uint iRet )
        {
            return PDFSESignature.GetIncreaseID( strSignerInfo, iIndex, ref iRet );
        }

        public uint Infosec_SignByServer( string strSessionID, string strPermissionID, string strSealID )
        {
            return PDFSESignature.SignByServer( strSessionID, strPermissionID, strSealID );
        }

        public string Infosec_GetIncreaseDataID( string strSessionID, string strCertSN, ref uint iRet )
        {
            return PDFSESignature.GetIncreaseDataID( strSessionID, strCertSN, ref iRet );
        }

        /// <summary>
        /// Takes the numeric permission ID, such as the one written by
        /// Infosec_GetPermissionIDFromServer, despite the parameter's str prefix.
        /// </summary>
        public uint Infosec_ReleasePermission( string strSessionID, UInt64 strPermissionID )
        {
            return PDFSESignature.ReleasePermission( strSessionID, strPermissionID );
        }


        /// <summary>
        /// Turns one of the numeric codes returned by the other calls into its string form through
        /// PDFSESignature.GetErrCode.
        /// </summary>
        public string Infosec_GetErrCode( uint iErrCode )
        {
            return PDFSESignature.GetErrCode( iErrCode );
        }

        /// <summary>
        /// The bookmark's page and coordinates are written through the ref arguments, and the int
        /// return is the status.
        /// </summary>
        public int Infosec_FindBookmark( string strBookMark, ref int iPage, ref float fPosX, ref float fPosY )
        {
            return PDFSESignature.FindBookmark( strBookMark, ref iPage, ref fPosX, ref fPosY );
        }

        public int Infosec_AddBookmark( string strPdfPath, string strRootBookMark, string strBookMark, int iPage, float fPosX, float fPosY )
        {
            return PDFSESignature.AddBookmark( strPdfPath, strRootBookMark, strBookMark, iPage, fPosX, fPosY );
        }

        private delegate void InvokeHandler( object obj );
    }
}
