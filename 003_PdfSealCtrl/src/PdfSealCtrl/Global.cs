/*
 * Defines the module's error codes as static ints and pairs each with a Chinese message in
 * ErrInfoTable. Callers report failures by code, and GetErrorMsg turns a code back into text by
 * scanning the table in order. A code that has no table entry still works as a code but yields an
 * empty message, so the constants and the table have to be kept in step.
 */
namespace PdfSealCtrl
{
    class Global
    {
        /// <summary>
        /// The codes run consecutively from 0x60001001 to 0x6000101D. Each value is below
        /// int.MaxValue, so the unchecked cast changes nothing and every code stays positive. That
        /// matters when GetErrorMsg compares the codes against a uint.
        /// </summary>
        public static int ERR_PDF_ISENCRYPTED = unchecked((int)0x60001001);
        public static int ERR_IMAGE_DATA = unchecked((int)0x60001002);
        public static int ERR_PDF_NOOPENED = unchecked((int)0x60001003);
        public static int ERR_FIELDNAME_NOEXIST = unchecked((int)0x60001004);  //域名不存在
        public static int ERR_SEAL_INDEX_INVALID = unchecked((int)0x60001005);  //印章索引无效
        public static int ERR_SEAL_NOTLAST = unchecked((int)0x60001006);  //签章不是最后一个
        public static int ERR_SEAL_TYPE_INVALID = unchecked((int)0x60001007);  //印章类型无效
        public static int ERR_SEAL_ISEMPTY = unchecked((int)0x60001008);  //印章为空
        public static int ERR_PDF_STAMPER = unchecked((int)0x60001009);  //创建印模失败
        public static int ERR_REMOVE_SEAL = unchecked((int)0x6000100A);  //移除印章失败
        public static int ERR_ARGUMENTS_BAD = unchecked((int)0x6000100B);  //参数无效
        public static int ERR_PAGE_NOTENOUGH = unchecked((int)0x6000100C); //页码无效
        public static int ERR_PAGE_ADDIMAGE = unchecked((int)0x6000100D); //插入图片失败
        public static int ERR_EDGESEAL_REVOKE = unchecked((int)0x6000100E);  //移除骑缝章失败
        public static int ERR_SIGNINFO_INVALID = unchecked((int)0x6000100F);  //签章信息无效
        public static int ERR_KEYWORD_NOTEXIST = unchecked((int)0x60001010);  //关键字不存在
        public static int ERR_SEAL_INVALID = unchecked((int)0x60001011);  //印章无效
        public static int ERR_ADD_ANNOTATION = unchecked((int)0x60001012); //增加批注失败
        public static int ERR_SIGNTIME_OVERRANGE = unchecked((int)0x60001013);  //签名时间不在印章有效期内
        public static int ERR_TEXTWATER_FONTSIZE = unchecked((int)0x60001014); //文字水印字体大小不在范围内
        public static int ERR_TEXTWATER_ADD = unchecked((int)0x60001015); //增加文字水印失败
        public static int ERR_STREAM_OPEN = unchecked((int)0x60001016); //流文件打开失败
        public static int ERR_GETSEALPIC = unchecked((int)0x60001017); //获取签章图片失败
        public static int ERR_MULTISIGNED_NOTREMOVED = unchecked((int)0x60001018);   //会签禁止撤销
        public static int ERR_BASE64DATA_INVALID = unchecked((int)0x60001019); //base64数据错误
        public static int ERR_CERTTIME_OVERRANGE = unchecked((int)0x6000101A); //当前时间不在证书有效期内
        public static int ERR_TIMESTAMP_CONNECT = unchecked((int)0x6000101B); //电子盖章服务器无法连接
        public static int ERR_SIGNCERT_NOTEXIST = unchecked((int)0x6000101C);  //签名证书不存在
        public static int ERR_BOOKMARK_NOTEXIST = unchecked((int)0x6000101D);  //印章书签不存在

