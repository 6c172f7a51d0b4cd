using System.Collections.Generic;
using System.Reflection;
using TordeVel.dorvevel.CAHelper.WinClient.Models;

namespace TordeVel.dorvevel.CAHelper.WinClient.Base
{
    /// <summary>
    /// 全局数据
    /// </summary>
    public static class BaseData
    {
        /// <summary>
        /// 窗口缩放（系统缩放比例）
        /// </summary>
        public static double WindowZoom = 1;

        /// <summary>
        /// 业务办理链接（config.xml）
        /// </summary>
        public static List<MdLink> LinkList = new List<MdLink>();

        /// <summary>
        /// 工具列表
        /// </summary>
        public static List<MdTool> ToolList = new List<MdTool>();

        /// <summary>
        /// 当前程序信息（config.xml）
        /// </summary>
        public static MdApp mCurrentApp = null;

        /// <summary>
        /// 程序版本
        /// </summary>
        public static string AppVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();

        /// <summary>
        /// 本地数据正在写入
        /// </summary>
        public static bool DbIsWriting = false;
    }
}
