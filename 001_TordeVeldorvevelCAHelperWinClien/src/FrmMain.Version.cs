/*
 * Checks for a newer build and starts the upgrader. The two [JSFunctin] check methods run the same
 * background job: read config.xml into BaseData.mCurrentApp, post to the getVersion endpoint with
 * the app's time, and compare the first returned version with the current one. The result goes
 * into the shared fields mCurrentVersionInfo, mCurrentVersionUrl and mCurrentVersionCompulsory,
 * and the page hears of it through showCheckedVersion. WinCheckVersion reports either way, while
 * WinCheckVersionLoad reports only when a newer version exists. WinUpgrade depends on a check
 * having already set mCurrentVersionUrl; it passes that value to xwinupgrade.exe and then exits
 * the application.
 */
using TordeVel.dorvevel.CAHelper.WinClient.Base;
using TordeVel.dorvevel.CAHelper.WinClient.BLL;
using TordeVel.dorvevel.CAHelper.WinClient.Models;
using TordeVel.dorvevel.CAHelper.WinClient.Utils;
using MiniBlinkPinvoke;
using Newtonsoft.Json;
using System;
using System.CodeDom;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;

namespace TordeVel.dorvevel.CAHelper.WinClient
{
    public partial class FrmMain : FrmBase
    {
        [JSFunctin]
        public void WinCheckVersion()
        {
            // The work runs as a started Task, so the calling script returns at once, and the
            // reply comes later through WinCheckVersionNotify.
            var task = new Task(() =>
            {
                var objPath = Application.StartupPath + "\\config.xml";
                if (File.Exists(objPath))
                {
                    var xmlDoc = new XmlDocument();
                    try
                    {
                        // If loading fails, the error is only logged and xmlDoc stays empty.
                        // SelectSingleNode then finds no root, and the default block below fills
                        // in the app data.
                        xmlDoc.Load(objPath);
                    }
                    catch (Exception ex)
                    {
                        this.Log($"版本配置读取异常：{ex.Message}");
                    }
                    var root = xmlDoc.SelectSingleNode("root");
                    if (root != null)
                    {
                        var xAppInfo = root.SelectSingleNode("app");
                        if (xAppInfo != null)
                        {
                            // This replaces mCurrentApp on every call where config.xml has an app
                            // node. A missing version attribute falls back to BaseData.AppVersion,
                            // and a missing time node leaves time null.
                            BaseData.mCurrentApp = new MdApp()
                            {
                                id = xAppInfo.Attributes["id"]?.Value,
                                version = xAppInfo.Attributes["version"]?.Value ?? BaseData.AppVersion,
                                time = xAppInfo.SelectSingleNode("time")?.InnerText,
                            };
                        }
                    }
                }

                // This default applies only when no earlier call and no config entry set
                // mCurrentApp, so a value from an earlier run is kept.
                if (BaseData.mCurrentApp == null)
                {
                    BaseData.mCurrentApp = new MdApp()
                    {
                        id = "",
                        version = BaseData.AppVersion,
                        time = "2020-10-07 12:12:12",
                    };
                }

                try
                {
                    var time = BaseData.mCurrentApp != null ? BaseData.mCurrentApp.time : "2020-10-07 15:05:10";
                    // The stored time goes into the query string as it is. A null time produces an
                    // empty time parameter.
                    var url = $"{API_URL}/getVersion?filetype=1&cacomp=0&time={time}";

                    var result = "";
                    var b = NetworkHelper.PostAsync(url, null, "", ref result);
                    if (b)
                    {
                        if (result.Length > 0)
                        {
                            var rsv = JsonConvert.DeserializeObject<JsVersionData>(result);
                            // Only data[0] is used for the version comparison, so the server's
                            // first entry is treated as the newest.
                            if (rsv != null && rsv.data.Count > 0)
                            {
                                var rsv_file_info = rsv.data[0];
                                // Version's constructor throws for empty or non-dotted text. The
                                // outer catch then logs it, and the page gets no reply.
                                var cur_version = new Version(BaseData.mCurrentApp.version);
                                var newest_version = new Version(rsv_file_info.version);
                                // Version compares each part as a number. For example, "1.2.10"
                                // against "1.2.9" gives 10 > 9, a positive result, so an update is
                                // reported. A plain string comparison would order these the other
                                // way.
                                if (newest_version.CompareTo(cur_version) > 0)
                                {
                                    mCurrentVersionInfo = $"发现新版本 {rsv_file_info.version}";
                                    // This stores the request URL itself, not a download link, as
                                    // Base64. The time can contain a space, and the Base64
                                    // alphabet has none, so the value reaches the upgrader as a
                                    // single command-line argument.
                                    mCurrentVersionUrl = Convert.ToBase64String(Encoding.UTF8.GetBytes(url));

                                    try
                                    {
                                        // The compulsory flag comes from the last entry, while the
                                        // version came from the first. If reading it throws, the
                                        // empty catch leaves the flag from an earlier check in
                                        // place.
                                        mCurrentVersionCompulsory = rsv.data[rsv.data.Count - 1].isCompulsory.ToString();
                                    }
                                    catch
                                    {

                                    }
                                }
                                else
                                {
                                    // This clears the message so the notify methods treat the app
                                    // as up to date. The URL and compulsory fields are left as
                                    // they were.
                                    mCurrentVersionInfo = "";
                                }

                                rsv.data.Clear();
                            }
                        }
                        result = "";
                    }

                    // A failure in the notify step is logged on its own, apart from the failures
                    // of the version request.
                    try
                    {
                        WinCheckVersionNotify();
                    }
                    catch (Exception ex)
                    {
                        this.Log($"版本更新提示异常：{ex.Message}");
                    }
                }
                catch (Exception ex)
                {
                    this.Log($"获取版本信息异常：{ex.Message}");
                }
            });
            task.Start();
        }

