/*
 * Fetches, downloads and installs the driver package for the current USB key in the background,
 * and reports each stage to the embedded JS page. GetDownloadedInfo checks the page, caches the
 * device's known software and stamps the run with a fresh GUID in mDownloadTaskSign. It then
 * starts a task that asks the getVersion API for packages, saves their files under tmps, runs the
 * first exe with the installer chosen by packTool, and saves the record. The task compares its own
 * GUID with the field at several checkpoints, so a newer call makes an older task skip the work
 * still ahead of it. updateClientRes reloads the key and forces a new run.
 */
using System;
using System.Configuration.Install;
using System.IO;
using System.Windows.Forms;
using System.ServiceProcess;
using TordeVel.dorvevel.CAHelper.WinClient.Base;
using TordeVel.dorvevel.CAHelper.WinClient.Models;
using TordeVel.dorvevel.CAHelper.WinClient.Utils;
using System.Threading.Tasks;
using System.Threading;

namespace TordeVel.dorvevel.CAHelper.WinClient
{
    /// <summary>
    /// 主页面
    /// </summary>
    public partial class FrmMain : FrmBase
    {
        /// <summary>
        /// Returns false only when the page is not loaded; true means the task was started or the
        /// work was already done, not that installing succeeded. isForce skips the
        /// already-downloaded shortcut.
        /// </summary>
        private bool GetDownloadedInfo(bool isForce)
        {
			// Later steps drive the page through mb.InvokeJS, so nothing runs until the JS side is
			// ready.
			if (!mb.PageLoaded) {
				Log("JS页面未加载完！");
				return false;
			}
			
            // mIsCurrentDownloaded is set only after an install in the task below, so later
            // unforced calls stop here.
            if (!isForce && mIsCurrentDownloaded) return true;
						
            // With no key, a blank record replaces any earlier one, so later reads of fileName or
            // sourcePath see empty strings and not another key's values.
            if (mCurrentUsbKey == null)
            {
                mCurrentCASoftware = new MdCASoftware()
                {
                    id = "",
                    companyId = "",
                    productCode = "",
                    name = "",
                    updateType = "0",
                    uninstallType = "0",
                    companyCode = "",
                    companyName = "",
                    description = "",
                    packTool = "",
                    updateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    version = "",
                    fileName = "",
                    sourcePath = "",
                    shortcutName = "",
                    instPath = "",
                    uninPath = "",
                    uninstallName = "",
                    md5 = ""
                };
            }

			MdCASoftware tmpCASoftware = null;
			if (mCurrentUsbKey == null)
			{
				mInvokeCS.deviceCasoftware = null;
			}
			else
			{
				// The cached software for this key ID, read under the current main registry path,
				// is handed to mInvokeCS before the page is told to load.
				tmpCASoftware = mSoftwareProc.CacheCASoftware(mCurrentUsbKey.ID, mSoftwareProc.GetCurrMainRegPath());
				mInvokeCS.deviceCasoftware = tmpCASoftware;
			}

            // Each call writes a new sign, and the task keeps its own copy. If another call runs
            // meanwhile, the field no longer equals tmpSign and this task drops its remaining
            // entries.
            string tmpSign = Guid.NewGuid().ToString();
            mDownloadTaskSign = tmpSign;
			
			this.mInvokeCS.LoadDownloadInfo(tmpSign);

			// The task is created here but only started at the end of the method, and it runs off
			// the UI thread, which is why every page update goes through mb.Invoke.
			mDownloadTask = new Task(() =>
			{
				if (mDownloadTaskSign == tmpSign)
				{
					//获取服务端的相关信息
					string tmpVersion = "2020-10-01 10:20:07";
					// With no key, mCurrentUsbKey?.ID is null, which string.Format writes as an
					// empty cacomp value.
					string tmpReqUrl = string.Format("{0}/getVersion?filetype={1}&cacomp={2}&time={3}&version=1.0.2022.1018", FrmBase.API_URL, 4, mCurrentUsbKey?.ID, tmpVersion);
					string tmpJsonStr = "";
					// The response body comes back through the ref argument. On failure the flow
					// goes straight to the final page update, still showing the not-installed
					// text.
					bool tmpIsSuccess = NetworkHelper.PostAsync(tmpReqUrl, null, "", ref tmpJsonStr);
					var tmpClient = "[未安装]";
					
					if (tmpIsSuccess)
					{
						if (tmpJsonStr.Length > 0)
						{
							JsVersionData tmpJsvData = Newtonsoft.Json.JsonConvert.DeserializeObject<JsVersionData>(tmpJsonStr);
							if (tmpJsvData != null && tmpJsvData.data.Count > 0)
							{
								Thread.Sleep(2000); 
								this.mb.Invoke(new Action(() => { this.mb.InvokeJS("showCA(1);changeCa2progressIndex(1);showCA2ProgressInfo('" + Uri.EscapeDataString("驱动下载中")+ "');"); }));												
								
								foreach (var jsVersionFile in tmpJsvData.data)
								{
									// The record is rebuilt for every package entry, so after
									// several entries it holds the last entry's values and
									// whatever that entry set.
									mCurrentCASoftware = new MdCASoftware() {
										id = "",
										companyId = jsVersionFile.qdcomp,
										productCode = jsVersionFile.productcode,
										name = jsVersionFile.name,
										updateType = jsVersionFile.isallfb,
										uninstallType = jsVersionFile.isxz.ToString(),
										companyCode = mCurrentUsbKey?.CompanyCode,
										companyName = mCurrentUsbKey?.CompanyName,
										description = jsVersionFile.remark,
										packTool = jsVersionFile.pname,
										updateTime = tmpJsvData.time.ToString("yyyy-MM-dd HH:mm:ss"),
										version = jsVersionFile.version,
										fileName = "",
										sourcePath = "",
										shortcutName = "",
										instPath = "",
										uninPath = "",
										uninstallName = "",
										md5 = ""
									};

                                    if(tmpSign == mDownloadTaskSign)
                                    {
                                        if (jsVersionFile.files != null && jsVersionFile.files.Count > 0)
                                        {
                                            // companyId comes from the server and names the
                                            // subfolder. A value that resolves outside tmps, such
                                            // as "..", is logged and its entry skipped.
                                            string tmpSavePath = Application.StartupPath + "\\tmps\\" + mCurrentCASoftware.companyId;
                                            if (!IsPathUnder(Application.StartupPath + "\\tmps", tmpSavePath))
                                            {
                                                Log("驱动包保存路径无效：" + mCurrentCASoftware.companyId);
                                                continue;
                                            }
                                            if (!Directory.Exists(tmpSavePath))
                                            {
                                                Directory.CreateDirectory(tmpSavePath);
                                            }
                                            foreach (var jsvFileUrl in jsVersionFile.files)
                                            {
                                                string tmpFileUrl = jsvFileUrl.url;
                                                Uri tmpUri = new Uri(tmpFileUrl);
                                                // Path.GetFileName drops any directory part. An
                                                // empty name, or one that would land outside the
                                                // company folder, skips only that file.
                                                string tmpFileName = Path.GetFileName(SystemHelper.GetFileName(tmpFileUrl));
                                                if (string.IsNullOrEmpty(tmpFileName) || !IsPathUnder(tmpSavePath, tmpSavePath + "\\" + tmpFileName))
                                                {
                                                    Log("驱动文件名无效：" + tmpFileUrl);
                                                    continue;
                                                }
                                                // Lowercasing lets ".EXE" match the exe test below.
                                                string tmpExt = Path.GetExtension(tmpFileName).ToLower();
                                                Task<byte[]> tmpDownloadTask = NetworkHelper.DownloadDataAsync(jsvFileUrl.url);
                                                // Reading Result blocks this worker thread until the
                                                // download ends. Empty payloads are not written.
                                                if (tmpDownloadTask != null && tmpDownloadTask.Result.Length > 0)
                                                {
                                                    string tmpFilePath = tmpSavePath + "\\" + tmpFileName;
                                                    // FileMode.Create overwrites a file of the same name
                                                    // from an earlier run.
                                                    using (var fileStream = new FileStream(tmpFilePath, FileMode.Create))
                                                    {
                                                        fileStream.Write(tmpDownloadTask.Result, 0, tmpDownloadTask.Result.Length);
                                                        fileStream.Dispose();
                                                    }

                                                    // Only the first exe becomes the install source;
                                                    // other files are saved beside it but not run.
                                                    if (tmpExt.EndsWith("exe") && mCurrentCASoftware.fileName.Length == 0)
                                                    {
                                                        mCurrentCASoftware.fileName = tmpFileName;
                                                        mCurrentCASoftware.sourcePath = tmpFilePath;
                                                    }
                                                }
                                            }                                           
                                            
                                            Thread.Sleep(2000);
                                            this.mb.Invoke(new Action(() => { this.mb.InvokeJS("showCA(1);showCA2ProgressInfo('" + Uri.EscapeDataString("驱动安装中") + "');"); }));

                                            // Checked again because a newer call may have started
                                            // during the downloads. On a mismatch nothing is
                                            // installed and the cancel is logged.
                                            if (tmpSign == mDownloadTaskSign)
                                            {
                                                // If no exe was saved, nothing is installed and
                                                // mIsCurrentDownloaded stays unchanged.
                                                if (mCurrentCASoftware.sourcePath.Length > 0)
                                                {
                                                    var tmpRecordStr = "";
                                                    // packTool is the server's pname, matched exactly
                                                    // and case-sensitively; any other text, including
                                                    // null, goes to Install4Default.
                                                    switch (mCurrentCASoftware.packTool)
                                                    {
                                                        case "Microsoft Windows Installer":
                                                            InstallHelper.Install4MicrosoftWindowsInstaller(mCurrentCASoftware.sourcePath, mCurrentCASoftware.productCode, ref tmpRecordStr);
                                                            break;
                                                        case "NSIS":
                                                            InstallHelper.Install4Nsis(mCurrentCASoftware.sourcePath, mCurrentCASoftware.productCode, ref tmpRecordStr);
                                                            break;
                                                        case "Inno Setup":
                                                            InstallHelper.Install4InnoSetup(mCurrentCASoftware.sourcePath, mCurrentCASoftware.productCode, ref tmpRecordStr);
                                                            break;
                                                        case "WISE":
                                                            InstallHelper.Install4WISEInstaller(mCurrentCASoftware.sourcePath, mCurrentCASoftware.productCode, ref tmpRecordStr);
                                                            break;
                                                        default:
                                                            InstallHelper.Install4Default(mCurrentCASoftware.sourcePath, mCurrentCASoftware.productCode, ref tmpRecordStr);
                                                            break;
                                                    }

                                                    if (tmpRecordStr.Length > 0)
                                                    {
                                                        Log("安装记录：" + tmpRecordStr);
                                                    }
                                                    // Marked done before saving, so later unforced calls
                                                    // return early.
                                                    mIsCurrentDownloaded = true;
                                                    saveCASoftware(mCurrentCASoftware);
                                                }
                                            }
                                            else Log("安装已取消！");
                                        }
                                    }
								}

								tmpJsvData.data.Clear();
								
								
								// An empty tmpClient means an install source was found; the final
								// update then shows the key's short name plus a suffix instead.
								if (mCurrentCASoftware?.sourcePath?.Length > 0)  tmpClient = "";
							}
							else {

								// The response parsed, but data was null or empty.
								tmpClient = "[未检测到安装包]";
							}
						}
						tmpJsonStr = "";
					}
					// This update runs after every outcome of a task that passed the first sign
					// check, including a failed request.
					this.mb.Invoke(new Action(() => {
						// Both values are URI-escaped because they sit inside single-quoted JS
						// strings. Any error from the page call is swallowed so the task ends
						// quietly.
						try {
							var t1 = string.IsNullOrEmpty(mCurrentUsbKey?.ShortName) ? "" : Uri.EscapeDataString(mCurrentUsbKey?.ShortName);
							var t2 = tmpClient.Length == 0 ? Uri.EscapeDataString(mCurrentUsbKey?.ShortName+"驱动") : Uri.EscapeDataString(tmpClient);
							this.mb.InvokeJS("showCA(2);showCAInfo('" + t1 + "','" + t2 +"');");
						} catch {						
						}
					}));
				}
			});
			mDownloadTask.Start();
			
			return true;
        }
		
				
		/// <summary>
		/// Both paths are made absolute and given a trailing separator, so "tmps" does not match
		/// "tmpsX" and a path equal to the base counts as inside. Example: base C:\a\tmps with path
		/// C:\a\tmps\..\x gives C:\a\x\, which does not start with C:\a\tmps\, so false.
		/// </summary>
		private static bool IsPathUnder(string baseDir, string path)
		{
			string tmpBase = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
			string tmpFull = Path.GetFullPath(path);
			if (!tmpFull.EndsWith(Path.DirectorySeparatorChar.ToString())) tmpFull += Path.DirectorySeparatorChar;
			return tmpFull.StartsWith(tmpBase, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Unlike the final update above, the arguments are inserted as given, so callers must pass
		/// text already fit for a single-quoted JS string.
		/// </summary>
		private void refreshCaSoftwareBar(string caname, string caclient){
			this.mb.Invoke(new Action(() => { 
				mb.InvokeJS("showCA(2);showCAInfo('"+caname+"','"+caclient+"')");
			}));
		}
		
		
		
		/// <summary>
		/// Re-reads the key, then forces a full run whatever mIsCurrentDownloaded says. The
		/// returned flag is ignored.
		/// </summary>
		private void updateClientRes(){
			
			mCurrentUsbKey = mSoftwareProc.GetCurrUsbKeyInfo();
			
			GetDownloadedInfo(true);
			
		}
		
    }
}
