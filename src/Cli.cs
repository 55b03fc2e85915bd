/*
 * Handles the console modes picked by the first argument: a self-test that runs the real fix, a
 * dry run of hosts editing on a copy, a restore, and a screenshot of the main window. Each mode
 * collects its output and writes it to a log file at the end, or for the screenshot an error file
 * on failure. The result is reported through Environment.ExitCode: 0 for success, 1 for a
 * self-test that finished but failed, and 2 for an exception. An unknown mode prints a usage line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace ChromeTranslateHosts
{
    // 用于验证/调试的无界面入口（不影响双击启动的图形界面）。
    internal static class Cli
    {
        /// <summary>
        /// Win32 call that renders a window into a device context. Shot uses it first and falls
        /// back to DrawToBitmap if it fails.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool PrintWindow(IntPtr hwnd, IntPtr hdc, uint flags);

        public static void Run(string[] args)
        {
            // Main calls Run only when args is non-empty, so args[0] exists. Modes are matched
            // without regard to case.
            string mode = args[0].ToLowerInvariant();
            if (mode == "--selftest")
            {
                SelfTest(args);
                return;
            }
            if (mode == "--dryrun")
            {
                DryRun(args);
                return;
            }
            if (mode == "--restore")
            {
                Restore(args);
                return;
            }
            if (mode == "--shot")
            {
                Shot(args);
                return;
            }
            Console.WriteLine("用法: --selftest <log> | --dryrun <hosts副本路径> <log> | --restore <log>");
        }

        static void WriteLog(string file, List<string> lines)
        {
            // Writes UTF-8 with a byte order mark. A write failure is ignored, so the exit code
            // already set is kept.
            try { File.WriteAllLines(file, lines.ToArray(), new System.Text.UTF8Encoding(true)); } catch { }
        }

        // 真实跑一遍核心流程，把每一步写进日志文件。
        static void SelfTest(string[] args)
        {
            // With no path argument, the log goes to cth_selftest.txt in the temp folder.
            string log = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "cth_selftest.txt");
            var lines = new List<string>();
            // Keeps each line for the log file and echoes it to the console. A console write
            // failure is ignored so that it cannot stop the logging.
            Action<string> l = s => { lines.Add(s); try { Console.WriteLine(s); } catch { } };
            try
            {
                l("== 自检开始 " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " ==");
                l("管理员=" + new System.Security.Principal.WindowsPrincipal(
                        System.Security.Principal.WindowsIdentity.GetCurrent())
                        .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator));
                l("hosts=" + Cfg.HostsPath);
                // 1) 强制重扫+择优（会真的写入 hosts）
                var o = Fixer.Run(true, l, s => { }, null);
                l("结果: ok=" + o.Ok + " ip=" + o.Ip + " ms=" + o.Ms + " 节点数=" + o.Found + " msg=" + o.Message);
                // Exit code 1 means the run finished but Fixer reported failure.
                Environment.ExitCode = o.Ok ? 0 : 1;
            }
            catch (Exception e)
            {
                l("异常: " + e.ToString());
                Environment.ExitCode = 2;
            }
            WriteLog(log, lines);
        }

        // 模拟验证：对一份 hosts 副本依次做写入、换节点再写、还原，
        // 把每一步的文件内容和检查结果写进日志。
        static void DryRun(string[] args)
        {
            string log = args.Length > 2 ? args[2] : Path.Combine(Path.GetTempPath(), "cth_dryrun.txt");
            var lines = new List<string>();
            Action<string> l = s => { lines.Add(s); try { Console.WriteLine(s); } catch { } };
            try
            {
                string target = args[1];
                // Setting the override before any HostsFile call aims every following step at the
                // copy instead of the system hosts file.
                Cfg.HostsPathOverride = target;
                l("== 模拟写入测试，目标=" + target);
                l("原始内容行数=" + HostsFile.ReadAllLines().Length);

                // ① 首次写入：主节点 + 备用节点
                var backups = new List<string>();
                backups.Add("1.2.3.4");
                backups.Add("5.6.7.8");
                HostsFile.Apply("142.251.209.67", backups);
                l("--- 写入后 ---");
                foreach (var ln in File.ReadAllLines(target)) l("  |" + ln);
                var ip1 = HostsFile.GetCurrentBlockIp();
                l("GetCurrentBlockIp=" + ip1);
                l("BlockExists=" + HostsFile.BlockExists());

                // ② 换节点再写（不带备用节点）
                HostsFile.Apply("142.251.209.200", null);
                var ip2 = HostsFile.GetCurrentBlockIp();
                l("二次写入后 IP=" + ip2 + "（应为 142.251.209.200）");
                // Counts lines with the backup-node marker after the second write, which had no
                // backups, so the log shows whether the first write's backup lines remained.
                int stale1 = CountLines(target, "# 备用节点");
                l("二次写入后备用行数=" + stale1);

                // ③ 还原
                HostsFile.Restore();
                l("--- 还原后 ---");
                foreach (var ln in File.ReadAllLines(target)) l("  |" + ln);
                l("还原后 BlockExists=" + HostsFile.BlockExists() + "（应为 False）");
                // The ?? operator prints "(空)" when no mapping is found.
                l("还原后 GetCurrentBlockIp=" + (HostsFile.GetCurrentBlockIp() ?? "(空)"));
                Environment.ExitCode = 0;
            }
            catch (Exception e)
            {
                l("异常: " + e.ToString());
                Environment.ExitCode = 2;
            }
            WriteLog(log, lines);
        }

        // 统计文件里包含某关键词的行数
        static int CountLines(string file, string keyword)
        {
            int k = 0;
            // Counts each line at most once, even if the keyword appears in it several times.
            foreach (var ln in File.ReadAllLines(file)) if (ln.IndexOf(keyword) >= 0) k++;
            return k;
        }

        static void Restore(string[] args)
        {
            string log = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "cth_restore.txt");
            var lines = new List<string>();
            // Restores the file, then flushes the DNS cache. Either step throwing gives exit code
            // 2.
            try { HostsFile.Restore(); HostsFile.FlushDns(); lines.Add("已还原"); Environment.ExitCode = 0; }
            catch (Exception e) { lines.Add("失败: " + e.Message); Environment.ExitCode = 2; }
            WriteLog(log, lines);
        }

        // 截图自检界面。
        static void Shot(string[] args)
        {
            string png = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "shot.png");
            try
            {
                // Defaults are shot.png in the temp folder and a 9-second wait. A non-numeric seconds
                // value throws, and the catch below records it.
                int sec = args.Length > 2 ? int.Parse(args[2]) : 9;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Shows the form without Application.Run. The loop below pumps messages with
                // DoEvents every 100 ms, so OnLoad and the posted updates render before the
                // capture.
                var f = new MainForm();
                f.Show();
                var end = DateTime.Now.AddSeconds(sec);
                while (DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(100); }
                var bmp = new Bitmap(f.Width, f.Height);
                using (var g = Graphics.FromImage(bmp))
                {
                    IntPtr hdc = g.GetHdc();
                    bool ok = PrintWindow(f.Handle, hdc, 2);
                    g.ReleaseHdc(hdc);
                    if (!ok) f.DrawToBitmap(bmp, new Rectangle(0, 0, f.Width, f.Height));
                }
                bmp.Save(png, ImageFormat.Png);
                f.Close();
                Environment.ExitCode = 0;
            }
            catch (Exception e)
            {
                // The error text goes next to the image path, with ".err.txt" appended.
                try { File.WriteAllText(png + ".err.txt", e.ToString()); } catch { }
                Environment.ExitCode = 2;
            }
        }
    }
}