        public void WinCheckVersionNotify()
        {
            // If the request failed or returned nothing, mCurrentVersionInfo still holds the
            // result of an earlier check, or null if none ran, and that value is reported.
            var info = mCurrentVersionInfo;
            if (string.IsNullOrEmpty(info))
            {
                // A null or empty message becomes the up-to-date text, so this method always sends
                // the page some text.
                info = Uri.EscapeDataString("当前已是最新版本！");
            }
            else
            {
                info = Uri.EscapeDataString(mCurrentVersionInfo);
            }
            // Invoke runs the script call through mb. The message was percent-encoded first, so
            // the page side must decode it.
            this.mb.Invoke(new Action(() =>
            {
                // The second argument is 1 when a newer version was found and 0 otherwise. The
                // third argument is the compulsory flag as text, empty or left over from an
                // earlier check if none was set.
                mb.InvokeJS($"showCheckedVersion('{info}',{(string.IsNullOrEmpty(mCurrentVersionInfo) ? 0 : 1)},'{mCurrentVersionCompulsory}');");
            }));
        }


        /// <summary>
        /// This matches WinCheckVersion except for its final call, which is
        /// WinCheckVersionLoadNotify. That call makes the check silent unless an update exists.
        /// </summary>
        [JSFunctin]
        public void WinCheckVersionLoad()
        {
            var task = new Task(() =>
            {
                var objPath = Application.StartupPath + "\\config.xml";
                if (File.Exists(objPath))
                {
                    var xmlDoc = new XmlDocument();
                    try
                    {
                        xmlDoc.Load(objPath);
                    }
                    catch (Exception ex)
                    {
                        this.Log($"版本配置读取异常：{ex.Message}");
                    }
                    var root = xmlDoc.SelectSingleNode("root");
                    if (root != null)
                    {
                        var xAppInfo = root.SelectSingleNode("app");
                        if (xAppInfo != null)
                        {
                            BaseData.mCurrentApp = new MdApp()
                            {
                                id = xAppInfo.Attributes["id"]?.Value,
                                version = xAppInfo.Attributes["version"]?.Value ?? BaseData.AppVersion,
                                time = xAppInfo.SelectSingleNode("time")?.InnerText,
                            };
                        }
                    }
                }

                if (BaseData.mCurrentApp == null)
                {
                    BaseData.mCurrentApp = new MdApp()
                    {
                        id = "",
                        version = BaseData.AppVersion,
                        time = "2020-10-07 12:12:12",
                    };
                }

                try
                {
                    var time = BaseData.mCurrentApp != null ? BaseData.mCurrentApp.time : "2020-10-07 15:05:10";
                    var url = $"{API_URL}/getVersion?filetype=1&cacomp=0&time={time}";

                    var result = "";
                    var b = NetworkHelper.PostAsync(url, null, "", ref result);
                    if (b)
                    {
                        if (result.Length > 0)
                        {
                            var rsv = JsonConvert.DeserializeObject<JsVersionData>(result);
                            if (rsv != null && rsv.data.Count > 0)
                            {
                                var rsv_file_info = rsv.data[0];
                                var cur_version = new Version(BaseData.mCurrentApp.version);
                                var newest_version = new Version(rsv_file_info.version);
                                if (newest_version.CompareTo(cur_version) > 0)
                                {
                                    mCurrentVersionInfo = $"发现新版本 {rsv_file_info.version}";
                                    mCurrentVersionUrl = Convert.ToBase64String(Encoding.UTF8.GetBytes(url));

                                    try
                                    {
                                        mCurrentVersionCompulsory = rsv.data[rsv.data.Count - 1].isCompulsory.ToString();
                                    }
                                    catch
                                    {

                                    }
                                }
                                else
                                {
                                    mCurrentVersionInfo = "";
                                }

                                rsv.data.Clear();
                            }
                        }
                        result = "";
                    }

                    try
                    {
                        WinCheckVersionLoadNotify();
                    }
                    catch (Exception ex)
                    {
                        this.Log($"版本更新提示异常：{ex.Message}");
                    }
                }
                catch (Exception ex)
                {
                    this.Log($"获取版本信息异常：{ex.Message}");
                }
            });
            task.Start();
        }
        /// <summary>
        /// When there is no message, this returns without calling the page, so nothing is shown
        /// while the app is current.
        /// </summary>
        public void WinCheckVersionLoadNotify()
        {
            var info = mCurrentVersionInfo;
            if (string.IsNullOrEmpty(info))
            {
                return;
            }
            else
            {
                info = Uri.EscapeDataString(mCurrentVersionInfo);
            }
            this.mb.Invoke(new Action(() =>
            {
                // This point is reached only with a non-empty message, so the second argument here
                // is always 1.
                mb.InvokeJS($"showCheckedVersion('{info}',{(mCurrentVersionInfo.Length == 0 ? 0 : 1)},'{mCurrentVersionCompulsory}');");
            }));
        }

        [JSFunctin]
        public void WinUpgrade()
        {
            // mCurrentVersionUrl is set only when a check found a newer version. Until then, this
            // shows the up-to-date alert.
            if (string.IsNullOrEmpty(mCurrentVersionUrl))
            {
                this.showAlert("系统提示", "当前已是最新版本！", null);
                return;
            }
            // Path.Combine：Mono 启动程序时不映射路径中的 "\"，更新程序须知道自己所在的目录
            var cFileName = Path.Combine(Application.StartupPath, "xwinupgrade.exe");

            // 否则就开启 
            if (File.Exists(cFileName))
            {
                var si = new ProcessStartInfo();
                si.FileName = cFileName;
                // The upgrader receives the Base64 request URL as its only argument.
                si.Arguments = mCurrentVersionUrl;
                si.WindowStyle = ProcessWindowStyle.Minimized;
                Process.Start(si);
                // The tray icon is hidden before exit, and isExit is set before Application.Exit,
                // so the flag is already true when exit handling runs.
                if (mNotifyIcon != null) this.mNotifyIcon.Visible = false;
                isExit = true;
                Application.Exit();
            }
            else
            {
                this.showAlert("系统提示", "更新软件不存在，无法更新！", null);
                return;
            }
        }

    }
}
