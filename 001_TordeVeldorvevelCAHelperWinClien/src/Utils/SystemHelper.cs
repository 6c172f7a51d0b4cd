/*
 * Collects static helpers the client calls on their own, with no shared state between them. They
 * read the machine name, OS bitness and screen DPI, create and read .lnk shortcuts through the
 * late-bound WScript.Shell COM object, and read and write UTF-8 text files. They also check for,
 * install, uninstall, start and stop Windows services. The rest convert strings and whole files to
 * and from Base64 and take a file name from the end of a URL.
 */
using TordeVel.dorvevel.CAHelper.WinClient.Models;
using System;
using System.Collections;
using System.Configuration.Install;
using System.Drawing;
using System.IO;
using System.ServiceProcess;
using System.Text;
using System.Web;
using System.Windows.Forms;

namespace TordeVel.dorvevel.CAHelper.WinClient.Utils
{
    /// <summary>
    /// 系统帮助
    /// </summary>
    public class SystemHelper
    {

        #region 系统信息

        /// <summary>
        /// 获取计算机名称
        /// </summary>
        /// <returns></returns>
        public static string GetComputerName()
        {
            return SystemInformation.ComputerName;
        }

        /// <summary>
        /// 判断是否x64系统
        /// </summary>
        /// <returns></returns>
        public static bool Is64BitOperatingSystem()
        {
            return Environment.Is64BitOperatingSystem;
        }

        #endregion

        #region 桌面快捷

        /// <summary>
        /// 创建快捷方式
        /// </summary>
        /// <param name="lnkFilePath">快捷方式及路径</param>
        /// <param name="targetPath">目标路径</param>
        /// <param name="workDir">工作目录</param>
        /// <param name="args">快捷参数</param>
        public static void CreateShortcut(string lnkFilePath, string targetPath, string workDir, string args = "")
        {
            // The shell object is bound at run time through dynamic, so a wrong member name shows
            // up only as a run-time error. CreateShortcut returns a shortcut object for the path,
            // and nothing is written to disk until Save.
            Type shellType = Type.GetTypeFromProgID("WScript.Shell");
            dynamic shell = Activator.CreateInstance(shellType);
            var lnk = shell.CreateShortcut(lnkFilePath);
            lnk.TargetPath = targetPath;
            lnk.Arguments = args;
            lnk.WorkingDirectory = workDir;
            lnk.Save();
        }

        /// <summary>
        /// 读取桌面快捷
        /// </summary>
        /// <param name="lnkFilePath">快捷路径</param>
        /// <returns></returns>
        public static ShortcutDescription ReadShortcut(string lnkFilePath)
        {
            // The same shell call that creates shortcuts opens the existing .lnk at this path, and
            // its three fields are copied into a ShortcutDescription.
            Type shellType = Type.GetTypeFromProgID("WScript.Shell");
            dynamic shell = Activator.CreateInstance(shellType);
            var lnk = shell.CreateShortcut(lnkFilePath);
            ShortcutDescription shortcut = new ShortcutDescription();
            shortcut.TargetPath = lnk.TargetPath;
            shortcut.Arguments = lnk.Arguments;
            shortcut.WorkDir = lnk.WorkingDirectory;
            return shortcut;
        }
        #endregion

        #region 文件

        /// <summary>
        /// 读取文件
        /// </summary>
        /// <param name="filePath">文件路径</param>
        /// <returns></returns>
        public static string ReadFile(string filePath)
        {
            string fileReadResult = "";
            // A missing file throws FileNotFoundException. The whole file is returned as one
            // string.
            using (StreamReader sr = new StreamReader(filePath, Encoding.UTF8))
            {
                fileReadResult = sr.ReadToEnd();
                sr.Dispose();
            }
            return fileReadResult;
        }

        /// <summary>
        /// 写文件
        /// </summary>
        /// <param name="filePath">文件路径</param>
        /// <param name="fileContent">文件内容</param>
        /// <param name="fileAppend">true：追加，false：重写</param>
        /// <returns></returns>
        public static string WriteFile(string filePath, string fileContent, bool fileAppend)
        {
            string fileWriteResult = "";
            // fileAppend true adds to the end of the file and false replaces it. The file is
            // created if it does not exist. Encoding.UTF8 carries a byte-order mark, which
            // StreamWriter writes at the start of a new or empty file.
            using (StreamWriter sw = new StreamWriter(filePath, fileAppend, Encoding.UTF8))
            {
                sw.Write(fileContent);
                sw.Dispose();
            }
            // The result is always the empty string.
            return fileWriteResult;
        }

        #endregion

        #region 服务

