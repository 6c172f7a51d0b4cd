// Stand-in for xwinupgrade.exe, the updater that the client's WinUpgrade starts with the new
// version's URL as Base64 of UTF-8. It records the decoded URL, one line, in xwinupgrade.log beside
// itself, and exits.
using System;
using System.IO;
using System.Text;

static class Program
{
    static void Main(string[] args)
    {
        var url = Encoding.UTF8.GetString(Convert.FromBase64String(args[0]));
        File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "xwinupgrade.log"), url + Environment.NewLine);
    }
}
