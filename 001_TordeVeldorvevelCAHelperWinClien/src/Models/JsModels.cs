using System;
using System.Collections.Generic;

namespace TordeVel.dorvevel.CAHelper.WinClient.Models
{
    /// <summary>
    /// getVersion 返回数据
    /// </summary>
    public class JsVersionData
    {
        /// <summary>
        /// Lower-case member names mirror the field names of the getVersion data, so renaming one
        /// leaves it unfilled.
        /// </summary>
        public DateTime time { get; set; }
        public List<JsVersionFile> data { get; set; }
    }

    /// <summary>
    /// getVersion 版本项
    /// </summary>
    public class JsVersionFile
    {
        public string name { get; set; }
        public string version { get; set; }
        /// <summary>
        /// isCompulsory and isxz are numbers, while the other flags such as isallfb are kept as
        /// text.
        /// </summary>
        public int isCompulsory { get; set; }
        public string qdcomp { get; set; }
        public string productcode { get; set; }
        public string isallfb { get; set; }
        public int isxz { get; set; }
        public string remark { get; set; }
        public string pname { get; set; }
        /// <summary>
        /// One entry for each downloadable file of this version item.
        /// </summary>
        public List<JsVersionFileUrl> files { get; set; }
    }

    /// <summary>
    /// 版本项文件
    /// </summary>
    public class JsVersionFileUrl
    {
        public string url { get; set; }
    }

    /// <summary>
    /// getTools 工具项
    /// </summary>
    public class JsTool
    {
        /// <summary>
        /// Members mirror the getTools fields, following the same naming rule as the version
        /// models.
        /// </summary>
        public int id { get; set; }
        public string imageUrl { get; set; }
        public string name { get; set; }
        public string fbsj { get; set; }
        public string version { get; set; }
        public string size { get; set; }
        public string pname { get; set; }
        public string url { get; set; }
    }
}
