/*
 * Declares the COM contracts of a PDF seal control: the standard object-safety interface, through
 * which a scripting host asks whether the control may be scripted or initialized, and a dispatch
 * interface listing the operations scripts call by dispatch ID. Neither interface holds state or
 * logic; implementing classes supply the behavior. Many members return a string and pass a numeric
 * status back through a ref parameter, so a caller reads both.
 */
using System;
using System.Runtime.InteropServices;

namespace PdfSealCtrl
{
	/// <summary>
	/// The GUID must match the system's IObjectSafety IID exactly, and the IUnknown-based layout
	/// gives a plain vtable, so the member order here fixes the slot order and must not change.
	/// </summary>
	[Guid("CB5BDC81-93C1-11CF-8F20-00805F2CD064")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IObjectSafety
	{
		/// <summary>
		/// PreserveSig keeps the HRESULT as the int return instead of letting the runtime turn a
		/// failing HRESULT into an exception; the ref ints carry option bit masks for the interface
		/// named by riid.
		/// </summary>
		[PreserveSig]
		int GetInterfaceSafetyOptions(ref Guid riid, ref int pdwSupportedOptions, ref int pdwEnabledOptions);

		/// <summary>
		/// dwOptionsSetMask selects which option bits this call changes, and dwEnabledOptions gives
		/// the new values for those bits.
		/// </summary>
		[PreserveSig]
		int SetInterfaceSafetyOptions(ref Guid riid, int dwOptionsSetMask, int dwEnabledOptions);
	}

    /// <summary>
    /// With no InterfaceType attribute, the runtime default of a dual interface applies; script
    /// callers bind by the DispId numbers, which run 1 to 40 without repeats, so renumbering or
    /// reusing one breaks existing callers.
    /// </summary>
    public interface PDFSealCtrl_Interface
    {
		[DispId(1)]
		bool Infosec_OpenPDF(string strPdfPath);
		[DispId(2)]
		void Infosec_ClosePDF();
		[DispId(3)]
		int Infosec_SignSeal(string strSignedPdfPath, string strSignCert, int iPage, int iPosX, int iPosY, string strImgPath, int isRsa, int isMulSign, int fileSize);
		[DispId(4)]
		int Infosec_GetSealCount();
		[DispId(5)]
		string Infosec_GetSignFieldName(int iIndex);
		[DispId(6)]
		UInt32 Infosec_GetSealPostion(string name, ref int ipage, ref float fbottom, ref float fleft, ref float fwidth, ref float fheight);
		[DispId(7)]
		int Infosec_VerifySign(string fieldName, bool isVerifyUI);
		[DispId(8)]
		int Infosec_RevokeSign(string strPdfFile, string fieldName);
		[DispId(9)]
		string Infosec_GetSignCert(string fieldName);
		[DispId(10)]
		void Infosec_SetServerIPAddr(string strIPAddr, UInt32 ulPort);   //设置主站IP地址
		[DispId(11)]
		string Infosec_GetSealFromSvr(string strUsrCert, ref int iRet);   //根据用户证书从服务器获取印章数据
		[DispId(12)]
		string Infosec_GetPicFromSeal(string strSealData, ref int iRet);   //印章转换成图片
		[DispId(13)]
		int Infosec_SignPkcs7(string strSignedPdfPath, string strSignCert, int iPage, int iPosX, int iPosY, string imgPath, int isRsa, int isMulSign, int fileSize);   //加盖PKCS7电子印章
		[DispId(14)]
		int Infosec_AddEdgeSeal(string strInPdfPath, string strOutPdfPath, string strSealData, string strCertData, int isRsa, int isPkcs7);   //加盖骑缝章
		[DispId(15)]
		int Infosec_GetSignType(string fieldName);	//获取签章类型(RSA、SM2、PKCS7、EGK)
		[DispId(16)]
		int Infosec_ShedCryptDocument(string strPdfPath);   //对文档加密
		[DispId(17)]
		int Infosec_SetTextWaterMark(string strPdfPath, string strWaterMarkText, int iPage, float fLeft, float fBottom, int iFontSize, int iColor, int iRotation);   //设置文字水印
		[DispId(18)]
		string Infosec_GetSignInfo(string strPath, ref UInt32 ulErrCode);   //获取电子印章信息
		[DispId(19)]
		string Infosec_GetSealInfo(ref UInt32 ulErrCode);   //获取控件中最近一次盖章的印章信息
		[DispId(20)]
		UInt32 Infosec_FindByKeyword(string strPath, string strKeyword, ref int iPage, ref int iPosX, ref int iPosY);  //根据关键字查找
		[DispId(21)]
		int Infosec_IsHasWord(int iPage, int iLeft, int iTop, int iRight, int iBottom);//判断指定区域是否存在文字
		[DispId(22)]
		string Infosec_GetSigner(string fieldName);   //获取印章签章者
		[DispId(23)]
		string Infosec_GetSignTime(string fieldName);  //获取盖章时间
		[DispId(24)]
		int Infosec_SetImageWaterMark(string strPdfPath,int iPage,string strImageData,float fLeft,float fBottom);    //设置图片水印
		//服务器签章相关的函数
		[DispId(25)]
		string Infosec_GetPdfDataFromServer(string strSessionID, ref UInt32 iRet);
		[DispId(26)]
		string Infosec_GetPdfDiffDataFromServer(string strSessionID, UInt32 iSignedNum, ref UInt32 iSignCount, ref UInt32 iRet);
		[DispId(27)]
		string Infosec_GetPermissionIDFromServer(string strSessionID, UInt32 iSignedNum, ref UInt64 iPermissionID, ref UInt32 iRet);
		[DispId(28)]
		UInt32 Infosec_SaveDiffDataToServer(string strSessionID, string strIncreaseID, string strDiffData, string strStamperInf);
		[DispId(29)]
		int Infosec_AddTextAnnotation(string strPdfPath,int iPage,int iXPos,int iYPos,string strAnnotation,string strAuthor,string fontName,float fontSize,int fontStyle,string fontColor, string backColor,int iAlpha,bool bHasBorder,int iRadius);   //添加文字注释
		//服务器签章相关的函数接口
		[DispId(30)]
		UInt32 Infosec_RegisterCSign(string strPdfUrl, string strSessionID, UInt32 iIsUkey, string strIDNum, string strSignCoordinate, string strKeyword, UInt32 iTimeout,string strPdfHash,string strCallback);
		[DispId(31)]
		string Infosec_GetSignerInfo(string strSealID, string strSessionID, ref UInt32 iRet);
		[DispId(32)]
		string Infosec_GetIncreaseID(string strSignerInfo, UInt32 iIndex, ref UInt32 iRet);
		[DispId(33)]
		UInt32 Infosec_SignByServer(string strSessionID, string strPermissionID, string strSealID);
		[DispId(34)]
		UInt32 Infosec_ReleasePermission(string strSessionID, UInt64 strPermissionID);
		[DispId(35)]
		string Infosec_GetErrCode(UInt32 iErrCode);
		[DispId(36)]
		string Infosec_GetIncreaseDataID(string strSessionID, string strCertSN, ref UInt32 iRet);
		[DispId(37)]
		string Infosec_GetDiffData(string fieldName, ref UInt32 iRet);
		[DispId(38)]
		string Infosec_GetSignedPdfFromServer(string strSessionID, ref UInt32 iRet);
		//书签相关的函数接口
		[DispId(39)]
		int Infosec_FindBookmark(string strBookMark, ref int iPage, ref float fPosX, ref float fPosY);
		[DispId(40)]
		int Infosec_AddBookmark(string strPdfPath, string strRootBookMark, string strBookMark, int iPage, float fPosX, float fPosY);
	}
}
