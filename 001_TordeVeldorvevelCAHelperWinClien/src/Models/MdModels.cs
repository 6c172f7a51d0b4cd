using System;

namespace TordeVel.dorvevel.CAHelper.WinClient.Models
{
    /// <summary>
    /// CA锁（USBKEY）
    /// </summary>
    public class MdCAUsbKey
    {
        /// <summary>
        /// Plain data holder in which every member is text, so absent values stay null.
        /// </summary>
        public string ID { get; set; }
        public string VID { get; set; }
        public string PID { get; set; }
        public string CompanyCode { get; set; }
        public string CompanyName { get; set; }
        public string ShortName { get; set; }
        public string ProductCode { get; set; }
        public string ShortcutName { get; set; }
        public string UninstallName { get; set; }
    }

    /// <summary>
    /// CA证书颁发者
    /// </summary>
    public class MdCAUsbKeyIssuer
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// CA证书
    /// </summary>
    public class MdCACertificate
    {
        /// <summary>
        /// Dates are kept as text and are not parsed.
        /// </summary>
        public string EffectiveDate { get; set; }
        public string ExpirationDate { get; set; }
        public string Issuer { get; set; }
        public string Subject { get; set; }
    }

    /// <summary>
    /// 软件公共信息（本地数据库 item）
    /// </summary>
    public class MdSoftware
    {
        /// <summary>
        /// Plain holder for one local database item. Every member is text and may be null.
        /// </summary>
        public string id { get; set; }
        public string name { get; set; }
        public string fileName { get; set; }
        public string version { get; set; }
        public string productCode { get; set; }
        public string updateTime { get; set; }
        public string md5 { get; set; }
        public string instPath { get; set; }
        public string uninPath { get; set; }
        public string description { get; set; }
        public string companyId { get; set; }
        public string companyCode { get; set; }
        public string companyName { get; set; }
        public string sourcePath { get; set; }
    }

    /// <summary>
    /// 文档控件客户端
    /// </summary>
    public class MdOcxSoftware : MdSoftware
    {
    }

    /// <summary>
    /// 签名验签客户端
    /// </summary>
    public class MdSignSoftware : MdSoftware
    {
        /// <summary>
        /// Members used only by signing clients. The shared members come from MdSoftware.
        /// </summary>
        public string instSoftware { get; set; }
        public string updateType { get; set; }
        public string uninstallType { get; set; }
        public string shortcutName { get; set; }
        public string uninstallName { get; set; }
    }

    /// <summary>
    /// CA证书客户端（驱动）
    /// </summary>
    public class MdCASoftware : MdSoftware
    {
        /// <summary>
        /// 打包工具（安装方式）
        /// </summary>
        public string packTool { get; set; }
        /// <summary>
        /// Same extra members as MdSignSoftware except instSoftware, plus packTool above.
        /// </summary>
        public string updateType { get; set; }
        public string uninstallType { get; set; }
        public string shortcutName { get; set; }
        public string uninstallName { get; set; }
    }

    /// <summary>
    /// 数据文件（Interop.*.dll）
    /// </summary>
    [Serializable]
    public class MdData
    {
        /// <summary>
        /// Base64(UTF-8)内容
        /// </summary>
        public string Content { get; set; }
        /// <summary>
        /// Serializable lets the whole object, including this timestamp, go through .NET
        /// serialization.
        /// </summary>
        public DateTime datetime { get; set; }
    }

    /// <summary>
    /// 业务链接
    /// </summary>
    public class MdLink
    {
        /// <summary>
        /// Program sets each of these to "" when the link attribute is missing, so they are never
        /// null there.
        /// </summary>
        public string Title { get; set; }
        public string WebUrl { get; set; }
        public string ImgUrl { get; set; }
    }

    /// <summary>
    /// 工具
    /// </summary>
    public class MdTool
    {
        public string ID { get; set; }
        public string ImgUrl { get; set; }
        public string ToolName { get; set; }
        public string FbTime { get; set; }
        public string Version { get; set; }
        public string ToolSize { get; set; }
        public string DbName { get; set; }
        public string DownUrl { get; set; }
    }

    /// <summary>
    /// 程序信息（config.xml root/app）
    /// </summary>
    public class MdApp
    {
        /// <summary>
        /// Program fills id and version from the attributes of root/app and time from its child
        /// element. Each is null when absent.
        /// </summary>
        public string id { get; set; }
        public string version { get; set; }
        public string time { get; set; }
    }

    /// <summary>
    /// 快捷方式
    /// </summary>
    public class ShortcutDescription
    {
        public string TargetPath { get; set; }
        public string Arguments { get; set; }
        public string WorkDir { get; set; }
    }
}
