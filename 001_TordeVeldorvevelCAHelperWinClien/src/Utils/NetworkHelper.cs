using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace TordeVel.dorvevel.CAHelper.WinClient.Utils
{
    /// <summary>
    /// 网络帮助
    /// </summary>
    public class NetworkHelper
    {
        /// <summary>
        /// POST请求（同步等待），成功状态码返回true，outResStr为返回内容或异常信息
        /// </summary>
        public static bool PostAsync(string url, Dictionary<string, string> myDictionary, string postParaJsonStr, ref string outResStr)
        {
            // Blocks the caller on .Result until the whole body is read. Returns true only for a
            // 2xx status. outResStr holds the body for any status, or the exception message.
            bool result = false;
            var httpClientHandler = new HttpClientHandler() { AutomaticDecompression = DecompressionMethods.GZip };
            try
            {
                using (var httpClient = new HttpClient(httpClientHandler))
                {
                    using (HttpContent httpContent = new StringContent(postParaJsonStr))
                    {
                        // Content-Type ends up as application/x-www-form-urlencoded with charset
                        // UTF-8, whatever postParaJsonStr contains.
                        httpContent.Headers.ContentType.CharSet = "UTF-8";
                        httpContent.Headers.ContentType.MediaType = "application/x-www-form-urlencoded";//设置Content-Type头

                        if (myDictionary != null)
                        {
                            foreach (var item in myDictionary)
                            {
                                // These go on the content headers. A name that belongs to request
                                // headers makes Add throw, and the call then returns false with
                                // the exception text.
                                httpContent.Headers.Add(item.Key, item.Value);//设置header头
                            }
                            // The caller's dictionary is emptied after its headers are copied, so
                            // it cannot be reused for a second call.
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
                // Failures from .Result arrive wrapped in AggregateException, so this message may
                // be the wrapper's rather than the inner one.
                outResStr = ex.Message;
                result = false;
            }
            return result;
        }

        /// <summary>
        /// GET请求（同步等待），成功状态码返回true，outResStr为返回内容或异常信息
        /// </summary>
        public static bool GetAsync(string url, Dictionary<string, string> myDictionary, string postParaJsonStr, ref string outResStr)
        {
            // Same contract as PostAsync. Headers go on the client's request headers here, so
            // request header names are accepted.
            bool result = false;
            var httpClientHandler = new HttpClientHandler() { AutomaticDecompression = DecompressionMethods.GZip };
            try
            {
                using (var httpClient = new HttpClient(httpClientHandler))
                {
                    if (myDictionary != null)
                    {
                        foreach (var item in myDictionary)
                        {
                            httpClient.DefaultRequestHeaders.Add(item.Key, item.Value);//设置header头
                        }
                        // Emptied after copying, as in PostAsync.
                        myDictionary.Clear();
                    }
                    var getResult = httpClient.GetAsync(url).Result;
                    outResStr = getResult.Content.ReadAsStringAsync().Result;
                    result = getResult.IsSuccessStatusCode;
                    getResult.Dispose();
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

        /// <summary>
        /// 下载文件数据，失败时为空数组
        /// </summary>
        public static Task<byte[]> DownloadDataAsync(string url)
        {
            // Runs the download on the thread pool. Any failure yields an empty array, which
            // cannot be told apart from an empty file.
            return Task.Run(() =>
            {
                try
                {
                    using (var client = new WebClient())
                    {
                        return client.DownloadData(url);
                    }
                }
                catch
                {
                    return new byte[0];
                }
            });
        }

        /// <summary>
        /// 获取本机IP地址（IPv4）
        /// </summary>
        public static string GetAddressIP()
        {
            // Takes the first IPv4 address in the order DNS returns them, or "" when the host has
            // none.
            string addressIP = "";
            foreach (IPAddress ip in Dns.GetHostAddresses(Dns.GetHostName()))
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    addressIP = ip.ToString();
                    break;
                }
            }
            return addressIP;
        }
    }
}
