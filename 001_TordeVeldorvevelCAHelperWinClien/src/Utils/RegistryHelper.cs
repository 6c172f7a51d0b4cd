using Microsoft.Win32;

namespace TordeVel.dorvevel.CAHelper.WinClient.Utils
{
    /// <summary>
    /// 注册表帮助
    /// </summary>
    public class RegistryHelper
    {
        /// <summary>
        /// 判断注册表项是否存在
        /// </summary>
        public static bool IsExists(RegistryKey root, string subKey)
        {
            // Opens the key read-only and disposes it at once.
            using (RegistryKey key = root.OpenSubKey(subKey))
            {
                return key != null;
            }
        }

        /// <summary>
        /// 读取注册表值，项或值不存在时为null
        /// </summary>
        public static object GetValue(RegistryKey root, string subKey, string name)
        {
            using (RegistryKey key = root.OpenSubKey(subKey))
            {
                // Returns null when either the key or the value is missing.
                return key?.GetValue(name);
            }
        }
    }
}
