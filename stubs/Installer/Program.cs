// Stand-in for the installers of the tools and drivers that the client downloads and runs, and
// for msiexec (the Windows Installer host). It appends its name and arguments, one line, to the
// file named by the environment variable INSTALLER_LOG, else installer.log beside itself, and
// exits 0.
using System;
using System.IO;
using System.Reflection;

static class Program
{
    static int Main(string[] args)
    {
        var log = Environment.GetEnvironmentVariable("INSTALLER_LOG");
        if (string.IsNullOrEmpty(log)) log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "installer.log");
        File.AppendAllText(log, Path.GetFileName(Assembly.GetEntryAssembly().Location) + " " + string.Join(" ", args) + Environment.NewLine);
        return 0;
    }
}
