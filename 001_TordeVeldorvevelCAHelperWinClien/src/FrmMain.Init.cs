using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using TordeVel.dorvevel.CAHelper.WinClient.Base;
using TordeVel.dorvevel.CAHelper.WinClient.BLL;
using TordeVel.dorvevel.CAHelper.WinClient.Models;

namespace TordeVel.dorvevel.CAHelper.WinClient
{
    /// <summary>
    /// 页面就绪后的初始化：本地数据、开机启动、CA锁检测、版本检测、CA锁监测程序
    /// </summary>
    public partial class FrmMain : FrmBase
    {
        /// <summary>
        /// 驱动下载任务
        /// </summary>
        private Task mDownloadTask = null;
        /// <summary>
        /// 当前CA锁的驱动已下载安装（CA锁变化时清除）
        /// </summary>
        private bool mIsCurrentDownloaded = false;
        /// <summary>
        /// CA锁与CA软件处理
        /// </summary>
        private SoftwareProc mSoftwareProc = new SoftwareProc();
        /// <summary>
        /// 页面CA信息调用
        /// </summary>
        private InvokeCS mInvokeCS = null;

        /// <summary>
        /// 加载本地数据，并在其他程序修改数据文件时重新加载
        /// </summary>
        private void initWatcher()
        {
            try
            {
                initXmlDB();
            }
            catch (Exception ex)
            {
                this.Log("数据库加载异常：" + ex.Message);
            }
            watcher = new FileSystemWatcher(Application.StartupPath, "Interop.db.dll");
            watcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size | NotifyFilters.FileName;
            watcher.Changed += watcher_Changed;
            watcher.Created += watcher_Changed;
            watcher.EnableRaisingEvents = true;
        }

        private void watcher_Changed(object sender, FileSystemEventArgs e)
        {
            //本程序写入时不重新加载
            if (BaseData.DbIsWriting) return;
            //Mono同时派发一次写入的多个事件，逐个加载
            lock (watcher)
            {
                try
                {
                    initXmlDB();
                }
                catch (Exception ex)
                {
                    this.Log("数据库加载异常：" + ex.Message);
                }
            }
        }

        /// <summary>
        /// 开机启动（当前用户）
        /// </summary>
        private void initRun()
        {
            try
            {
                using (RegistryKey run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                {
                    run.SetValue("xwinclient", Application.ExecutablePath);
                }
            }
            catch (Exception ex)
            {
                this.Log("开机启动设置异常：" + ex.Message);
            }
        }

        /// <summary>
        /// CA锁检测：后台扫描，CA锁变化时检测其驱动，程序退出时结束
        /// </summary>
        private void initDevice()
        {
            mInvokeCS = new InvokeCS(mb);
            Task task = new Task(() =>
            {
                while (mScanUsbKeyState)
                {
                    try
                    {
                        MdCAUsbKey usbKey = mSoftwareProc.GetCurrUsbKeyInfo();
                        if (usbKey?.ID != mCurrentUsbKey?.ID)
                        {
                            mCurrentUsbKey = usbKey;
                            mIsCurrentDownloaded = false;
                            if (mCurrentUsbKey != null)
                            {
                                new UsbKeyCheckState() { owner = this }.CheckUsbKeyClient();
                            }
                            else
                            {
                                this.mb.Invoke(new Action(() => { this.mb.InvokeJS("showCA(0);"); }));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        this.Log("CA锁检测异常：" + ex.Message);
                    }
                    Thread.Sleep(3000);
                }
            }, TaskCreationOptions.LongRunning);
            task.Start();
        }

        /// <summary>
        /// 版本检测（有新版本时提示）
        /// </summary>
        private void initVersion()
        {
            WinCheckVersionLoad();
        }

        /// <summary>
        /// 启动CA锁监测程序（未运行时）
        /// </summary>
        private void initService()
        {
            try
            {
                Process[] processes = TordeVel.Dorvevel.CAHelper.WinService2.ProcessHelper.GetProcessesByName("xwinservice");
                if (processes == null || processes.Length == 0)
                {
                    //Mono按启动路径查找程序的配置文件，此路径不用“\”
                    string exeName = Path.Combine(Application.StartupPath, "xwinservice.exe");
                    if (File.Exists(exeName))
                    {
                        Process.Start(exeName);
                    }
                }
            }
            catch (Exception ex)
            {
                this.Log("CA锁监测程序启动异常：" + ex.Message);
            }
        }

        /// <summary>
        /// 驱动安装后保存CA软件列表
        /// </summary>
        private void saveCASoftware(MdCASoftware software)
        {
            mCurrentCASoftwareList.RemoveAll(s => s.companyId == software.companyId);
            mCurrentCASoftwareList.Add(software);
            //监视事件晚于DbIsWriting清除才到达，本程序写入时暂停监视
            watcher.EnableRaisingEvents = false;
            writeXmlDB();
            watcher.EnableRaisingEvents = true;
        }

        private sealed partial class UsbKeyCheckState
        {
            /// <summary>
            /// 驱动未安装：重新读取CA锁，下载安装驱动
            /// </summary>
            private void bg()
            {
                owner.updateClientRes();
                completeAction?.Invoke();
            }
        }
    }
}
