using System.Resources;

namespace TordeVel.dorvevel.CAHelper.WinClient.Base
{
    /// <summary>
    /// 资源帮助
    /// </summary>
    public class ResourceHelper
    {
        /// <summary>
        /// 读取字符串资源（页面、脚本、数据）
        /// </summary>
        public static string getHtml(string ns, string name)
        {
            ResourceManager rm = new ResourceManager(ns, typeof(ResourceHelper).Assembly);
            return rm.GetString(name);
        }
    }
}
