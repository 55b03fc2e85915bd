/*
 * Holds the settings shared by the other classes: the domains that Chrome's built-in translation
 * calls, where the hosts file and the program's own data live, and the candidate Google nodes that
 * Fixer probes. The environment variables CTH_HOSTS and CTH_NODES replace the hosts path and the
 * node list, so that a run can work on a copy of hosts and on nodes of its own.
 */
using System;
using System.IO;

namespace ChromeTranslateHosts
{
    internal static class Cfg
    {
        /// <summary>
        /// Probes use the first entry, so the translate API domain stays first.
        /// </summary>
        public static readonly string[] Domains = { "translate.googleapis.com", "translate-pa.googleapis.com" };

        // 设置后所有 hosts 读写都针对这个路径（副本），不碰系统 hosts。
        public static string HostsPathOverride = Environment.GetEnvironmentVariable("CTH_HOSTS");

        public static string HostsPath
        {
            get
            {
                if (!string.IsNullOrEmpty(HostsPathOverride)) return HostsPathOverride;
                return Path.Combine(Environment.SystemDirectory, "drivers", "etc", "hosts");
            }
        }

        /// <summary>
        /// HostsFile keeps the copy of hosts from before each change here.
        /// </summary>
        public static string DataDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ChromeTranslateHosts"); }
        }

        // 候选节点：Google 前端地址。CTH_NODES（逗号分隔）整体替换这份内置列表。
        public static string[] Nodes = ParseNodes(Environment.GetEnvironmentVariable("CTH_NODES"))
            ?? new[] { "142.251.209.67", "142.250.196.138", "172.217.160.74", "216.58.200.234", "74.125.204.95" };

        static string[] ParseNodes(string list)
        {
            if (string.IsNullOrEmpty(list)) return null;
            return list.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
