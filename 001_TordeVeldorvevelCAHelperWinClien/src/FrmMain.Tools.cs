/*
 * Handles calls from the page script that are marked JSFunctin. It downloads and installs tools,
 * plays a batch repair progress sequence, and renders the tool list as HTML. It also sets up the
 * borderless form and posts driver progress messages. UsbKeyCheckState finds the product code for
 * the current key, first from a serialized data file and then from an embedded resource, and
 * checks the Windows Uninstall registry for it. Work runs on background tasks, but script calls go
 * back through mb.Invoke. The shared state is testActionRunning, BaseData.ToolList, and the
 * owner's mCurrentUsbKey and mCurrentCASoftware.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using TordeVel.dorvevel.CAHelper.WinClient.Base;
using TordeVel.dorvevel.CAHelper.WinClient.Models;
using TordeVel.dorvevel.CAHelper.WinClient.Utils;
using Microsoft.Win32;
using MiniBlinkPinvoke;
using Newtonsoft.Json;

namespace TordeVel.dorvevel.CAHelper.WinClient
{
    public partial class FrmMain : FrmBase
    {
        #region WinClient检测修复相关
        /// <summary>
        /// 工具的下载安装
        /// </summary>
        [JSFunctin]
        public void WinToolDownAction(string action, string id, string exceTool, string url)
        {
            // While WinTestActionAll has testActionRunning set, download requests are dropped
            // silently with no message to the page.
            if (testActionRunning) return;

            // Only the action "az" produces a confirmation text; for any other action tips stays
            // empty and the method does nothing.
            string tips = "";
            if (action == "az")
            {
                tips = "确定下载并安装吗？";
            }

            if (tips.Length > 0)
            {
                showConfrim("系统提示", tips, delegate ()
                {
                    // State 1 goes to the page before the background task is created, so the
                    // button changes as soon as the user confirms.
                    this.mb.Invoke(new Action(() =>
                    {
                        this.mb.InvokeJS("tool_downbtn_loading('" + id + "',1);");
                    }));

                    // The task is created here and started at the end of the callback, so the
                    // download and install run off the confirming thread.
                    Task task = new Task(() =>
                    {
                        string fileName = "";
                        // Downloads are kept in tmps\tools under the startup folder, and the
                        // folder is created on first use.
                        string tmpPath = Application.StartupPath + "\\tmps\\tools";
                        if (!Directory.Exists(tmpPath))
                        {
                            Directory.CreateDirectory(tmpPath);
                        }
                        // A malformed url makes the Uri constructor throw, which ends the task
                        // before any download, install or count post.
                        Uri u = new Uri(url);
                        //获取下载链接的文件名
                        string fName = SystemHelper.GetFileName(url);
                        //获取文件扩展名
                        string fType = Path.GetExtension(fName).ToLower();
                        //下载
                        var downLoadData = NetworkHelper.DownloadDataAsync(url);
                        // Reading Result blocks this worker until the download finishes; with no
                        // data the save and install are skipped, but the count post below still
                        // runs.
                        if (downLoadData != null && downLoadData.Result.Length > 0)
                        {
                            //本地保存路径
                            string localPath = tmpPath + "\\" + fName;
                            // FileMode.Create overwrites an existing file of the same name, so
                            // downloading the same tool again replaces the earlier copy.
                            using (FileStream fs = new FileStream(localPath, FileMode.Create))
                            {
                                //写入
                                fs.Write(downLoadData.Result, 0, downLoadData.Result.Length);
                                fs.Dispose();
                            }

                            // The extension was lowercased above, so "SETUP.EXE" qualifies, while
                            // "tool.zip" is saved and reported as state 2 but never installed.
                            if (fType.EndsWith("exe") || fType.EndsWith("msi"))
                            {
                                fileName = localPath;
                            }

                            this.mb.Invoke(new Action(() =>
                            {
                                this.mb.InvokeJS("tool_downbtn_loading('" + id + "',2);");
                            }));
                        }

                        // fileName is non-empty only for a saved .exe or .msi, so this block is
                        // the install path.
                        if (fileName.Length > 0)
                        {
                            // An empty installer type becomes "其他", which matches no case below
                            // and therefore goes to Install4Default.
                            if (exceTool.Length == 0)
                                exceTool = "其他";

                            string installInfo = "";

                            // State 3 is sent before the installer call and state 4 only after it
                            // returns, so the page shows the install as running for the whole
                            // call.
                            this.mb.Invoke(new Action(() =>
                            {
                                this.mb.InvokeJS("tool_downbtn_loading('" + id + "',3);");
                            }));

                            // The match is exact and case-sensitive; a value such as "nsis" falls
                            // to the default installer, and every helper gets an empty second
                            // argument.
                            switch (exceTool)
                            {
                                case "Microsoft Windows Installer":
                                    InstallHelper.Install4MicrosoftWindowsInstaller(fileName, "", ref installInfo);
                                    break;
                                case "NSIS":
                                    InstallHelper.Install4Nsis(fileName, "", ref installInfo);
                                    break;
                                case "Inno Setup":
                                    InstallHelper.Install4InnoSetup(fileName, "", ref installInfo);
                                    break;
                                case "WISE":
                                    InstallHelper.Install4WISEInstaller(fileName, "", ref installInfo);
                                    break;
                                default:
                                    InstallHelper.Install4Default(fileName, "", ref installInfo);
                                    break;
                            }

                            // The helper fills installInfo through ref, and a log entry is written
                            // only when it returns some text.
                            if (installInfo.Length > 0)
                            {
                                Log("工具安装记录：" + installInfo);
                            }

                            this.mb.Invoke(new Action(() =>
                            {
                                this.mb.InvokeJS("tool_downbtn_loading('" + id + "',4);");
                            }));
                        }

                        //下载量统计
                        string url1 = API_URL + "/setDownLoadToolRecord?id=" + id;
                        string ret1 = "";
                        NetworkHelper.PostAsync(url1, null, "", ref ret1);
                    });
                    task.Start();
                }, null);
            }
        }

        //一键修复操作
        [JSFunctin]
        public void WinTestActionAll(string ids)
        {
            // A second request during a run only gets this alert and does not start another run.
            if (testActionRunning)
            {
                showAlert("系统提示", "系统正在修复中，请耐心等待。", null);
            }
            else
            {
                // Surrounding commas are trimmed and empty entries dropped, so ",3,,5," gives
                // ["3","5"], while an empty or comma-only string does nothing.
                string[] idArray = ids.Trim(",".ToCharArray()).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (idArray.Length > 0)
                {
                    // The flag is set on the calling thread before the task starts, so a call
                    // arriving straight after sees the run as active.
                    testActionRunning = true;

                    // Integer division means the steps do not always reach 100; 3 ids give 33 each
                    // and end at 99, and more than 100 ids give a step of 0.
                    int tmpProgress = 100 / idArray.Length;

                    Task task = new Task(() =>
                    {
                        int lastPrg = 0;

                        foreach (string id in idArray)
                        {
                            // Progress adds up across ids; with 4 ids the values sent are 25, 50,
                            // 75 and 100.
                            lastPrg += tmpProgress;

                            // Copying into per-step locals gives each closure fixed values,
                            // unaffected by later changes to lastPrg.
                            string tmpId = id;
                            int prg = lastPrg;

                            this.mb.Invoke(new Action(() =>
                            {
                                this.mb.InvokeJS("wincheck_setinfo('" + tmpId + "','" + prg + "','<span style=\"color:#da3e3e;\">检查中</span>');");
                            }));

                            // Each id is held for one second, so a run of n ids takes about n
                            // seconds before completion.
                            Thread.Sleep(1000);
                        }

                        // The flag is cleared before the completion script runs, so new repair or
                        // download requests are accepted from this point on.
                        testActionRunning = false;
                        this.mb.Invoke(new Action(() =>
                        {
                            this.mb.InvokeJS("winEnv_fix_complete('');");
                        }));
                    });
                    task.Start();
                    // The concatenation sends "wincheck_setbtn();wincheck_setprogress(0)" as a
                    // single script to update the button and reset progress.
                    this.mb.Invoke(new Action(() =>
                    {
                        this.mb.InvokeJS("wincheck_setbtn();" + "wincheck_setprogress(0)");
                    }));
                }
            }
        }

        //一键修复操作报警方法
        [JSFunctin]
        public void WinTestActionAllAlert(string msg)
        {
            // Uses the same running guard as WinTestActionAll; when idle, the page's own message
            // is shown as the alert text.
            if (testActionRunning)
            {
                showAlert("系统提示", "系统正在修复中，请耐心等待。", null);
            }
            else
                showAlert("系统提示", msg, null);
        }
        #endregion

        /// <summary>
        /// 刷新工具列表
        /// </summary>
        [JSFunctin]
        public void WinToolsRefresh()
        {
            //加载数据
            string url = API_URL + "/getTools";
            string ret = "";
            // If the request fails, the cached BaseData.ToolList is left as it is and is rendered
            // below unchanged.
            bool b = NetworkHelper.PostAsync(url, null, "", ref ret);
            if (b)
            {
                if (ret.Length > 0)
                {
                    // The list is cleared only for a non-empty response; if deserialization then
                    // throws, the cache stays empty and the exception propagates.
                    BaseData.ToolList.Clear();
                    List<JsTool> list = JsonConvert.DeserializeObject<List<JsTool>>(ret);
                    if (list != null && list.Count > 0)
                    {
                        foreach (JsTool item in list)
                        {
                            // Each JSON item maps to one MdTool, and the numeric id is converted
                            // to a string for the element ids used in the HTML.
                            BaseData.ToolList.Add(new MdTool
                            {
                                ID = item.id.ToString(),
                                ImgUrl = item.imageUrl,
                                ToolName = item.name,
                                FbTime = item.fbsj,
                                Version = item.version,
                                ToolSize = item.size,
                                DbName = item.pname,
                                DownUrl = item.url
                            });
                        }
                        list.Clear();
                    }
                }
                ret = "";
            }

            StringBuilder sb = new StringBuilder();
            bool hasItem = false;
            // This branch runs whenever the cache has entries, even if none of them has a download
            // link; in that case an empty string is sent to the page.
            if (BaseData.ToolList != null && BaseData.ToolList.Count > 0)
            {
                foreach (MdTool item in BaseData.ToolList)
                {
                    //只要有下载链接的才显示
                    if (item.DownUrl != null && item.DownUrl.Trim().Length > 0)
                    {
                        // Each tool becomes one row, and its button passes ID, DbName and DownUrl
                        // to the page function tool_downbtn_action, with the button id built as
                        // "tbtn_" plus ID.
                        sb.AppendLine("<div class='tools-item'><div class='tools-img'><img src='" + item.ImgUrl + "' /></div><div class='tools-info'><h1>" + item.ToolName + "</h1><p><span>版本：<em>v" + item.Version + "</em></span><span>更新：<em>" + item.FbTime + "</em></span></p></div><div class='tools-size'>" + item.ToolSize + "</div><div class='tools-btn'><span id='tbtn_" + item.ID + "' onclick='tool_downbtn_action(" + item.ID + ",\"" + item.DbName + "\",\"" + item.DownUrl + "\")'>下载安装</span></div></div>");
                    }
                }
                hasItem = true;
            }
            else
            {
                // When the cache is null or empty, a placeholder with an inline image and a "no
                // tools" caption is rendered instead.
                sb.AppendLine("<div class='no-tools'><img src='data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAAEQAAAA1CAYAAAD4bU3WAAAAGXRFWHRTb2Z0d2FyZQBBZG9iZSBJbWFnZVJlYWR5ccllPAAAAyNpVFh0WE1MOmNvbS5hZG9iZS54bXAAAAAAADw/eHBhY2tldCBiZWdpbj0i77u/IiBpZD0iVzVNME1wQ2VoaUh6cmVTek5UY3prYzlkIj8+IDx4OnhtcG1ldGEgeG1sbnM6eD0iYWRvYmU6bnM6bWV0YS8iIHg6eG1wdGs9IkFkb2JlIFhNUCBDb3JlIDYuMC1jMDAzIDc5LjE2NDUyNywgMjAyMC8xMC8xNS0xNzo0ODozMiAgICAgICAgIj4gPHJkZjpSREYgeG1sbnM6cmRmPSJodHRwOi8vd3d3LnczLm9yZy8xOTk5LzAyLzIyLXJkZi1zeW50YXgtbnMjIj4gPHJkZjpEZXNjcmlwdGlvbiByZGY6YWJvdXQ9IiIgeG1sbnM6eG1wPSJodHRwOi8vbnMuYWRvYmUuY29tL3hhcC8xLjAvIiB4bWxuczp4bXBNTT0iaHR0cDovL25zLmFkb2JlLmNvbS94YXAvMS4wL21tLyIgeG1sbnM6c3RSZWY9Imh0dHA6Ly9ucy5hZG9iZS5jb20veGFwLzEuMC9zVHlwZS9SZXNvdXJjZVJlZiMiIHhtcDpDcmVhdG9yVG9vbD0iQWRvYmUgUGhvdG9zaG9wIDIyLjEgKFdpbmRvd3MpIiB4bXBNTTpJbnN0YW5jZUlEPSJ4bXAuaWlkOjE2MkE2MTRFNzdGRjExRUJBQTAwOUFDMzMyMEVCMTFDIiB4bXBNTTpEb2N1bWVudElEPSJ4bXAuZGlkOjE2MkE2MTRGNzdGRjExRUJBQTAwOUFDMzMyMEVCMTFDIj4gPHhtcE1NOkRlcml2ZWRGcm9tIHN0UmVmOmluc3RhbmNlSUQ9InhtcC5paWQ6MTYyQTYxNEM3N0ZGMTFFQkFBMDA5QUMzMzIwRUIxMUMiIHN0UmVmOmRvY3VtZW50SUQ9InhtcC5kaWQ6MTYyQTYxNEQ3N0ZGMTFFQkFBMDA5QUMzMzIwRUIxMUMiLz4gPC9yZGY6RGVzY3JpcHRpb24+IDwvcmRmOlJERj4gPC94OnhtcG1ldGE+IDw/eHBhY2tldCBlbmQ9InIiPz6Y/3K3AAAHiUlEQVR42uybe2wUVRTGZ9sCpYW2ElpaikWKaCCIAZ+JlcQYo9EQ/EMToxE1iGAiiaBGFEWEKBJEY4yiQlRMRA0q6j+IaKKCUfCVKBpf9EFJ3y3l0ScteH7Duc1l2G1nZ5fdinuSj9nZeezc737ncc+U0PHjx53/kKUJcnXbfLp+IN52lWCZbuNh5wuWC74Q9ApaBE2Cd08HIaFYFVJeXu5uS0tLC2XznmCmdfgVOX5vkPvK/dK5XnC3/f2xY8dOzGSaO5c3C94fdApRMjZDRnd3t3PgwAFzaIEcWxfgfiWy+RIymLDDhw87tbW1TkVFhVNZWWnf/8p4KyQjDmTw8B8ILoYMHry3t9fF6NGjDSmOX6XIuVmyeVtQxv3q6+udo0ePJjRIxWKQsQUyurq6+sjADh065DQ1NdlKedXnPdcZMmpqahJKRqyEoK5PBTO8ZBiDlIaGBrN7z0CkyPHLZDMHN0EZJl54LT093XxsGEyErBZM7ujocMmI9PBHjhzxkrKhn3veZYiMpIwRI0Y4eXl5ZnfnYCKkjH9aWloikmGTwoxrRpvbDylukCSIRiKjoKDA7L4mcekr2c4TvCX42MKDyUi7awWLcZO6ujoHtxnIsrKynDFjxjihUIjdieUmZ59wl7PgF3LJJD7ImC/XEHxvjfBzDwmeTaRCHqAGwJ+LioqcYcOGDXhBe3u7q5YIKXM8//T09Jw6a0Jgfn5+WDIgsLGx0VWggdoNycgyFEabKJIgJTMzs9+TR44c6UKsTbDD74+gYrKO2nabDOIXLtbW1uYC0mOpUWIuzGS2brNJGT58eMRzeWB1rWwKOa1hjFW5qSsjfGlE8FbbbJPhdVUrA+1PWqWqpGxE2oWFhW6sCGeeQcwgbQspE/UelJ9/QOyQIUNOufbgwYNOc3OzqwDcKhwZmDUhOwIF1b1790ZzPoFigiCsb4wfP36FzNAsU0fw8KRIJG3XKAya4MrDy7mVUoovzMnJmSvquJHj1dXVgQuysWPHuq7b2dm5XAo71PSPoDvehKTrinORyj2iEfyIE5CCzFGLXdLbgRI1QQqDRxVcQ82CawUxk4n4vf37+zymVbBS8DzhKF4u84LgsYHIwIj4KIIBQwbyHjp0qBtfLP92B0+6hjRDBqoKSga/oWsnt7CzLE9LhA3xUshswUfW/i7BKhMEI5nINjs3N3eGDPB3edA14ibTwymFQTCzkGEFzqgsOzvbVSauKPfeWlVV9SjhRDBL8Ih16nWCbbEQAru/4Zq6T5Pm+mh80tMeKLNJYRAMJlKAtAeM0uxzUCDuJrHHDuKbNMDb9qLgPv1cLZiKiIIS8qbgDv1MPT1JUB9jz8QlBTAgyLBqjFMMBTFo42ZGXZ70XCF4SchYGy60CP60JpUF5oIgMeRqiwzs6aBkaFqt00JuJ/5OJmB53x8Zo0aN6iNDbDeqgAiLjO2CJYJpEchwl1Iet5nv6er5Ugj+9yvrDd1ncTFZ0BmHrloZWQVlhCvT+3xV0jWEhFHsk5Q0ghohocdvNtXYd4nuo5gLBV1+FfKERYajsxALGVSkn9iNn/7IQBWGDMijKNNF6J2Cp4SIfVGQ4Wi6vd/TuF7qVyHTBD9a7cVvBVf4yeERyJioXbULCIqkWm8jybveIdhCGK0FsxjExahbtLlMY/l2ISXaSXpHcIt+pvKbrkkjokKQ1npPr3VRDGQwE1shQyrHsF21cOmTWoTCCjKoXYgdnutvoo+rLYNo7GFL6awPXtYxRySEjtWlHkZ3BSRjiqbpSQN11UyvhCqztbX1pPZhSUmJU1xc7AZSFGa5G+l/i8Ymv7ZPO33GZnr7KbbLUHP8RfWt+53qa/sCkEGu/4ZwwHrG6paFNdIv7kCFazWm+zINAdYOxJDD+WQrsZ9QjLhPhc/Hy9JxFlt92XO1rDhJIUstMrDnYiDjF8hA8sSM/sigscRCj2DLatZ8Z1a8xBHAPuU/W89ql1XzNvndTJ+P2K6uY6xAk8ZJLkO3aqF1EvXGMwGTCo2ZkKfjHnH9YQIlayBDHN/hJqYLhxtBlk0KsQT30XJ/UpQNoU2eULBYcLbtMix85lonzPO7GOIllMeMQkJO4uxvLc6iyTqXawZ17AoWhRQJ5lgHKMhej+Hh9mjq/tpHdiLl8f52nf6u/XqBynO35zuyy0YKX0v+LNauDZCCv1Ol2AmlCIU8Lh9WWAfqYinRwxgP+qFgjagpUPqWwYa0/J6tTap4WY42vIwty9AS1rZCRTyNN3KNgjcCXu9WqAlwvelpThxeePu0CTFcOyVBz5iW5iTOzkkSmYnvuvu06yQWpAeIH8SMa85EQvI1kkdr8zX4nXGEYKtlxkujUAc9mJWJfMBEE0KT43MZ6FQfZLA0/yyR6kgGISZA7pIBrxIUhSFinGCNVpHjEv1wGU5yLEsXVEtk8Ht0ERnSNdUUJ4mW4STfpioGhaU5KUsRkiIkRUiKkBQhp5OQjhQNfdYNId+neOiznyGELlZDigv3f2ithxD++o8/cq39H5NBH5k3gU2mdP9BcJ5z4rXeRU58G7mD2XjTxZs//hDYfav+rwADAI1lp9KWMSwbAAAAAElFTkSuQmCC' /><p>暂无工具可下载</p></div>");
                hasItem = true;
            }

            // Both branches set hasItem, so the tab is always refreshed.
            if (hasItem)
            {
                this.mb.Invoke(new Action(() =>
                {
                    // EscapeDataString percent-encodes the HTML so that its quotes and line breaks
                    // cannot end the double-quoted script string.
                    this.mb.InvokeJS("showToolTab(\"" + Uri.EscapeDataString(sb?.ToString() ?? "") + "\");");
                }));
            }
        }

        /// <summary>
        /// Follows the designer pattern: the components container, which owns timer4start, is
        /// disposed only on an explicit dispose and not during finalization.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the form borderless at 1263×745 with opacity 0.1, wires the load, size,
        /// visibility, focus, move and closing handlers, and hooks timer4start's Tick.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FrmMain));
            this.timer4start = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // timer4start
            // 
            this.timer4start.Tick += new System.EventHandler(this.timer4start_Tick);
            // 
            // FrmMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(12F, 24F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1263, 745);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "FrmMain";
            this.Opacity = 0.1D;
            this.TransparencyKey = System.Drawing.Color.Empty;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FrmMain_FormClosing);
            this.Load += new System.EventHandler(this.FrmMain_Load);
            this.SizeChanged += new System.EventHandler(this.FrmMain_SizeChanged);
            this.VisibleChanged += new System.EventHandler(this.FrmMain_VisibleChanged);
            this.Enter += new System.EventHandler(this.FrmMain_Enter);
            this.Leave += new System.EventHandler(this.FrmMain_Leave);
            this.Move += new System.EventHandler(this.FrmMain_Move);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Unlike the other script calls in this file, this one calls InvokeJS directly without
        /// mb.Invoke, so a caller on a worker thread must wrap it the same way they do.
        /// </summary>
        private void ShowDriverDownloading()
        {
            // Sets the progress index to 1 and shows the escaped "driver downloading" text in the
            // CA panel.
            this.mb.InvokeJS("showCA(1);changeCa2progressIndex(1);showCA2ProgressInfo('" + Uri.EscapeDataString("驱动下载中") + "');");
        }

        /// <summary>
        /// Leaves the progress index unchanged and only replaces the message with "driver
        /// installing".
        /// </summary>
        private void ShowDriverInstalling()
        {
            this.mb.InvokeJS("showCA(1);showCA2ProgressInfo('" + Uri.EscapeDataString("驱动安装中") + "');");
        }

        /// <summary>
        /// 只允许本程序集中的类型参与反序列化
        /// </summary>
        private sealed class LocalDataBinder : SerializationBinder
        {
            /// <summary>
            /// Only the assembly's simple name is compared, so version and culture are ignored; any
            /// type outside the assembly that holds MdData, or any unknown name, throws
            /// SerializationException.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                Assembly ownAssembly = typeof(MdData).Assembly;
                if (new AssemblyName(assemblyName).Name == ownAssembly.GetName().Name)
                {
                    Type type = ownAssembly.GetType(typeName);
                    if (type != null)
                        return type;
                }
                throw new SerializationException("不允许的数据类型：" + typeName);
            }
        }

        //一键自检·检测驱动
        private sealed partial class UsbKeyCheckState
        {
            public string tmpTaskSign;
            /// <summary>
            /// The form whose mCurrentUsbKey is read and updated, whose mCurrentCASoftware is set,
            /// and through whose mb the result is shown.
            /// </summary>
            public FrmMain owner;
            public Action completeAction;

            /// <summary>
            /// Runs in two stages. It first fills in a missing ProductCode from the configuration
            /// XML, then looks for that code under the Uninstall registry keys. It either shows the
            /// installed state or starts a task with bg.
            /// </summary>
            internal void CheckUsbKeyClient()
            {
                bool isInstalled = false;
                //解析数据
                if (owner.mCurrentUsbKey?.ProductCode == null || owner.mCurrentUsbKey?.ProductCode?.Length == 0)
                {
                    string datastr = "";
                    string dataFilePath = Application.StartupPath + @"\Interop.init.dll";
                    if (File.Exists(dataFilePath))
                    {
                        BinaryFormatter formatter = new BinaryFormatter();
                        // Deserialization goes through LocalDataBinder, so only types from this
                        // program's own assembly can be created from the file.
                        formatter.Binder = new LocalDataBinder();
                        MdData data = null;
                        using (FileStream fs = new FileStream(dataFilePath, FileMode.OpenOrCreate, FileAccess.Read))
                        {
                            // The as cast turns a root object of any other type into null, and the
                            // code then falls back to the embedded resource.
                            data = formatter.Deserialize(fs) as MdData;
                            fs.Dispose();
                        }
                        // Content holds Base64 text that decodes to UTF-8 XML, and an empty
                        // Content also leads to the fallback.
                        if (data != null && data.Content.Length > 0)
                        {
                            byte[] bytes = Convert.FromBase64String(data.Content);
                            datastr = Encoding.UTF8.GetString(bytes);
                        }
                    }
                    // The embedded resource "db_init" is used when the file is missing, unreadable
                    // as MdData, or empty.
                    if (datastr.Length == 0)
                        datastr = ResourceHelper.getHtml(ResourceNameSpace, "db_init");

                    if (datastr.Length > 0)
                    {
                        XmlDocument xml = new XmlDocument();
                        // With a null XmlResolver, external DTDs and entities referenced by the
                        // XML are not fetched while loading.
                        xml.XmlResolver = null;
                        xml.LoadXml(datastr);
                        XmlNode root = xml?.SelectSingleNode("root");
                        if (root != null)
                        {
                            //产品配置数据
                            XmlNode node = root.SelectSingleNode("usbkey/item[@companyId='" + owner.mCurrentUsbKey.ID + "']");
                            if (node != null)
                            {
                                string productCode = node.SelectSingleNode("productCode")?.InnerText;
                                // A blank productCode element is ignored, which leaves ProductCode
                                // empty and skips the registry check below.
                                if (productCode != null && productCode.Length > 0)
                                {
                                    owner.mCurrentUsbKey.ProductCode = productCode;
                                }
                            }
                        }
                        xml = null;
                    }
                    // Clears the decoded configuration text once parsing is finished.
                    datastr = "";
                }

                //检测驱动是否安装，已安装则从UNINSTALL注册表获取数据
                if (owner.mCurrentUsbKey?.ProductCode != null && owner.mCurrentUsbKey?.ProductCode.Length > 0)
                {
                    bool exists = false;
                    // The native Uninstall path is checked first, then the Wow6432Node path, where
                    // 32-bit installers register on 64-bit Windows.
                    exists = RegistryHelper.IsExists(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + owner.mCurrentUsbKey.ProductCode);

                    if (!exists)
                    {
                        exists = RegistryHelper.IsExists(Registry.LocalMachine, @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\" + owner.mCurrentUsbKey.ProductCode);
                    }
                    if (exists)
                    {
                        // Opens the key in the same order as the existence check, so the native
                        // entry wins when both views have one.
                        RegistryKey uninstallKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + owner.mCurrentUsbKey.ProductCode);
                        if (uninstallKey == null)
                        {
                            uninstallKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\" + owner.mCurrentUsbKey.ProductCode);
                        }
                        if (uninstallKey != null)
                        {
                            // Builds the software record from the registry values, with
                            // DisplayName used for both fileName and name; missing values become
                            // null.
                            owner.mCurrentCASoftware = new MdCASoftware
                            {
                                id = "",
                                companyId = owner.mCurrentUsbKey.ID,
                                companyCode = owner.mCurrentUsbKey.CompanyCode,
                                companyName = owner.mCurrentUsbKey.CompanyName,
                                productCode = owner.mCurrentUsbKey.ProductCode,
                                description = "",
                                shortcutName = owner.mCurrentUsbKey.ShortcutName,
                                fileName = uninstallKey.GetValue("DisplayName")?.ToString(),
                                sourcePath = uninstallKey.GetValue("InstallSource")?.ToString(),
                                packTool = "",
                                instPath = uninstallKey.GetValue("InstallLocation")?.ToString(),
                                name = uninstallKey.GetValue("DisplayName")?.ToString(),
                                uninPath = uninstallKey.GetValue("UninstallString")?.ToString(),
                                uninstallName = owner.mCurrentUsbKey.UninstallName,
                                updateTime = uninstallKey.GetValue("InstallDate")?.ToString(),
                                updateType = "0",
                                uninstallType = "0",
                                md5 = "",
                                version = uninstallKey.GetValue("DisplayVersion")?.ToString()
                            };
                            // Closes the registry key once its values have been copied into the
                            // record.
                            uninstallKey.Close();

                            isInstalled = true;
                        }
                    }
                }

                if (isInstalled)
                {
                    // Waits one second before reporting the installed state to the page.
                    Thread.Sleep(1000);
                    //“点击重新检测”
                    string caname = Uri.EscapeDataString(owner.mCurrentUsbKey?.ShortName);
                    // The second label is the key's short name followed by "驱动", and both labels
                    // are percent-escaped for the script string.
                    string caclient = Uri.EscapeDataString(owner.mCurrentUsbKey?.ShortName + "驱动");
                    owner.mb.Invoke(new Action(() =>
                    {
                        owner.mb.InvokeJS("showCA(2);showCAInfo('" + caname + "','" + caclient + "')");
                    }));
                }
                else
                {
                    // Runs when no product code could be found or no Uninstall entry exists, and
                    // starts a task running bg on a worker thread.
                    Task task = new Task(bg);
                    task.Start();
                }
            }
        }
    }
}
