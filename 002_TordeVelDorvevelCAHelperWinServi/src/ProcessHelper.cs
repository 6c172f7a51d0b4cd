using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace TordeVel.Dorvevel.CAHelper.WinService2
{
    /// <summary>
    /// 按程序名查找进程
    /// </summary>
    public static class ProcessHelper
    {
        /// <summary>
        /// Process.GetProcessesByName. Under Mono every other managed process is named after the
        /// runtime (mono-sgen), so there the process whose program (the first argument after the
        /// runtime's options) is NAME.exe counts as NAME.
        /// </summary>
        public static Process[] GetProcessesByName(string name)
        {
            if (Type.GetType("Mono.Runtime") == null)
            {
                return Process.GetProcessesByName(name);
            }
            name = Path.GetFileNameWithoutExtension(name) + ".exe";
            return Process.GetProcesses().Where(p =>
            {
                try
                {
                    var program = File.ReadAllText("/proc/" + p.Id + "/cmdline").Split('\0').Skip(1).FirstOrDefault(a => !a.StartsWith("-"));
                    return program != null && string.Equals(Path.GetFileName(program.Replace('\\', '/')), name, StringComparison.OrdinalIgnoreCase);
                }
                catch
                {
                    return false;
                }
            }).ToArray();
        }
    }
}
