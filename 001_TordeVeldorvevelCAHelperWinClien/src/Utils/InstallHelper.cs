using System;
using System.Diagnostics;

namespace TordeVel.dorvevel.CAHelper.WinClient.Utils
{
    /// <summary>
    /// 安装帮助：按打包工具的静默参数运行安装程序并等待结束
    /// </summary>
    public class InstallHelper
    {
        /// <summary>
        /// Microsoft Windows Installer（msi）：msiexec /i 静默安装
        /// </summary>
        public static void Install4MicrosoftWindowsInstaller(string fileName, string productCode, ref string info)
        {
            // The package path is quoted so paths with spaces work. /qn runs with no UI and
            // /norestart suppresses the reboot.
            Run("msiexec", "/i \"" + fileName + "\" /qn /norestart", productCode, ref info);
        }

        /// <summary>
        /// NSIS：/S
        /// </summary>
        public static void Install4Nsis(string fileName, string productCode, ref string info)
        {
            // NSIS switches are case-sensitive, so this must stay an upper-case /S.
            Run(fileName, "/S", productCode, ref info);
        }

        /// <summary>
        /// Inno Setup：/VERYSILENT
        /// </summary>
        public static void Install4InnoSetup(string fileName, string productCode, ref string info)
        {
            Run(fileName, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART", productCode, ref info);
        }

        /// <summary>
        /// WISE：/s
        /// </summary>
        public static void Install4WISEInstaller(string fileName, string productCode, ref string info)
        {
            Run(fileName, "/s", productCode, ref info);
        }

        /// <summary>
        /// 其他：直接运行
        /// </summary>
        public static void Install4Default(string fileName, string productCode, ref string info)
        {
            Run(fileName, "", productCode, ref info);
        }

        /// <summary>
        /// Blocks until the installer exits, with no timeout. info is always set, either to the
        /// exit code or to the exception message, and nothing is thrown. productCode only appears
        /// in info.
        /// </summary>
        private static void Run(string fileName, string arguments, string productCode, ref string info)
        {
            try
            {
                var si = new ProcessStartInfo(fileName, arguments);
                // With shell execute off, fileName must be an executable rather than a document,
                // which is why MSI packages go through msiexec.
                si.UseShellExecute = false;
                si.WindowStyle = ProcessWindowStyle.Hidden;
                using (var p = Process.Start(si))
                {
                    p.WaitForExit();
                    info = $"{fileName} {arguments}（{productCode}）退出码：{p.ExitCode}";
                }
            }
            catch (Exception ex)
            {
                info = $"{fileName} {arguments}（{productCode}）安装异常：{ex.Message}";
            }
        }
    }
}
