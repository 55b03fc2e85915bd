/*
 * Runs the fix. Unless a rescan is forced, it first re-checks the node that hosts already maps and
 * keeps it when it still answers. Otherwise it probes every candidate node at once, each with a
 * bounded timeout, writes the fastest into hosts with the next fastest as backup comments,
 * flushes the DNS cache and reports the chosen node. Progress goes out through the log and status
 * callbacks; onVerified, when given, receives the node that was verified and its latency.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace ChromeTranslateHosts
{
    internal class FixOutcome
    {
        public bool Ok;
        public string Ip;
        public long Ms;
        /// <summary>How many nodes answered.</summary>
        public int Found;
        public string Message;
    }

    internal static class Fixer
    {
        const int ProbeTimeoutMs = 6000;

        public static FixOutcome Run(bool forceRescan, Action<string> log, Action<string> status, Action<string, long> onVerified)
        {
            if (!forceRescan)
            {
                var cur = HostsFile.GetCurrentBlockIp();
                if (cur != null)
                {
                    status("正在验证现有节点 " + cur + "…");
                    var r = NetProbe.Translate(Cfg.Domains[0], cur, ProbeTimeoutMs);
                    if (r.Ok)
                    {
                        log("现有节点 " + cur + " 可用，" + r.Ms + "ms，hosts 无需改动。");
                        if (onVerified != null) onVerified(cur, r.Ms);
                        return new FixOutcome { Ok = true, Ip = cur, Ms = r.Ms, Found = 1, Message = "现有节点可用" };
                    }
                    log("现有节点 " + cur + " 不可用（" + r.Detail + "），改为重新测速。");
                }
            }

            // 并发测速所有候选节点，每个节点一个线程。
            string[] nodes = Cfg.Nodes;
            status("正在测速 " + nodes.Length + " 个候选节点…");
            var results = new ProbeResult[nodes.Length];
            var threads = new List<Thread>();
            for (int i = 0; i < nodes.Length; i++)
            {
                int k = i;
                var t = new Thread(() => results[k] = NetProbe.Translate(Cfg.Domains[0], nodes[k], ProbeTimeoutMs));
                t.IsBackground = true;
                t.Start();
                threads.Add(t);
            }
            foreach (var t in threads) t.Join();

            var ok = new List<int>();
            for (int i = 0; i < nodes.Length; i++)
            {
                if (results[i].Ok) { ok.Add(i); log("节点 " + nodes[i] + "：可用，" + results[i].Ms + "ms"); }
                else log("节点 " + nodes[i] + "：不可用（" + results[i].Detail + "）");
            }
            if (ok.Count == 0)
            {
                log("没有可用节点，hosts 未改动。");
                return new FixOutcome { Ok = false, Found = 0, Message = "没有找到可用节点（hosts 未改动），请检查网络后重试。" };
            }

            ok = ok.OrderBy(i => results[i].Ms).ToList();
            string best = nodes[ok[0]];
            long ms = results[ok[0]].Ms;
            var backups = ok.Skip(1).Select(i => nodes[i]).ToList();
            status("正在写入 hosts…");
            HostsFile.Apply(best, backups);
            log("已写入 hosts：" + best + "（" + ms + "ms），备用节点 " + backups.Count + " 个。");
            HostsFile.FlushDns();
            log("已刷新 DNS 缓存。");
            if (onVerified != null) onVerified(best, ms);
            return new FixOutcome { Ok = true, Ip = best, Ms = ms, Found = ok.Count, Message = "已写入 " + best };
        }
    }
}