        /// <summary>
        /// 检查服务是否存在
        /// </summary>
        /// <param name="serviceName">服务名称</param>
        /// <returns></returns>
        public static bool IsServiceExisted(string serviceName)
        {
            ServiceController[] services = ServiceController.GetServices();
            foreach (ServiceController sc in services)
            {
                // Matches the service key name rather than the display name, ignoring case. A null
                // serviceName throws NullReferenceException.
                if (sc.ServiceName.ToLower() == serviceName.ToLower())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 安装服务
        /// </summary>
        public static void InstallService(string serviceFilePath)
        {
            // AssemblyInstaller runs the installer classes found in the assembly at
            // serviceFilePath. Install and Commit share the same savedState dictionary so that
            // Commit sees what Install recorded.
            using (AssemblyInstaller installer = new AssemblyInstaller())
            {
                installer.UseNewContext = true;
                installer.Path = serviceFilePath;
                IDictionary savedState = new Hashtable();
                installer.Install(savedState);
                installer.Commit(savedState);
            }
        }

        /// <summary>
        /// 卸载服务
        /// </summary>
        public static void UninstallService(string serviceFilePath)
        {
            using (AssemblyInstaller installer = new AssemblyInstaller())
            {
                installer.UseNewContext = true;
                installer.Path = serviceFilePath;
                // Passing null gives the uninstall no saved state from an earlier install.
                installer.Uninstall(null);
            }
        }

        /// <summary>
        /// 启动服务
        /// </summary>
        /// <param name="serviceName">服务名称</param>
        public static void ServiceStart(string serviceName)
        {
            using (ServiceController control = new ServiceController(serviceName))
            {
                // Only a Stopped service is started, and the call returns without waiting for it
                // to reach Running. Paused or pending services are left as they are, and a name
                // with no matching service makes Status throw InvalidOperationException.
                if (control.Status == ServiceControllerStatus.Stopped)
                {
                    control.Start();
                }
            }
        }

        /// <summary>
        /// 停止服务
        /// </summary>
        /// <param name="serviceName">服务名称</param>
        public static void ServiceStop(string serviceName)
        {
            using (ServiceController control = new ServiceController(serviceName))
            {
                // Only a Running service is asked to stop, and the call returns without waiting
                // for Stopped.
                if (control.Status == ServiceControllerStatus.Running)
                {
                    control.Stop();
                }
            }
        }
        #endregion

        #region 系统DPI

        /// <summary>
        /// 获取系统DPI
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        public static void SystemDpi(out int x, out int y)
        {
            // Graphics for a zero window handle describes the screen, so the DPI read here is the
            // display's. The fractional part is truncated by the int cast.
            using (Graphics graphics = Graphics.FromHwnd(IntPtr.Zero))
            {
                x = (int)graphics.DpiX;
                y = (int)graphics.DpiY;
                graphics.Dispose();
            }
        }

        /// <summary>
        /// 系统缩放
        /// </summary>
        /// <param name="DpiIndex"></param>
        /// <returns></returns>
        public static double SystemScaling(int DpiIndex)
        {
            // Maps a DPI value to its scale factor relative to 96. For example, 144 gives 1.5
            // because 144 / 96 = 1.5. Any other value, such as 240, falls through and returns 1.
            switch (DpiIndex)
            {
                case 96: return 1;
                case 120: return 1.25d;
                case 144: return 1.5d;
                case 168: return 1.75d;
                case 192: return 2d;
            }
            return 1;
        }

        #endregion

        #region 转Base64

        /// <summary>
        /// 字符串转Base64
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string StrToBase64(string str)
        {
            // The string is encoded as UTF-8 bytes before Base64, so Base64ToStr reverses it
            // exactly.
            var buffer = System.Text.Encoding.UTF8.GetBytes(str);
            return Convert.ToBase64String(buffer);
        }

        /// <summary>
        /// Base64转字符串
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string Base64ToStr(string str)
        {
            // Input that is not valid Base64 throws FormatException.
            var buffer = Convert.FromBase64String(str);
            return Encoding.UTF8.GetString(buffer);
        }

        /// <summary>
        /// PDF文件转Base64
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public static string PdfToBase64(string file)
        {
            string pdfToBase64Result = "";
            // Reads the whole file into a buffer the size of the stream, whatever its type, and
            // encodes it in one string.
            using (System.IO.FileStream stream = new System.IO.FileStream(file, System.IO.FileMode.Open, System.IO.FileAccess.Read))
            {
                byte[] pdfBuffer = new byte[stream.Length];
                stream.Read(pdfBuffer, 0, pdfBuffer.Length);
                pdfToBase64Result = Convert.ToBase64String(pdfBuffer);
            }
            return pdfToBase64Result;
        }

        /// <summary>
        /// 根据链接获取文件名称
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static string GetFileName(string url)
        {
            // Takes the text after the last '/' and URL-decodes it. For example,
            // ".../docs/my%20file.pdf" gives "my file.pdf". A trailing slash gives an empty name,
            // and a query string stays attached, so "x.pdf?a=1" stays "x.pdf?a=1".
            var urlChildren = url.Trim().Split('/');
            if (urlChildren != null && urlChildren.Length > 0)
            {
                return HttpUtility.UrlDecode(urlChildren[urlChildren.Length - 1]);
            }
            return "";
        }
        #endregion
    }
}