        /// <summary>
        /// Static field initializers run in textual order, so the code fields above are already set
        /// when this array is built. If the table were moved above them, it would be filled with
        /// zero codes.
        /// </summary>
        public static ErrorInfo[] ErrInfoTable = { 
                        new ErrorInfo(ERR_PDF_ISENCRYPTED, "文件已被加密"),
                        new ErrorInfo(ERR_IMAGE_DATA, "图片数据无效"),
                        new ErrorInfo(ERR_PDF_NOOPENED, "PDF未打开"),
                        new ErrorInfo(ERR_FIELDNAME_NOEXIST, "域名不存在"),
                        new ErrorInfo(ERR_SEAL_INDEX_INVALID, "印章索引无效"),
                        new ErrorInfo(ERR_SEAL_NOTLAST, "签章不是最后一个"),
                        new ErrorInfo(ERR_SEAL_TYPE_INVALID, "印章类型无效"),
                        new ErrorInfo(ERR_SEAL_ISEMPTY, "印章为空"),
                        new ErrorInfo(ERR_PDF_STAMPER, "创建印模失败"),
                        new ErrorInfo(ERR_REMOVE_SEAL, "移除印章失败"),
                        new ErrorInfo(ERR_ARGUMENTS_BAD, "参数无效"),
                        new ErrorInfo(ERR_PAGE_NOTENOUGH, "页码无效"),
                        new ErrorInfo(ERR_PAGE_ADDIMAGE, "插入图片失败"),
                        new ErrorInfo(ERR_PAGE_ADDIMAGE, "插入图片失败"),
                        new ErrorInfo(ERR_EDGESEAL_REVOKE, "移除骑缝章失败"),
                        new ErrorInfo(ERR_SIGNINFO_INVALID, "签章信息无效"),
                        new ErrorInfo(ERR_KEYWORD_NOTEXIST, "关键字不存在"),
                        new ErrorInfo(ERR_SEAL_INVALID, "印章无效"),
                        new ErrorInfo(ERR_ADD_ANNOTATION, "增加批注失败"),
                        new ErrorInfo(ERR_SIGNTIME_OVERRANGE, "签名时间不在印章有效期内"),
                        new ErrorInfo(ERR_TEXTWATER_FONTSIZE, "文字水印字体大小不在范围内"),
                        new ErrorInfo(ERR_TEXTWATER_ADD, "增加文字水印失败"),
                        new ErrorInfo(ERR_STREAM_OPEN, "流文件打开失败"),
                        new ErrorInfo(ERR_GETSEALPIC, "获取签章图片失败"),
                        new ErrorInfo(ERR_MULTISIGNED_NOTREMOVED, "会签禁止撤销"),
                        new ErrorInfo(ERR_BASE64DATA_INVALID, "BASE64数据错误"),
                        new ErrorInfo(ERR_CERTTIME_OVERRANGE, "当前时间不在证书有效期内"),
                        new ErrorInfo(ERR_TIMESTAMP_CONNECT, "电子盖章服务器无法连接"),
                        new ErrorInfo(ERR_SIGNCERT_NOTEXIST, "签名证书不存在"),
                        new ErrorInfo(ERR_BOOKMARK_NOTEXIST, "印章书签不存在"),
        
        };
        /// <summary>
        /// Linear search that returns the message of the first entry whose code matches. Comparing
        /// the int ErrorNo with the uint argument promotes both to long, so a positive code matches
        /// its unsigned value. For example, GetErrorMsg(0x6000100B), which is 1610616843, returns
        /// the invalid-arguments message.
        /// </summary>
        public static string GetErrorMsg(uint iErrCode)
        {
            for (int i = 0; i < ErrInfoTable.Length; i++)
            {
                if (ErrInfoTable[i].ErrorNo == iErrCode)
                    return ErrInfoTable[i].ErrorMsg;
            }

            // Codes with no table entry give an empty string rather than an exception.
            return "";
        }
    }
}
