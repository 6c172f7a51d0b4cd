using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using Newtonsoft.Json;
using TordeVel.Dorvevel.CAHelper.WinService2.Models;
using TordeVel.dorvevel.CAHelper.WinClient.Base;
using TordeVel.dorvevel.CAHelper.WinClient.Models;
using TordeVel.dorvevel.CAHelper.WinClient.Utils;

namespace TordeVel.dorvevel.CAHelper.WinClient.BLL
{
    /// <summary>
    /// CA锁与CA软件处理
    /// </summary>
    public class SoftwareProc
    {
        private const string UninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        private const string UninstallPath32 = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\";

        /// <summary>
        /// CA锁列表（getCacomp），加载成功后不再请求
        /// </summary>
        private List<MdCAUsbKey> mUsbKeyList = null;

        /// <summary>
        /// 最近一次检测到的CA锁
        /// </summary>
        private MdCAUsbKey mCurrentUsbKey = null;

        /// <summary>
        /// 获取当前插入的CA锁，未插入时为null
        /// </summary>
        public MdCAUsbKey GetCurrUsbKeyInfo()
        {
            if (mUsbKeyList == null)
            {
                string ret = "";
                if (NetworkHelper.PostAsync(FrmBase.API_URL + "/getCacomp", null, "", ref ret) && ret.Length > 0)
                {
                    mUsbKeyList = JsonConvert.DeserializeObject<List<JsCacomp>>(ret)?.Select(c => new MdCAUsbKey
                    {
                        ID = c.id.ToString(),
                        VID = c.cavid,
                        PID = c.capid,
                        CompanyCode = c.cacode,
                        CompanyName = c.compname,
                        ShortName = c.shortname,
                        ProductCode = c.productCode,
                        ShortcutName = c.deskname,
                        UninstallName = c.delfname
                    }).ToList();
                }
            }
            mCurrentUsbKey = USBHelper.CheckedUsbKey(mUsbKeyList);
            return mCurrentUsbKey;
        }

        /// <summary>
        /// 当前CA锁驱动的卸载注册表路径，未安装时为null
        /// </summary>
        public string GetCurrMainRegPath()
        {
            string productCode = mCurrentUsbKey?.ProductCode;
            if (string.IsNullOrEmpty(productCode)) return null;
            if (RegistryHelper.IsExists(Registry.LocalMachine, UninstallPath + productCode)) return UninstallPath + productCode;
            if (RegistryHelper.IsExists(Registry.LocalMachine, UninstallPath32 + productCode)) return UninstallPath32 + productCode;
            return null;
        }

        /// <summary>
        /// 从卸载注册表读取已安装的CA软件，未安装时为null
        /// </summary>
        public MdCASoftware CacheCASoftware(string companyId, string regPath)
        {
            if (regPath == null) return null;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(regPath))
            {
                if (key == null) return null;
                MdCAUsbKey usbKey = mCurrentUsbKey?.ID == companyId ? mCurrentUsbKey : null;
                return new MdCASoftware
                {
                    id = "",
                    companyId = companyId,
                    companyCode = usbKey?.CompanyCode,
                    companyName = usbKey?.CompanyName,
                    productCode = usbKey?.ProductCode,
                    description = "",
                    shortcutName = usbKey?.ShortcutName,
                    fileName = key.GetValue("DisplayName")?.ToString(),
                    sourcePath = key.GetValue("InstallSource")?.ToString(),
                    packTool = "",
                    instPath = key.GetValue("InstallLocation")?.ToString(),
                    name = key.GetValue("DisplayName")?.ToString(),
                    uninPath = key.GetValue("UninstallString")?.ToString(),
                    uninstallName = usbKey?.UninstallName,
                    updateTime = key.GetValue("InstallDate")?.ToString(),
                    updateType = "0",
                    uninstallType = "0",
                    md5 = "",
                    version = key.GetValue("DisplayVersion")?.ToString()
                };
            }
        }
    }
}
