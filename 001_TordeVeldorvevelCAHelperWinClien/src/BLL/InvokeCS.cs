using System;
using MiniBlinkPinvoke;
using TordeVel.dorvevel.CAHelper.WinClient.Models;

namespace TordeVel.dorvevel.CAHelper.WinClient.BLL
{
    /// <summary>
    /// 页面CA信息调用
    /// </summary>
    public class InvokeCS
    {
        private BlinkBrowser mb;

        /// <summary>
        /// 当前CA锁已安装的CA软件，未安装时为null
        /// </summary>
        public MdCASoftware deviceCasoftware = null;

        public InvokeCS(BlinkBrowser mb)
        {
            this.mb = mb;
        }

        /// <summary>
        /// 下载开始前，在页面显示已知的CA软件信息
        /// </summary>
        /// <param name="sign">下载任务标识</param>
        public void LoadDownloadInfo(string sign)
        {
            string js;
            if (deviceCasoftware != null)
            {
                js = "showCA(2);showCAInfo('" + Uri.EscapeDataString(deviceCasoftware.companyName ?? "") + "','" + Uri.EscapeDataString(deviceCasoftware.name ?? "") + "');";
            }
            else
            {
                js = "showCA(1);changeCa2progressIndex(0);showCA2ProgressInfo('" + Uri.EscapeDataString("正在获取驱动信息") + "');";
            }
            mb.Invoke(new Action(() => { mb.InvokeJS(js); }));
        }
    }
}
