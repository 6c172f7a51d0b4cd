/*
 * Runs a hidden form whose background task watches USB devices for known certificate keys and
 * starts a companion program when a newly matched key appears. On load it closes itself if another
 * process with the same executable name exists; otherwise it starts one task that loops forever.
 * That loop keeps usbkeyList filled from a server POST, falling back to a built-in list. Then,
 * every three seconds while no "xwinclient" process runs, it checks WMI USB controller device
 * strings against vendor/product id pairs. currentUsbkey carries the last match between passes,
 * and Log appends timestamped entries to a daily file.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using TordeVel.Dorvevel.CAHelper.WinService2.Models;
using Newtonsoft.Json;

namespace TordeVel.Dorvevel.CAHelper.WinService2
{
    public partial class FormMain : Form
    {
        /// <summary>
        /// Known keys, matched only by cavid and capid. It is null until the first pass, then
        /// replaced by any non-empty successful server reply, or else by the built-in list. Only
        /// the background task reads or writes it after load.
        /// </summary>
        private List<JsCacomp> usbkeyList;
        /// <summary>
        /// Last key matched. It is compared by id, so a key that stays plugged in does not start
        /// the program again. A pass that matches no listed key resets it to null, so re-inserting
        /// the same key counts as new.
        /// </summary>
        private JsCacomp currentUsbkey;
        private DateTime mStartTime;
        /// <summary>
        /// Set only on the duplicate-instance path; while false, FormClosing cancels every close
        /// request but logoff or shutdown.
        /// </summary>
        private bool isExit = false;

        public FormMain()
        {
            InitializeComponent();
            //不显示任何界面
            this.ClientSize = new System.Drawing.Size(1, 1);
            // The designer sets an 85x48 client area; shrinking it to 1x1 at the screen origin
            // keeps even a momentary window from showing.
            this.Location = new Point(0, 0);
            this.ResumeLayout();
            // Start of the refresh window checked in the polling loop; reset each time the server
            // is asked for the list.
            mStartTime = DateTime.Now;
        }

        /// <summary>
        /// 窗体加载事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void FormMain_Load(object sender, EventArgs e)
        {
            // Hiding and minimizing again here, on top of the designer's borderless, taskbar-free
            // settings, keeps the form invisible for the whole session.
            Hide();
            this.WindowState = FormWindowState.Minimized;
            //防止重复启动
            Process[] p = ProcessHelper.GetProcessesByName(Path.GetFileName(Application.ExecutablePath));
            // Another process with this name means an instance is already running. Setting isExit
            // first lets the Close below pass FormClosing. Close runs once the form is up: a form
            // closed inside Load cannot be shown by Application.Run under Mono.
            if (p == null || p.Length > 1)
            {
                this.isExit = true;
                this.BeginInvoke(new Action(this.Close));
            }
            else
            {
                // Written on the UI thread before the task starts; later entries come from the
                // task.
                Log("服务已启动！");
                //异步监视CA锁的插入，如果有新的CA锁插入，启动CA助手软件
                Task task = new Task(() =>
                {
                    // The task has no exit or cancellation. Both try blocks catch every exception,
                    // so one failed pass never ends the loop.
                    while (true)
                    {
                        // The list is refreshed once a full hour has passed since the server was
                        // last asked.
                        if (usbkeyList == null || usbkeyList.Count == 0 || (DateTime.Now - mStartTime).TotalHours >= 1)
                        {
                            try
                            {
                                // The server is asked while no list exists, and again each hour;
                                // a failed refresh keeps the list held, the fallback included.
                                if (usbkeyList == null || (DateTime.Now - mStartTime).TotalHours >= 1)
                                {
                                    // If ApiUrl is missing, the null concatenates as an empty
                                    // string, leaving a relative URL. The request then fails
                                    // inside PostAsync, which returns false.
                                    string url = ConfigurationManager.AppSettings["ApiUrl"] + "/getCacomp";
                                    var resStr = "";
                                    // The timer is reset before the request. For example, if the
                                    // first request fails, the fallback list below is used for a
                                    // full hour before the server is asked again.
                                    mStartTime = DateTime.Now;
                                    var res = PostAsync(url, null, "", ref resStr);
                                    if (res)
                                    {
                                        // A reply of "[]" leaves an empty list. The scan below is
                                        // then skipped until the next hourly refresh. A reply of
                                        // "null" leaves null, which the fallback below replaces.
                                        if (resStr.Length > 0)
                                        {
                                            usbkeyList = JsonConvert.DeserializeObject<List<JsCacomp>>(resStr);
                                        }
                                    }
                                }
                                // From the second pass on, the list is never null unless
                                // deserialization threw. In that case this step is skipped and the
                                // next pass asks the server again. In the fallback entries, cacode
                                // is never read by the scan.
                                if (usbkeyList == null)
                                {
                                    usbkeyList = new List<JsCacomp>();
                                    usbkeyList.Add(new JsCacomp()  { 
                                        id=1,
                                        compname = "示例认证服务有限公司",
                                        cacode = "_T(\"vid_d44f&pid_0803\")",
                                        cavid = "d44f",
                                        capid = "0803",
                                        shortname = "示例CA"  });
                                    usbkeyList.Add(new JsCacomp() { 
                                        id=2,
                                        compname = "中金金融认证有限公司",
                                        cacode = "_T(\"vid_1d99&pid_0001\")",
                                        cavid = "1d99", 
                                        capid = "0001",
                                        shortname = "CFCA"  });
                                    usbkeyList.Add(new JsCacomp() {  
                                        id=3,
                                        compname = "江苏意源科技有限公司",
                                        cacode = "_T(\"vid_04b4&pid_2002\")",
                                        cavid = "04b4", 
                                        capid = "2002",
                                        shortname = "意源CA"  });
                                    usbkeyList.Add(new JsCacomp() {  
                                        id=4,
                                        compname = "中金金融认证有限公司",
                                        cacode = "_T(\"vid_5448&pid_0003\")",
                                        cavid = "5448", 
                                        capid = "0003",
                                        shortname = "CFCA"  });
                                    usbkeyList.Add(new JsCacomp() {  
                                        id=5,
                                        compname = "中金金融认证有限公司",
                                        cacode = "_T(\"vid_1677&pid_0107\")",
                                        cavid = "1677", 
                                        capid = "0107",
                                        shortname = "CFCA"  });
                                }
                            }
                            catch (Exception ex)
                            {
                                // The exception leaves usbkeyList as it was before this pass.
                                Log("CA锁初始化异常：" + ex.Message);
                            }
                        }

                        //1.检查是否插入CA助手软件改动的CA锁
                        try
                        {
                            if (usbkeyList != null && usbkeyList.Count > 0)
                            {
                                //查看CA助手软件是否已在运行
                                Process[] processes = ProcessHelper.GetProcessesByName("xwinclient");
                                // The process name has no ".exe" suffix. While the program runs,
                                // no scan happens and currentUsbkey is not updated.
                                if (processes == null || processes.Length == 0)
                                {
                                    // Each result's string form is its WMI path. That path
                                    // includes the dependent device id, which carries the vendor
                                    // and product ids.
                                    ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_USBControllerDevice");
                                    ManagementObjectCollection collection = searcher.Get();
                                    if (collection != null)
                                    {
                                        bool hasNew = false;
                                        int hasCount = 0;
                                        foreach (ManagementObject device in collection)
                                        {
                                            // Both sides are lowercased, so matching ignores case.
                                            // For example, cavid "1d99" and capid "0001" give
                                            // "vid_1d99&pid_0001", which is found inside
                                            // "...vid_1d99&pid_0001...".
                                            var deviceText = device.ToString().ToLower();
                                            foreach (var item in usbkeyList)
                                            {
                                                var code = ("vid_" + item.cavid + "&pid_" + item.capid).ToLower();
                                                if (deviceText.IndexOf(code) > -1)
                                                {
                                                    // The count may be partial because the scan stops at
                                                    // the first new key, but only whether it is zero is
                                                    // used.
                                                    ++hasCount;
                                                    // When currentUsbkey is null, any match counts as
                                                    // new.
                                                    if (item.id != currentUsbkey?.id)
                                                    {
                                                        currentUsbkey = item;
                                                        hasNew = true;
                                                        break;
                                                    }
                                                }
                                            }
                                            if (hasNew)
                                            {
                                                break;
                                            }
                                        }
                                        if (currentUsbkey != null && hasCount == 0)
                                        {
                                            currentUsbkey = null;
                                        }
                                        collection.Dispose();
                                        if (hasNew)
                                        {
                                            // The program must sit in this application's
                                            // directory. If it is missing, the key is still
                                            // recorded as current, so no retry happens until the
                                            // key is removed and re-inserted.
                                            string exeName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "xwinclient.exe");
                                            if (File.Exists(exeName))
                                            {
                                                Process.Start(exeName);
                                            }
                                        }
                                    }
                                }
                                processes = null;
                            }
                            // Normal passes run three seconds apart; after an exception the loop
                            // waits a minute.
                            Thread.Sleep(3000);
                        }
                        catch (Exception ex)
                        {
                            Log("CA锁检测异常：" + ex.Message);
                            Thread.Sleep(1000 * 60);
                        }
                    }
                });
                task.Start();
            }
        }

        /// <summary>
        /// 窗体关闭前事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void FormMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!isExit && e.CloseReason != CloseReason.WindowsShutDown)
            {
                // Keeps the hidden helper alive when something other than the duplicate check,
                // logoff or shutdown tries to close the form.
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Appends two lines per call, a timestamp and the message, under
        /// logs\&lt;year&gt;\s_&lt;yyyyMMdd&gt;.log beside the executable. Every failure is
        /// swallowed, so logging can never stop the caller.
        /// </summary>
        private void Log(string msg)
        {
            try
            {
                var tmpDir = AppDomain.CurrentDomain.BaseDirectory + "\\logs\\" + DateTime.Now.ToString("yyyy");
                if (!Directory.Exists(tmpDir))
                {
                    Directory.CreateDirectory(tmpDir);
                }
                var tmpFile = tmpDir + "\\s_" + DateTime.Now.ToString("yyyyMMdd") + ".log";
                using (StreamWriter sw = new StreamWriter(tmpFile, true, Encoding.UTF8))
                {
                    sw.WriteLine(">" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    sw.WriteLine(">" + msg);
                    sw.Dispose();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Blocks on .Result despite its name. It returns true only for a success status code.
        /// outResStr receives the response body, even when the status is not a success, or the
        /// exception message on failure. The caller therefore reads the body only when the result
        /// is true.
        /// </summary>
        private bool PostAsync(string url, Dictionary<string, string> myDictionary, string postParaJsonStr, ref string outResStr)
        {
            bool result = false;
            var httpClientHandler = new HttpClientHandler() { AutomaticDecompression = DecompressionMethods.GZip };
            try
            {
                using (var httpClient = new HttpClient(httpClientHandler))
                {
                    using (HttpContent httpContent = new StringContent(postParaJsonStr))
                    {
                        // StringContent starts as text/plain. Here it becomes form-urlencoded with
                        // a UTF-8 charset, although the body is passed as is.
                        httpContent.Headers.ContentType.CharSet = "UTF-8";
                        httpContent.Headers.ContentType.MediaType = "application/x-www-form-urlencoded";//设置Content-Type头

                        if (myDictionary != null)
                        {
                            foreach (var item in myDictionary)
                            {
                                // Entries are added as content headers, and the caller's
                                // dictionary is then emptied.
                                httpContent.Headers.Add(item.Key, item.Value);//设置header头
                            }
                            myDictionary.Clear();
                        }
                        var postResult = httpClient.PostAsync(url, httpContent).Result;
                        outResStr = postResult.Content.ReadAsStringAsync().Result;
                        result = postResult.IsSuccessStatusCode;
                        postResult.Dispose();
                    }
                }
                httpClientHandler.Dispose();
            }
            catch (Exception ex)
            {
                outResStr = ex.Message;
                result = false;
            }
            return result;
        }
    
    }
}
