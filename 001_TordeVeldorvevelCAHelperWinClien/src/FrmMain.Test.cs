/*
 * Runs an environment check in the background and reports each result as an HTML row through
 * script calls passed to mb.InvokeJS. The check definition is XML, taken from a binary-serialized
 * file in the startup folder or, when that gives nothing usable, from an embedded resource. Each
 * item's type picks a network probe, a registry lookup, or an install check followed by a version
 * query to the server's getVersion endpoint. The field testTaskSign is shared across calls: each
 * call overwrites it, and a run whose copy no longer matches stops sending rows, progress and its
 * final result.
 */
using System;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Media;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using TordeVel.dorvevel.CAHelper.WinClient.Models;
using TordeVel.dorvevel.CAHelper.WinClient.Utils;
using MiniBlinkPinvoke;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Text;
using System.Web;
using System.Threading.Tasks;
using System.ServiceProcess;
using System.Management;
using TordeVel.dorvevel.CAHelper.WinClient.Base;

namespace TordeVel.dorvevel.CAHelper.WinClient
{
    public partial class FrmMain : FrmBase
    {
        /// <summary>
        /// Returns at once, because the whole check runs inside a Task started at the end of the
        /// method. The caller gets no value back and learns the outcome only through the script
        /// calls the task makes. Calling it again while a run is active starts a second task rather
        /// than cancelling the first. Both tasks keep working, but only the newest one keeps
        /// updating the page.
        /// </summary>
        [JSFunctin]
        public void WinTest()
        {
            // The new GUID marks this run as the current one, and tmpSign keeps this run's copy
            // inside the closure. When a later call replaces testTaskSign, every tmpSign ==
            // testTaskSign test in the older task turns false. From then on the older run's rows,
            // progress and final result are dropped, while the newer run's output appears.
            testTaskSign = System.Guid.NewGuid().ToString();
            string tmpSign = testTaskSign;
            // The task is created unstarted so the closure is fully set up first; ts.Start at the
            // end of the method schedules it on the default task scheduler. Nothing here waits on
            // ts or reads its exception, so an exception that escapes the body ends the run
            // without a log entry or a final result.
            Task ts = new Task(() =>
            {
                // Started before the definition is loaded, so the elapsed time shown at the end
                // covers loading, every network call and all the Thread.Sleep pauses. It is
                // stopped only on the path that reports the final result.
                Stopwatch tmpStopWatch = new Stopwatch();
                tmpStopWatch.Start();
                // Stays empty unless the file below yields valid XML; an empty value is what
                // triggers the resource fallback further down.
                string test_content = "";
                // The definition file sits next to the executable. When it is absent, the code
                // goes straight to the embedded resource.
                string tmp_path = Application.StartupPath + "\\Interop.test.dll";
                if (File.Exists(tmp_path))
                {
                    // With MdDataBinder assigned as the Binder, the formatter asks that binder to
                    // resolve each type name in the stream before creating objects. The result is
                    // cast with as, so a stream whose root object is some other type gives null,
                    // just like a failed read.
                    BinaryFormatter formatter = new BinaryFormatter();
                    formatter.Binder = new MdDataBinder();
                    MdData data = null;
                    // The using block releases the file handle even when Deserialize throws. Only
                    // SerializationException is caught inside it, so other read errors leave the
                    // task body before the resource fallback is reached.
                    using (FileStream streamRead = new FileStream(tmp_path, FileMode.OpenOrCreate, FileAccess.Read))
                    {
                        try
                        {
                            data = formatter.Deserialize(streamRead) as MdData;
                        }
                        catch (SerializationException)
                        {
                            // A corrupt or foreign stream is treated the same as a missing file:
                            // data stays null and the resource fallback takes over.
                            data = null;
                        }
                        streamRead.Dispose();
                    }
                    // The content is Base64 of UTF-8 text. An empty Content, or one that is not
                    // Base64 of XML, leaves test_content empty, so the resource fallback is used.
                    if (data != null && data.Content.Length > 0)
                    {
                        try
                        {
                            // FromBase64String throws FormatException on text that is not Base64.
                            // That exception, and any XmlException from the parse below, land in
                            // the catch, which clears test_content.
                            byte[] bt_content = Convert.FromBase64String(data.Content);
                            test_content = Encoding.UTF8.GetString(bt_content);
                            // This parse only validates, and the XmlDocument is thrown away; the
                            // text is parsed again after the fallback decision. Checking here lets
                            // bad file content fall back to the resource instead of reaching the
                            // later LoadXml, which is not inside a catch of its own.
                            new XmlDocument().LoadXml(test_content);
                        }
                        catch (Exception err)
                        {
                            // Logs why the file content was rejected, then empties test_content so
                            // the resource is loaded below.
                            this.Log("检测定义文件无效：" + err.Message);
                            test_content = "";
                        }
                    }
                }
                // The embedded resource named db_test is used whenever the file is missing,
                // unreadable, empty or not XML. This way a definition is still available without
                // the external file.
                if (test_content.Length == 0)
                    test_content = ResourceHelper.getHtml(FrmBase.ResourceNameSpace, "db_test");
                // If the resource also gives an empty string, the task ends here without clearing
                // the page or sending any result.
                if (test_content.Length > 0)
                {
                    XmlDocument doc = new XmlDocument();
                    // Parsed a second time here. This call sits outside the try below, so resource
                    // text that is not well-formed XML ends the task with an exception instead of
                    // a log entry.
                    doc.LoadXml(test_content);
                    // The expected shape is a root element named root, then a test child carrying
                    // a count attribute, with group elements under test and item elements under
                    // each group. A document without root or test ends the run with no output at
                    // all.
                    var root = doc?.SelectSingleNode("root");
                    if (root != null)
                    {
                        var test = root.SelectSingleNode("test");
                        if (test != null)
                        {
                            try
                            {
                                // count is read as a decimal and serves only as the divisor for
                                // progress; it is never checked against the real number of items.
                                // A missing attribute gives null, which Convert.ToDecimal turns
                                // into 0, so nothing runs. A non-numeric value throws
                                // FormatException into the outer catch. With count 8, the fourth
                                // reported row gives 4 / 8 * 100 = 50.
                                decimal total_num = Convert.ToDecimal(test?.Attributes["count"]?.Value);
                                if (total_num > 0)
                                {
                                    // i counts the items that produced a row and drives the
                                    // progress value. errorCount counts rows that are failures,
                                    // missing installs, configuration errors or available updates,
                                    // and it decides the final result code.
                                    int i = 0;
                                    int errorCount = 0;
                                    // Clears the earlier rows before the first group. This call is
                                    // sent without the run-sign test, so it runs even if a newer
                                    // call has already replaced testTaskSign.
                                    mb.Invoke(new Action(() => { mb.InvokeJS("clearTestInfo();"); }));
                                    var nodeGroupList = test.SelectNodes("group");
                                    // Groups are handled in document order. Each group's checkType
                                    // matters further down: only the value one enables the CA
                                    // driver cases. In such a group, the first item that produces
                                    // a message also ends the group.
                                    foreach (XmlNode nodeGroup in nodeGroupList)
                                    {
                                        // A missing name attribute gives a null title. A missing
                                        // checkType gives null, which disables both the CA driver
                                        // cases and the early exit for the whole group.
                                        string name = nodeGroup.Attributes["name"]?.Value;
                                        string checkType = nodeGroup.Attributes["checkType"]?.Value;
                                        // The group title markup is percent-encoded with
                                        // Uri.EscapeDataString before it is placed inside the
                                        // script argument. Characters such as angle brackets and
                                        // spaces therefore reach showTestInfo as %XX sequences
                                        // rather than as raw characters in the script text.
                                        string test_title = Uri.EscapeDataString($"<div class='title test_title'>{name}</div>");
                                        if (tmpSign == testTaskSign)
                                        {
                                            mb.Invoke(new Action(() => { mb.InvokeJS($"showTestInfo('{test_title}');"); }));
                                        }
                                        // A short pause after each title, so the title is sent
                                        // before the item rows start arriving. It adds 100 ms per
                                        // group to the measured time.
                                        Thread.Sleep(100);
                                        // A group with no item elements shows only its title and
                                        // adds nothing to i. In that case, the progress fix-up
                                        // after the loops is what takes the bar to 100.
                                        var nodeItemList = nodeGroup.SelectNodes("item");
                                        if (nodeItemList != null && nodeItemList.Count > 0)
                                        {
                                            foreach (XmlNode nodeItem in nodeItemList)
                                            {
                                                // Each item has its own try, so an exception in one
                                                // check is logged and the loop moves on to the next
                                                // item. Such an item adds no row and nothing to i.
                                                // Its errorCount step counts only if it ran before
                                                // the exception.
                                                try
                                                {
                                                    // errMsg doubles as the report flag. It stays empty
                                                    // when a case decides the item does not apply. An
                                                    // empty errMsg means no row, no progress step and no
                                                    // early exit for checkType one.
                                                    bool isSuc = false;
                                                    string errMsg = "";
                                                    string tip = "";
                                                    // id is copied into the button's element id and into
                                                    // data-id. Two items with the same id therefore give
                                                    // two elements with the same btn_ id in the page.
                                                    string id = nodeItem.Attributes["id"]?.Value;
                                                    string nameItem = nodeItem.Attributes["name"]?.Value;
                                                    string type = nodeItem.Attributes["type"]?.Value;
                                                    // The type attribute chooses the check. A missing
                                                    // attribute gives null, which matches no case label
                                                    // and so falls to default.
                                                    switch (type)
                                                    {
                                                        // network-setting tests only whether a fixed public
                                                        // address answers a GET. The response text in
                                                        // result_network_br is never read; only the returned
                                                        // bool decides the row.
                                                        case "network-setting":
                                                            string result_network_br = "";
                                                            // NetworkHelper.GetAsync takes a ref parameter,
                                                            // which C# does not allow on async methods. It
                                                            // therefore returns a plain bool, and this call
                                                            // finishes before the switch moves on.
                                                            bool iscomputer_ok = NetworkHelper.GetAsync("http://www.baidu.com", null, "", ref result_network_br);
                                                            if (iscomputer_ok)
                                                            {
                                                                isSuc = true;
                                                                errMsg = "检测正常";
                                                            }
                                                            else
                                                            {
                                                                errorCount++;
                                                                isSuc = false;
                                                                errMsg = "无法连接公共网络";
                                                            }
                                                            break;
                                                        // network-server POSTs with no body to the getCacomp
                                                        // path under API_URL. As with network-setting, only
                                                        // whether the request succeeded matters, and the
                                                        // reply is discarded.
                                                        case "network-server":
                                                            string result_network = "";
                                                            bool isserver_ok = NetworkHelper.PostAsync(API_URL + "/getCacomp", null, "", ref result_network);
                                                            if (isserver_ok)
                                                            {
                                                                isSuc = true;
                                                                errMsg = "检测正常";
                                                            }
                                                            else
                                                            {
                                                                errorCount++;
                                                                isSuc = false;
                                                                errMsg = "无法连接服务器";
                                                            }
                                                            break;
                                                        // This check tests only whether the registry key
                                                        // exists under HKEY_LOCAL_MACHINE. OpenSubKey
                                                        // returns null when the key is absent, and no value
                                                        // inside the key is read.
                                                        case "os-dotnet-3.5":
                                                            Microsoft.Win32.RegistryKey net35 = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v3.5");
                                                            if (net35 != null)
                                                            {
                                                                isSuc = true;
                                                                errMsg = "检测正常";
                                                            }
                                                            else
                                                            {
                                                                errorCount++;
                                                                isSuc = false;
                                                                errMsg = "未安装";
                                                                // A missing framework gets an install button.
                                                                // test_btn_action in the page receives the element,
                                                                // and data-action together with data-id tell it
                                                                // which action to take and for which item. The id is
                                                                // copied raw into the attribute values.
                                                                tip = $"<span id='btn_{id}' class='test_btn' data-action='az' data-id='{id}' onclick='test_btn_action(this)'>安装</span>";
                                                            }
                                                            break;
                                                        // Same existence test as above, this time against
                                                        // the v4 key. Any machine that has this key passes,
                                                        // whatever version values live under it, since none
                                                        // of them is read.
                                                        case "os-dotnet-4.5":
                                                            Microsoft.Win32.RegistryKey net45 = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4");
                                                            if (net45 != null)
                                                            {
                                                                isSuc = true;
                                                                errMsg = "检测正常";
                                                            }
                                                            else
                                                            {
                                                                errorCount++;
                                                                isSuc = false;
                                                                errMsg = "未安装";
                                                                tip = $"<span id='btn_{id}' class='test_btn' data-action='az' data-id='{id}' onclick='test_btn_action(this)'>安装</span>";
                                                            }
                                                            break;
                                                        // qz-pdf-exe treats the productCode text as the name
                                                        // of an Uninstall subkey. The native Uninstall key
                                                        // is tried first and the Wow6432Node one second,
                                                        // where 32-bit installers register on 64-bit
                                                        // Windows. DisplayVersion is then read from
                                                        // whichever key matched.
                                                        case "qz-pdf-exe":
                                                            bool isPdfExe_ok = false;
                                                            string pdfExe_packTool = nodeItem.Attributes["packtool"]?.Value;
                                                            string pdfExe_shortcutName = nodeItem.SelectSingleNode("shortcutName")?.InnerText;
                                                            string pdfExe_productCode = nodeItem.SelectSingleNode("productCode")?.InnerText;
                                                            string pdfExe_fileName = nodeItem.SelectSingleNode("file")?.Attributes["name"]?.Value;
                                                            var pdfExe_file_nodes = nodeItem.SelectSingleNode("file")?.InnerText;
                                                            // Fallback version, sent to the server and compared
                                                            // when the matched key has no DisplayVersion value.
                                                            string pdfExe_version = "1.0.2022.1018";
                                                            // An absent or empty productCode leaves isPdfExe_ok
                                                            // false. The item is then reported as not installed,
                                                            // not as a configuration error as in the CA driver
                                                            // cases.
                                                            if (pdfExe_productCode != null && pdfExe_productCode.Length > 0)
                                                            {
                                                                isPdfExe_ok = RegistryHelper.IsExists(Microsoft.Win32.Registry.LocalMachine, $@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{pdfExe_productCode}");
                                                                if (!isPdfExe_ok)
                                                                {
                                                                    isPdfExe_ok = RegistryHelper.IsExists(Microsoft.Win32.Registry.LocalMachine, $@"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{pdfExe_productCode}");
                                                                    // Reached only when the native view has no such key.
                                                                    // The version then comes from the Wow6432Node copy.
                                                                    if (isPdfExe_ok)
                                                                    {
                                                                        object reg_productVersion_obj = RegistryHelper.GetValue(Microsoft.Win32.Registry.LocalMachine, $@"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{pdfExe_productCode}", "DisplayVersion");
                                                                        if (reg_productVersion_obj != null)
                                                                        {
                                                                            pdfExe_version = reg_productVersion_obj.ToString();
                                                                        }
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    // When the native key exists, DisplayVersion is read
                                                                    // from that same view. A product registered in both
                                                                    // views therefore reports the native view's version.
                                                                    object reg_productVersion_obj = RegistryHelper.GetValue(Microsoft.Win32.Registry.LocalMachine, $@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{pdfExe_productCode}", "DisplayVersion");
                                                                    if (reg_productVersion_obj != null)
                                                                    {
                                                                        pdfExe_version = reg_productVersion_obj.ToString();
                                                                    }
                                                                }
                                                            }
                                                            // Only an installed product gets the version query.
                                                            // The row then shows either an update button (gx) or
                                                            // an uninstall button (xz), never an install button.
                                                            if (isPdfExe_ok)
                                                            {
                                                                bool isVersion_suc = false;
                                                                // A fixed time string is sent with every version
                                                                // query; it does not depend on the installed
                                                                // product.
                                                                string versionDate = "2020-10-01 10:20:07";
                                                                // The query string is built by plain concatenation,
                                                                // and the registry version is inserted without URL
                                                                // encoding. filetype and cacomp are fixed here. With
                                                                // a DisplayVersion of 2.3.1, the URL ends in
                                                                // version=2.3.1.
                                                                string checkVersion_ServerUrl = API_URL + $"/getVersion?filetype=3&cacomp=0&time=" + versionDate + $"&version=" + pdfExe_version;
                                                                string result_version = "";
                                                                // The POST carries no body. If it fails,
                                                                // isVersion_suc stays false and the item is reported
                                                                // as normal, so an unreachable server makes an
                                                                // installed product look up to date.
                                                                bool versionServer_ok = NetworkHelper.PostAsync(checkVersion_ServerUrl, null, "", ref result_version);
                                                                if (versionServer_ok)
                                                                {
                                                                    if (result_version.Length > 0)
                                                                    {
                                                                        try
                                                                        {
                                                                            // The reply is read as JsVersionData, and only
                                                                            // data[0].version is used. Bad JSON throws, and so
                                                                            // does a null data list. Both are caught and logged
                                                                            // below and leave the item as normal.
                                                                            JsVersionData resJson = JsonConvert.DeserializeObject<JsVersionData>(result_version);
                                                                            if (resJson != null && resJson.data.Count > 0)
                                                                            {
                                                                                string pdfExe_version_new = resJson.data[0]?.version;
                                                                                // Replace removes every letter v, not only the
                                                                                // leading one. For example, a server value of v2.1.0
                                                                                // becomes 2.1.0, which Version can parse.
                                                                                if (pdfExe_version_new != null && pdfExe_version_new.StartsWith("v"))
                                                                                {
                                                                                    pdfExe_version_new = pdfExe_version_new.Replace("v", "");
                                                                                }
                                                                                if (pdfExe_version_new != null)
                                                                                {
                                                                                    try
                                                                                    {
                                                                                        Version versionFile1 = new Version(pdfExe_version);
                                                                                        Version versionFile2 = new Version(pdfExe_version_new);
                                                                                        if (versionFile2.CompareTo(versionFile1) > 0)
                                                                                        {
                                                                                            isVersion_suc = true;
                                                                                        }
                                                                                    }
                                                                                    catch (Exception errVersion)
                                                                                    {
                                                                                        Log($"版本比较异常：{errVersion.Message}");
                                                                                    }
                                                                                }
                                                                                // Empties the parsed list once the first entry has
                                                                                // been read. Neither the list nor result_version is
                                                                                // used again for this item.
                                                                                resJson.data.Clear();
                                                                            }
                                                                        }
                                                                        catch (Exception err)
                                                                        {
                                                                            Log($"一键检测异常：{err.Message}");
                                                                        }
                                                                    }
                                                                    result_version = "";
                                                                }
                                                                // A newer server version counts toward errorCount
                                                                // even though the installed product works. As a
                                                                // result, an outdated install alone turns the final
                                                                // result code from 2 into 1.
                                                                if (isVersion_suc)
                                                                {
                                                                    errorCount++;
                                                                    isSuc = false;
                                                                    errMsg = "检测到新版本 ";
                                                                    tip = $"<span id='btn_{id}' class='test_btn' data-action='gx' data-id='{id}' onclick='test_btn_action(this)'>更新</span>";
                                                                }
                                                                else
                                                                {
                                                                    isSuc = true;
                                                                    errMsg = "检测正常";
                                                                    tip = $"<span id='btn_{id}' class='test_btn' data-action='xz' data-id='{id}' onclick='test_btn_action(this)'>卸载</span>";
                                                                }
                                                            }
                                                            else
                                                            {
                                                                errorCount++;
                                                                isSuc = false;
                                                                errMsg = "未安装";
                                                                tip = $"<span id='btn_{id}' class='test_btn' data-action='az' data-id='{id}' onclick='test_btn_action(this)'>安装</span>";
                                                            }
                                                            break;
                                                        // qz-pdf-ocx checks for the registry key named by
                                                        // the regkey attribute of the clsid element, under
                                                        // HKEY_CLASSES_ROOT. The clsid text itself plays no
                                                        // part in the test.
                                                        case "qz-pdf-ocx":
                                                            bool isPdfOcx_ok = false;
                                                            string pdfOcx_clsid = nodeItem.SelectSingleNode("clsid")?.InnerText;
                                                            string pdfOcx_clsidId = nodeItem.SelectSingleNode("clsid")?.Attributes["regkey"]?.Value;
                                                            string pdfOcx_fileName = nodeItem.SelectSingleNode("file")?.Attributes["name"]?.Value;
                                                            string pdfOcx_version = "1.0.2022.1018";
                                                            isPdfOcx_ok = RegistryHelper.IsExists(Microsoft.Win32.Registry.ClassesRoot, pdfOcx_clsidId);
                                                            if (isPdfOcx_ok)
                                                            {
                                                                bool isVersion_suc = false;
                                                                // The local version comes from the control file
                                                                // rather than the registry. The tmps\0 copy under
                                                                // the startup folder is preferred, then the copy in
                                                                // the startup folder itself. If neither exists, the
                                                                // fallback version is sent.
                                                                string LocalOcxPath = Application.StartupPath + "\\tmps\\0\\GGZY_CrypyAPI.ocx";
                                                                if (!File.Exists(LocalOcxPath))
                                                                {
                                                                    LocalOcxPath = Application.StartupPath + "\\GGZY_CrypyAPI.ocx";
                                                                }
                                                                if (File.Exists(LocalOcxPath))
                                                                {
                                                                    FileVersionInfo fvi1 = FileVersionInfo.GetVersionInfo(LocalOcxPath);
                                                                    // ProductVersion is the product-version string from
                                                                    // the file's version resource. It can hold text that
                                                                    // Version cannot parse; such text lands in the
                                                                    // comparison catch and leaves the item as normal.
                                                                    pdfOcx_version = fvi1.ProductVersion;
                                                                }
                                                                string versionDate = "2020-10-01 10:20:07";
                                                                // Same query as the exe case but with filetype 2.
                                                                string checkVersion_ServerUrl = API_URL + $"/getVersion?filetype=2&cacomp=0&time=" + versionDate + $"&version=" + pdfOcx_version;
                                                                string result_version = "";
                                                                // As in the exe case, a failed request leaves
                                                                // isVersion_suc false, so the control is reported as
                                                                // normal.
                                                                bool versionServer_ok = NetworkHelper.PostAsync(checkVersion_ServerUrl, null, "", ref result_version);
                                                                if (versionServer_ok)
                                                                {
                                                                    if (result_version.Length > 0)
                                                                    {
                                                                        try
                                                                        {
                                                                            // Same reply handling as the exe case: only the
                                                                            // first entry's version counts, with every v
                                                                            // removed.
                                                                            JsVersionData resJson = JsonConvert.DeserializeObject<JsVersionData>(result_version);
                                                                            if (resJson != null && resJson.data.Count > 0)
                                                                            {
                                                                                string pdfOcx_version_new = resJson.data[0]?.version;
                                                                                if (pdfOcx_version_new != null && pdfOcx_version_new.StartsWith("v"))
                                                                                {
                                                                                    pdfOcx_version_new = pdfOcx_version_new.Replace("v", "");
                                                                                }
                                                                                if (pdfOcx_version_new != null)
                                                                                {
                                                                                    try
                                                                                    {
                                                                                        // Same part-by-part comparison. An update is flagged
                                                                                        // only when the server version is strictly greater.
                                                                                        Version versionFile1 = new Version(pdfOcx_version);
                                                                                        Version versionFile2 = new Version(pdfOcx_version_new);
                                                                                        if (versionFile2.CompareTo(versionFile1) > 0)
                                                                                        {
                                                                                            isVersion_suc = true;
                                                                                        }
                                                                                    }
                                                                                    catch (Exception errVersion)
                                                                                    {
                                                                                        Log($"版本比较异常：{errVersion.Message}");
                                                                                    }
                                                                                }
                                                                                resJson.data.Clear();
                                                                            }
                                                                        }
                                                                        catch (Exception err)
                                                                        {
                                                                            Log($"一键检测异常：{err.Message}");
                                                                        }
                                                                    }
                                                                    result_version = "";
                                                                }
                                                                // Same outcome rule as the exe case: an available
                                                                // update counts as an error with the gx button;
                                                                // otherwise the item is normal with the xz button.
                                                                if (isVersion_suc)
                                                                {
                                                                    errorCount++;
                                                                    isSuc = false;
                                                                    errMsg = "检测到新版本 ";
                                                                    tip = $"<span id='btn_{id}' class='test_btn' data-action='gx' data-id='{id}' onclick='test_btn_action(this)'>更新</span>";
                                                                }
                                                                else
                                                                {
                                                                    isSuc = true;
                                                                    errMsg = "检测正常";
                                                                    tip = $"<span id='btn_{id}' class='test_btn' data-action='xz' data-id='{id}' onclick='test_btn_action(this)'>卸载</span>";
                                                                }
                                                            }
                                                            else
                                                            {
                                                                // The class key is missing, so the item is reported
                                                                // as not installed with the install (az) button.
                                                                errorCount++;
                                                                isSuc = false;
                                                                errMsg = "未安装";
                                                                tip = $"<span id='btn_{id}' class='test_btn' data-action='az' data-id='{id}' onclick='test_btn_action(this)'>安装</span>";
                                                            }
                                                            break;
                                                        // qd-ca-default acts only in a checkType one group
                                                        // and reports only when mCurrentUsbKey is null. With
                                                        // a key present, errMsg stays empty, so no row
                                                        // appears and the loop goes on to the next item. In
                                                        // other groups this item does nothing at all.
                                                        case "qd-ca-default":
                                                            if (checkType == "one")
                                                            {
                                                                if (mCurrentUsbKey == null)
                                                                {
                                                                    errorCount++;
                                                                    isSuc = false;
                                                                    errMsg = "未检测到CA锁";
                                                                }
                                                            }
                                                            break;
                                                        // qd-ca-gxca applies only in a checkType one group,
                                                        // and only when the current key's ID equals this
                                                        // item's companyId attribute. Otherwise errMsg stays
                                                        // empty and the item is skipped silently. In a group
                                                        // listing several CA items, the one matching the
                                                        // inserted key is therefore the item that reports,
                                                        // and through the break below it ends the group.
                                                        case "qd-ca-gxca":
                                                            if (checkType == "one")
                                                            {
                                                                if (mCurrentUsbKey != null && mCurrentUsbKey.ID == nodeItem.Attributes["companyId"]?.Value)
                                                                {
                                                                    string productCode = nodeItem.SelectSingleNode("productCode")?.InnerText;
                                                                    // Unlike qz-pdf-exe, an absent or empty productCode
                                                                    // here is reported as a configuration error rather
                                                                    // than as not installed.
                                                                    if (productCode != null && productCode.Length > 0)
                                                                    {
                                                                        bool isInstalled = false;
                                                                        string productVersion = "1.0.2022.1018";
                                                                        // Same two-view Uninstall lookup as qz-pdf-exe:
                                                                        // native key first, then Wow6432Node. DisplayVersion
                                                                        // is taken from whichever key matched, and the
                                                                        // fallback version is kept otherwise.
                                                                        isInstalled = RegistryHelper.IsExists(Microsoft.Win32.Registry.LocalMachine, $@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{productCode}");
                                                                        if (!isInstalled)
                                                                        {
                                                                            isInstalled = RegistryHelper.IsExists(Microsoft.Win32.Registry.LocalMachine, $@"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{productCode}");
                                                                            if (isInstalled)
                                                                            {
                                                                                object reg_productVersion_obj = RegistryHelper.GetValue(Microsoft.Win32.Registry.LocalMachine, $@"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{productCode}", "DisplayVersion");
                                                                                if (reg_productVersion_obj != null)
                                                                                {
                                                                                    productVersion = reg_productVersion_obj.ToString();
                                                                                }
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            object reg_productVersion_obj = RegistryHelper.GetValue(Microsoft.Win32.Registry.LocalMachine, $@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{productCode}", "DisplayVersion");
                                                                            if (reg_productVersion_obj != null)
                                                                            {
                                                                                productVersion = reg_productVersion_obj.ToString();
                                                                            }
                                                                        }
                                                                        if (isInstalled)
                                                                        {
                                                                            bool isVersion_suc = false;
                                                                            string versionDate = "2020-10-01 10:20:07";
                                                                            // filetype 4 is shared by all three CA driver cases.
                                                                            // cacomp carries the current key's ID, read again
                                                                            // from the field, instead of the fixed 0 used by the
                                                                            // exe and control checks.
                                                                            string checkVersion_ServerUrl = API_URL + $"/getVersion?filetype=4&cacomp={mCurrentUsbKey?.ID}&time=" + versionDate + $"&version=" + productVersion;
                                                                            string result_version = "";
                                                                            // A failed request or an unreadable reply again
                                                                            // leaves the driver reported as normal.
                                                                            bool versionServer_ok = NetworkHelper.PostAsync(checkVersion_ServerUrl, null, "", ref result_version);
                                                                            if (versionServer_ok)
                                                                            {
                                                                                if (result_version.Length > 0)
                                                                                {
                                                                                    try
                                                                                    {
                                                                                        JsVersionData resJson = JsonConvert.DeserializeObject<JsVersionData>(result_version);
                                                                                        if (resJson != null && resJson.data.Count > 0)
                                                                                        {
                                                                                            string productVersion_new = resJson.data[0]?.version;
                                                                                            if (productVersion_new != null && productVersion_new.StartsWith("v"))
                                                                                            {
                                                                                                productVersion_new = productVersion_new.Replace("v", "");
                                                                                            }
                                                                                            if (productVersion_new != null)
                                                                                            {
                                                                                                try
                                                                                                {
                                                                                                    // Same Version comparison as above. A server value
                                                                                                    // with more than four parts or with non-numeric text
                                                                                                    // is logged and treated as no update.
                                                                                                    Version versionFile1 = new Version(productVersion);
                                                                                                    Version versionFile2 = new Version(productVersion_new);
                                                                                                    if (versionFile2.CompareTo(versionFile1) > 0)
                                                                                                    {
                                                                                                        isVersion_suc = true;
                                                                                                    }
                                                                                                }
                                                                                                catch (Exception errVersion)
                                                                                                {
                                                                                                    Log($"版本比较异常：{errVersion.Message}");
                                                                                                }
                                                                                            }
                                                                                            resJson.data.Clear();
                                                                                        }
                                                                                    }
                                                                                    catch (Exception err)
                                                                                    {
                                                                                        Log($"一键检测异常：{err.Message}");
                                                                                    }
                                                                                }
                                                                                result_version = "";
                                                                            }
                                                                            // An available update counts as an error and gets
                                                                            // the update button. Otherwise the installed driver
                                                                            // is normal and gets an uninstall button.
                                                                            if (isVersion_suc)
                                                                            {
                                                                                errorCount++;
                                                                                isSuc = false;
                                                                                errMsg = "检测到新版本 ";
                                                                                tip = $"<span id='btn_{id}' class='test_btn' data-action='gx' data-id='{id}' onclick='test_btn_action(this)'>更新</span>";
                                                                            }
                                                                            else
                                                                            {
                                                                                isSuc = true;
                                                                                errMsg = "检测正常";
                                                                                tip = $"<span id='btn_{id}' class='test_btn' data-action='xz' data-id='{id}' onclick='test_btn_action(this)'>卸载</span>";
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            // The product is absent from both Uninstall views,
                                                                            // so it is reported with the install (az) button.
                                                                            errorCount++;
                                                                            isSuc = false;
                                                                            errMsg = "未安装";
                                                                            tip = $"<span id='btn_{id}' class='test_btn' data-action='az' data-id='{id}' onclick='test_btn_action(this)'>安装</span>";
                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        // Reached when productCode is missing or empty. It
                                                                        // counts as an error and no button is offered.
                                                                        errorCount++;
                                                                        isSuc = false;
                                                                        errMsg = "参数配置不正确";
                                                                    }
                                                                }
                                                            }
                                                            break;
                                                        // qd-ca-cfca repeats the gxca flow step for step;
                                                        // only the case label differs. companyId and
                                                        // productCode come from this item's own XML.
                                                        case "qd-ca-cfca":
                                                            if (checkType == "one")
                                                            {
                                                                if (mCurrentUsbKey != null && mCurrentUsbKey.ID == nodeItem.Attributes["companyId"]?.Value)
                                                                {
                                                                    string productCode = nodeItem.SelectSingleNode("productCode")?.InnerText;
                                                                    if (productCode != null && productCode.Length > 0)
                                                                    {
                                                                        bool isInstalled = false;
                                                                        string productVersion = "1.0.2022.1018";
                                                                        // Same native-then-Wow6432Node lookup as gxca, with
                                                                        // the same fallback version when DisplayVersion is
                                                                        // missing.
                                                                        isInstalled = RegistryHelper.IsExists(Microsoft.Win32.Registry.LocalMachine, $@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{productCode}");
                                                                        if (!isInstalled)
                                                                        {
                                                                            isInstalled = RegistryHelper.IsExists(Microsoft.Win32.Registry.LocalMachine, $@"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{productCode}");
                                                                            if (isInstalled)
                                                                            {
                                                                                object reg_productVersion_obj = RegistryHelper.GetValue(Microsoft.Win32.Registry.LocalMachine, $@"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{productCode}", "DisplayVersion");
                                                                                if (reg_productVersion_obj != null)
                                                                                {
                                                                                    productVersion = reg_productVersion_obj.ToString();
                                                                                }
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            object reg_productVersion_obj = RegistryHelper.GetValue(Microsoft.Win32.Registry.LocalMachine, $@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{productCode}", "DisplayVersion");
                                                                            if (reg_productVersion_obj != null)
                                                                            {
                                                                                productVersion = reg_productVersion_obj.ToString();
                                                                            }
                                                                        }
                                                                        if (isInstalled)
                                                                        {
                                                                            bool isVersion_suc = false;
                                                                            string versionDate = "2020-10-01 10:20:07";
                                                                            // Same filetype 4 query, with the key's ID sent as
                                                                            // cacomp.
                                                                            string checkVersion_ServerUrl = API_URL + $"/getVersion?filetype=4&cacomp={mCurrentUsbKey?.ID}&time=" + versionDate + $"&version=" + productVersion;
                                                                            string result_version = "";
                                                                            bool versionServer_ok = NetworkHelper.PostAsync(checkVersion_ServerUrl, null, "", ref result_version);
                                                                            if (versionServer_ok)
                                                                            {
                                                                                if (result_version.Length > 0)
                                                                                {
                                                                                    try
                                                                                    {
                                                                                        // Bad JSON or a null data list is caught and logged,
                                                                                        // and the driver is then reported as normal.
                                                                                        JsVersionData resJson = JsonConvert.DeserializeObject<JsVersionData>(result_version);
                                                                                        if (resJson != null && resJson.data.Count > 0)
                                                                                        {
                                                                                            string productVersion_new = resJson.data[0]?.version;
                                                                                            if (productVersion_new != null && productVersion_new.StartsWith("v"))
                                                                                            {
                                                                                                productVersion_new = productVersion_new.Replace("v", "");
                                                                                            }
                                                                                            if (productVersion_new != null)
                                                                                            {
                                                                                                try
                                                                                                {
                                                                                                    Version versionFile1 = new Version(productVersion);
                                                                                                    Version versionFile2 = new Version(productVersion_new);
                                                                                                    if (versionFile2.CompareTo(versionFile1) > 0)
                                                                                                    {
                                                                                                        isVersion_suc = true;
                                                                                                    }
                                                                                                }
                                                                                                catch (Exception errVersion)
                                                                                                {
                                                                                                    Log($"版本比较异常：{errVersion.Message}");
                                                                                                }
                                                                                            }
                                                                                            resJson.data.Clear();
                                                                                        }
                                                                                    }
                                                                                    catch (Exception err)
                                                                                    {
                                                                                        Log($"一键检测异常：{err.Message}");
                                                                                    }
                                                                                }
                                                                                result_version = "";
                                                                            }
                                                                            // Same outcome rule as gxca: an update counts as an
                                                                            // error; otherwise the item is normal with an
                                                                            // uninstall button.
                                                                            if (isVersion_suc)
                                                                            {
                                                                                errorCount++;
                                                                                isSuc = false;
                                                                                errMsg = "检测到新版本 ";
                                                                                tip = $"<span id='btn_{id}' class='test_btn' data-action='gx' data-id='{id}' onclick='test_btn_action(this)'>更新</span>";
                                                                            }
                                                                            else
                                                                            {
                                                                                isSuc = true;
                                                                                errMsg = "检测正常";
                                                                                tip = $"<span id='btn_{id}' class='test_btn' data-action='xz' data-id='{id}' onclick='test_btn_action(this)'>卸载</span>";
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            errorCount++;
                                                                            isSuc = false;
                                                                            errMsg = "未安装";
                                                                            tip = $"<span id='btn_{id}' class='test_btn' data-action='az' data-id='{id}' onclick='test_btn_action(this)'>安装</span>";
                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        // Missing or empty productCode, reported as a
                                                                        // configuration error without a button.
                                                                        errorCount++;
                                                                        isSuc = false;
                                                                        errMsg = "参数配置不正确";
                                                                    }
                                                                }
                                                            }
                                                            break;
                                                        // qd-ca-yyca is the third copy of the same driver
                                                        // flow. A change to the driver check has to be made
                                                        // in all three CA cases for them to behave alike.
                                                        case "qd-ca-yyca":
                                                            if (checkType == "one")
                                                            {
                                                                if (mCurrentUsbKey != null && mCurrentUsbKey.ID == nodeItem.Attributes["companyId"]?.Value)
                                                                {
                                                                    string productCode = nodeItem.SelectSingleNode("productCode")?.InnerText;
                                                                    if (productCode != null && productCode.Length > 0)
                                                                    {
                                                                        bool isInstalled = false;
                                                                        string productVersion = "1.0.2022.1018";
                                                                        // Same two-view lookup as the other driver cases.
                                                                        isInstalled = RegistryHelper.IsExists(Microsoft.Win32.Registry.LocalMachine, $@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{productCode}");
                                                                        if (!isInstalled)
                                                                        {
                                                                            isInstalled = RegistryHelper.IsExists(Microsoft.Win32.Registry.LocalMachine, $@"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{productCode}");
                                                                            if (isInstalled)
                                                                            {
                                                                                object reg_productVersion_obj = RegistryHelper.GetValue(Microsoft.Win32.Registry.LocalMachine, $@"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{productCode}", "DisplayVersion");
                                                                                if (reg_productVersion_obj != null)
                                                                                {
                                                                                    productVersion = reg_productVersion_obj.ToString();
                                                                                }
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            object reg_productVersion_obj = RegistryHelper.GetValue(Microsoft.Win32.Registry.LocalMachine, $@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{productCode}", "DisplayVersion");
                                                                            if (reg_productVersion_obj != null)
                                                                            {
                                                                                productVersion = reg_productVersion_obj.ToString();
                                                                            }
                                                                        }
                                                                        if (isInstalled)
                                                                        {
                                                                            bool isVersion_suc = false;
                                                                            string versionDate = "2020-10-01 10:20:07";
                                                                            // Same filetype 4 query carrying the key's ID.
                                                                            string checkVersion_ServerUrl = API_URL + $"/getVersion?filetype=4&cacomp={mCurrentUsbKey?.ID}&time=" + versionDate + $"&version=" + productVersion;
                                                                            string result_version = "";
                                                                            bool versionServer_ok = NetworkHelper.PostAsync(checkVersion_ServerUrl, null, "", ref result_version);
                                                                            if (versionServer_ok)
                                                                            {
                                                                                if (result_version.Length > 0)
                                                                                {
                                                                                    try
                                                                                    {
                                                                                        JsVersionData resJson = JsonConvert.DeserializeObject<JsVersionData>(result_version);
                                                                                        if (resJson != null && resJson.data.Count > 0)
                                                                                        {
                                                                                            string productVersion_new = resJson.data[0]?.version;
                                                                                            if (productVersion_new != null && productVersion_new.StartsWith("v"))
                                                                                            {
                                                                                                productVersion_new = productVersion_new.Replace("v", "");
                                                                                            }
                                                                                            if (productVersion_new != null)
                                                                                            {
                                                                                                try
                                                                                                {
                                                                                                    // Same comparison: only a strictly greater server
                                                                                                    // version counts as an update.
                                                                                                    Version versionFile1 = new Version(productVersion);
                                                                                                    Version versionFile2 = new Version(productVersion_new);
                                                                                                    if (versionFile2.CompareTo(versionFile1) > 0)
                                                                                                    {
                                                                                                        isVersion_suc = true;
                                                                                                    }
                                                                                                }
                                                                                                catch (Exception errVersion)
                                                                                                {
                                                                                                    Log($"版本比较异常：{errVersion.Message}");
                                                                                                }
                                                                                            }
                                                                                            resJson.data.Clear();
                                                                                        }
                                                                                    }
                                                                                    catch (Exception err)
                                                                                    {
                                                                                        Log($"一键检测异常：{err.Message}");
                                                                                    }
                                                                                }
                                                                                result_version = "";
                                                                            }
                                                                            if (isVersion_suc)
                                                                            {
                                                                                errorCount++;
                                                                                isSuc = false;
                                                                                errMsg = "检测到新版本 ";
                                                                                tip = $"<span id='btn_{id}' class='test_btn' data-action='gx' data-id='{id}' onclick='test_btn_action(this)'>更新</span>";
                                                                            }
                                                                            else
                                                                            {
                                                                                isSuc = true;
                                                                                errMsg = "检测正常";
                                                                                tip = $"<span id='btn_{id}' class='test_btn' data-action='xz' data-id='{id}' onclick='test_btn_action(this)'>卸载</span>";
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            errorCount++;
                                                                            isSuc = false;
                                                                            errMsg = "未安装";
                                                                            tip = $"<span id='btn_{id}' class='test_btn' data-action='az' data-id='{id}' onclick='test_btn_action(this)'>安装</span>";
                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        // Missing or empty productCode, reported as a
                                                                        // configuration error.
                                                                        errorCount++;
                                                                        isSuc = false;
                                                                        errMsg = "参数配置不正确";
                                                                    }
                                                                }
                                                            }
                                                            break;
                                                        // Any type without a case, including a missing type
                                                        // attribute, is reported as undetectable and counted
                                                        // as an error.
                                                        default:
                                                            errorCount++;
                                                            isSuc = false;
                                                            errMsg = "无法检测";
                                                            break;
                                                    }
                                                    // Only items with a message produce a row. The 500
                                                    // ms pause per row paces the display and adds to the
                                                    // measured time. progress is i / count * 100,
                                                    // converted with Convert.ToInt32, which rounds to
                                                    // nearest with ties to even. For count 3, that gives
                                                    // 33 after the first row and 67 after the second.
                                                    if (errMsg.Length > 0)
                                                    {
                                                        i++;
                                                        Thread.Sleep(500);
                                                        int progress = Convert.ToInt32((decimal)i / total_num * 100);
                                                        // Clamps when more rows are reported than count
                                                        // promises. For example, count 4 with a fifth row
                                                        // gives 125, which is shown as 100.
                                                        if (progress > 100)
                                                            progress = 100;
                                                        // The status span uses class tip_cg for success and
                                                        // tip_yc otherwise, and the tip cell holds the
                                                        // action button or stays empty. nameItem and errMsg
                                                        // go into the markup unescaped, before the whole row
                                                        // is percent-encoded.
                                                        string test_item = $"<div class='item test_item'><table style='width:90%;margin:10px auto;'><tr><td style='text-align:left;'>{nameItem}</td><td style='text-align:right;'><span class='{(isSuc ? "tip_cg" : "tip_yc")}'>{errMsg}</span></td><td style='width:55px;white-space:nowrap;text-align:center;'>{tip}</td></tr></table></div>";
                                                        if (tmpSign == testTaskSign)
                                                        {
                                                            // Progress and the row go out in a single script
                                                            // call, and only while this run is still the current
                                                            // one.
                                                            mb.Invoke(new Action(() => { mb.InvokeJS($"showTestProgress({progress});showTestInfo('{Uri.EscapeDataString(test_item)}');"); }));
                                                        }
                                                    }
                                                    // In a checkType one group, the first item that
                                                    // reported anything, success or failure, ends that
                                                    // group's item loop. break leaves only the inner
                                                    // foreach, so later groups still run.
                                                    if (errMsg.Length > 0)
                                                    {
                                                        if (checkType == "one")
                                                        {
                                                            break;
                                                        }
                                                    }
                                                }
                                                catch (Exception err)
                                                {
                                                    // Logged only. The item adds no row and no progress
                                                    // step, so the bar then reaches 100 only through the
                                                    // fix-up after the loops.
                                                    Log($"一键检测异常：{err.Message}");
                                                }
                                            }
                                        }
                                    }
                                    // There can be fewer rows than count because of silent CA
                                    // items, checkType one exits, failed items or an overstated
                                    // count. In that case the bar is forced to 100 after a pause.
                                    if (i < total_num)
                                    {
                                        Thread.Sleep(500);
                                        if (tmpSign == testTaskSign)
                                        {
                                            mb.Invoke(new Action(() => { mb.InvokeJS($"showTestProgress({100});"); }));
                                        }
                                    }
                                    // The final result goes out only if no newer run has started.
                                    // A superseded run never stops its stopwatch and never
                                    // reports.
                                    if (tmpSign == testTaskSign)
                                    {
                                        // The one-second pause comes before Stop, so it is
                                        // included in the reported time.
                                        Thread.Sleep(1000);
                                        tmpStopWatch.Stop();
                                        TimeSpan tmpTimeSpan = tmpStopWatch.Elapsed;
                                        // showTestResult gets 2 when errorCount is 0 and 1
                                        // otherwise, followed by the elapsed time as hh:mm:ss and
                                        // the error count. hh:mm:ss drops fractions, so 12.4
                                        // seconds prints as 00:00:12.
                                        if (errorCount == 0)
                                        {
                                            mb.Invoke(new Action(() => { mb.InvokeJS($"showTestResult(2,'{tmpTimeSpan.ToString(@"hh\:mm\:ss")}',{errorCount});"); }));
                                        }
                                        else
                                        {
                                            mb.Invoke(new Action(() => { mb.InvokeJS($"showTestResult(1,'{tmpTimeSpan.ToString(@"hh\:mm\:ss")}',{errorCount});"); }));
                                        }

                                    }
                                }
                            }
                            catch (Exception err)
                            {
                                // Catches a non-numeric count and any exception thrown in the
                                // loops outside the per-item try. The log text names XML parsing
                                // even when the cause lies elsewhere.
                                Log($"XML解析异常：{err.Message}");
                            }
                        }
                    }
                    doc = null;
                }
                test_content = "";
            });
            // Start queues the task, and WinTest returns before any check has run.
            ts.Start();
        }
    }
}
