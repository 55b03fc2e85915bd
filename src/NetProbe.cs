/*
 * Checks whether a Google node serves Chrome's translation: it connects to the node on port 443,
 * speaks TLS with the translate domain as the server name and the certificate checked by the
 * framework as Chrome would check it, sends one short translate request and counts only an HTTP
 * 200 answer as working. A timer closes the connection when the timeout runs out, so every step
 * shares one time limit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Threading;

namespace ChromeTranslateHosts
{
    internal class ProbeResult
    {
        public bool Ok;
        /// <summary>How long the whole exchange took, in milliseconds.</summary>
        public long Ms;
        /// <summary>A few words on the outcome, such as why it failed.</summary>
        public string Detail;
    }

    internal static class NetProbe
    {
        // 用指定域名在指定 IP 上真实请求一次翻译接口。
        public static ProbeResult Translate(string domain, string ip, int timeoutMs)
        {
            var r = new ProbeResult();
            var sw = Stopwatch.StartNew();
            bool timedOut = false;
            using (var tcp = new TcpClient())
            using (new Timer(o => { timedOut = true; tcp.Close(); }, null, timeoutMs, Timeout.Infinite))
            {
                try
                {
                    int code = Exchange(tcp, domain, ip);
                    r.Ok = code == 200;
                    r.Detail = r.Ok ? "正常" : "HTTP 状态 " + code;
                }
                catch (Exception e) { r.Detail = timedOut ? "超时" : Explain(e); }
            }
            r.Ms = sw.ElapsedMilliseconds;
            return r;
        }

        static int Exchange(TcpClient tcp, string domain, string ip)
        {
            tcp.Connect(IPAddress.Parse(ip), 443);
            using (var ssl = new SslStream(tcp.GetStream()))
            {
                ssl.AuthenticateAsClient(domain);
                var req = Encoding.ASCII.GetBytes("GET /translate_a/single?client=gtx&sl=en&tl=zh-CN&dt=t&q=hello HTTP/1.1\r\n"
                    + "Host: " + domain + "\r\nConnection: close\r\n\r\n");
                ssl.Write(req, 0, req.Length);
                // 状态行形如 "HTTP/1.1 200 OK"。
                string status = new StreamReader(ssl, Encoding.ASCII).ReadLine();
                if (status == null) throw new IOException("没有应答");
                return int.Parse(status.Split(' ')[1]);
            }
        }

        static string Explain(Exception e)
        {
            if (e is AuthenticationException) return "证书无效";
            var se = e as SocketException;
            if (se != null && se.SocketErrorCode == SocketError.ConnectionRefused) return "连接被拒绝";
            return "连接失败：" + e.Message;
        }
    }
}
