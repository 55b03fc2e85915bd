/*
 * Reads and edits the hosts file at Cfg.HostsPath. The program's mappings live in one block
 * between two marker comment lines: an "ip domain" line for each of Cfg.Domains, then a
 * "# 备用节点 <ip>" line for each backup node. Every change first copies hosts into Cfg.DataDir,
 * and lines outside the block are written back as they were.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace ChromeTranslateHosts
{
    internal static class HostsFile
    {
        const string BlockBegin = "# >>> ChromeTranslateHosts 开始（由程序写入，请勿手改） >>>";
        const string BlockEnd = "# <<< ChromeTranslateHosts 结束 <<<";

        public static string[] ReadAllLines()
        {
            return File.ReadAllLines(Cfg.HostsPath);
        }

        // 写入映射块：先备份，去掉旧块，再在末尾追加新块。
        public static void Apply(string ip, IEnumerable<string> backups)
        {
            var lines = WithoutBlock(BackupAndRead());
            lines.Add(BlockBegin);
            foreach (var d in Cfg.Domains) lines.Add(ip + " " + d);
            if (backups != null)
                foreach (var b in backups) lines.Add("# 备用节点 " + b);
            lines.Add(BlockEnd);
            File.WriteAllLines(Cfg.HostsPath, lines.ToArray());
        }

        /// <summary>
        /// The address of the block's first mapping line, or null when there is no block.
        /// </summary>
        public static string GetCurrentBlockIp()
        {
            bool inBlock = false;
            foreach (var ln in ReadAllLines())
            {
                string t = ln.Trim();
                if (t == BlockBegin) { inBlock = true; continue; }
                if (t == BlockEnd) inBlock = false;
                if (!inBlock || t.Length == 0 || t.StartsWith("#")) continue;
                return t.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)[0];
            }
            return null;
        }

        public static bool BlockExists()
        {
            foreach (var ln in ReadAllLines()) if (ln.Trim() == BlockBegin) return true;
            return false;
        }

        // 还原：先备份，再删掉映射块，其余行保持原样。
        public static void Restore()
        {
            File.WriteAllLines(Cfg.HostsPath, WithoutBlock(BackupAndRead()).ToArray());
        }

        public static void FlushDns()
        {
            var psi = new ProcessStartInfo("ipconfig", "/flushdns");
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            using (var p = Process.Start(psi)) p.WaitForExit();
        }

        static string[] BackupAndRead()
        {
            Directory.CreateDirectory(Cfg.DataDir);
            File.Copy(Cfg.HostsPath, Path.Combine(Cfg.DataDir, "hosts.bak"), true);
            return ReadAllLines();
        }

        /// <summary>
        /// Drops the marker lines and everything between them; a begin marker without an end drops
        /// the rest of the file.
        /// </summary>
        static List<string> WithoutBlock(string[] lines)
        {
            var kept = new List<string>();
            bool inBlock = false;
            foreach (var ln in lines)
            {
                string t = ln.Trim();
                if (t == BlockBegin) inBlock = true;
                else if (t == BlockEnd) inBlock = false;
                else if (!inBlock) kept.Add(ln);
            }
            return kept;
        }
    }
}
