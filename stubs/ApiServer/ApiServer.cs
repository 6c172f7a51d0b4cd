// Stand-in for the product's API server, which cannot be had here. A small HttpListener program
// answering from a JSON data file that the tester edits (read again on every request):
//   getCacomp                        -> the data file's "cacomp" list (the keys JsCacomp reads)
//   getVersion?filetype=&cacomp=     -> {"time": data "time", "data": "versions" entries of that filetype and cacomp}
//   getTools                         -> the data file's "tools" list (as JsTool reads it)
//   setDownLoadToolRecord?id=        -> counts the downloads per id and answers {"id":..,"count":..}
//   files/NAME                       -> the file NAME from the folder "filesDir" (relative to the data file)
// Start: mono out/stubs/ApiServer.exe [data.json] [http://127.0.0.1:9101/]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace ApiServer
{
    public static class Server
    {
        /// <summary>
        /// setDownLoadToolRecord 的计数：工具 id → 下载次数
        /// </summary>
        public static readonly Dictionary<string, int> DownloadCounts = new Dictionary<string, int>();

        public static void Main(string[] args)
        {
            var dataFile = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json");
            var prefix = args.Length > 1 ? args[1] : "http://127.0.0.1:9101/";
            Start(dataFile, prefix);
            Console.WriteLine("ApiServer: " + prefix + " <- " + Path.GetFullPath(dataFile));
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }

        public static HttpListener Start(string dataFile, string prefix)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new System.Threading.Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); } catch { return; }
                    try { Answer(ctx, dataFile); }
                    catch (Exception ex) { Console.WriteLine(ex); try { Send(ctx, 500, Encoding.UTF8.GetBytes(ex.Message)); } catch { } }
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static void Answer(HttpListenerContext ctx, string dataFile)
        {
            var q = ctx.Request.QueryString;
            var path = ctx.Request.Url.AbsolutePath.Trim('/');
            Console.WriteLine(ctx.Request.HttpMethod + " " + ctx.Request.Url.PathAndQuery);
            var data = JObject.Parse(File.ReadAllText(dataFile, Encoding.UTF8));
            JToken answer;
            switch (path)
            {
                case "getCacomp":
                    answer = data["cacomp"] ?? new JArray();
                    break;
                case "getVersion":
                    var versions = (data["versions"] ?? new JArray()).Where(v =>
                        (string)v["filetype"] == q["filetype"] && (string)v["cacomp"] == q["cacomp"]);
                    answer = new JObject { ["time"] = data["time"], ["data"] = new JArray(versions) };
                    break;
                case "getTools":
                    answer = data["tools"] ?? new JArray();
                    break;
                case "setDownLoadToolRecord":
                    int count;
                    lock (DownloadCounts)
                    {
                        DownloadCounts.TryGetValue(q["id"] ?? "", out count);
                        DownloadCounts[q["id"] ?? ""] = ++count;
                    }
                    answer = new JObject { ["id"] = q["id"], ["count"] = count };
                    break;
                default:
                    if (path.StartsWith("files/"))
                    {
                        var dir = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dataFile)), (string)data["filesDir"] ?? "files");
                        var file = Path.Combine(dir, Path.GetFileName(path.Substring(6)));
                        if (File.Exists(file))
                        {
                            Send(ctx, 200, File.ReadAllBytes(file));
                            return;
                        }
                    }
                    Send(ctx, 404, Encoding.UTF8.GetBytes("not found"));
                    return;
            }
            Send(ctx, 200, Encoding.UTF8.GetBytes(answer.ToString(Newtonsoft.Json.Formatting.None)));
        }

        private static void Send(HttpListenerContext ctx, int status, byte[] body)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        }
    }
}
