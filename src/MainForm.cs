/*
 * Shows a fixed-size window with one row per configured domain, action buttons and a timestamped
 * log. On load it checks admin rights and the system proxy setting, then reads any existing hosts
 * mapping and re-verifies it on a pool thread. Fix and rescan run Fixer.Run on a pool thread and
 * pass it callbacks that send log lines, status text and row updates back to the UI thread through
 * BeginInvoke. The busy flag, together with disabling the buttons, lets only one run happen at a
 * time.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ChromeTranslateHosts
{
    internal class MainForm : Form
    {
        ListView lv;
        RichTextBox log;
        Label lblStatus;
        Button btnFix, btnRescan, btnRestore;
        /// <summary>
        /// Written only on the UI thread through SetBusy. StartWork and OnRestore return early
        /// while it is true, so a second click cannot start overlapping work.
        /// </summary>
        volatile bool busy;

        public MainForm()
        {
            Text = "Chrome 翻译助手（hosts 版）v1.0";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(900, 620);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            Font = new Font("Microsoft YaHei UI", 9f);
            BackColor = Color.FromArgb(248, 249, 251);

            lv = new ListView();
            lv.Location = new Point(16, 16);
            lv.Size = new Size(868, 130);
            lv.View = View.Details;
            lv.FullRowSelect = true;
            lv.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            lv.Columns.Add("域名", 330);
            lv.Columns.Add("绑定 IP", 150);
            lv.Columns.Add("延迟", 90);
            lv.Columns.Add("状态", 270);
            // Adds one row per entry in Cfg.Domains. SetRows later writes the same address,
            // latency and state into every row, because the code tracks a single address for all
            // domains.
            foreach (var d in Cfg.Domains)
            {
                var it = new ListViewItem(d);
                it.SubItems.Add("-");
                it.SubItems.Add("-");
                it.SubItems.Add("未配置");
                lv.Items.Add(it);
            }
            Controls.Add(lv);

            int y = 160;
            btnFix = MakeButton("一键修复", 16, y, 150, Color.FromArgb(37, 99, 235), Color.White);
            btnFix.Click += OnFix;
            btnRescan = MakeButton("重新测速择优", 178, y, 150, Color.White, Color.FromArgb(37, 99, 235));
            btnRescan.Click += OnRescan;
            btnRestore = MakeButton("还原 hosts", 340, y, 130, Color.White, Color.FromArgb(55, 65, 81));
            btnRestore.Click += OnRestore;
            // SetBusy does not disable this button, so the browser can be opened while a run is in
            // progress.
            var btnChrome = MakeButton("打开 Chrome", 752, y, 132, Color.White, Color.FromArgb(55, 65, 81));
            btnChrome.Click += (s, e) => OpenChrome();

            lblStatus = new Label();
            lblStatus.Location = new Point(16, 214);
            lblStatus.Size = new Size(868, 24);
            lblStatus.Text = "正在检测…";
            lblStatus.ForeColor = Color.FromArgb(55, 65, 81);
            Controls.Add(lblStatus);

            log = new RichTextBox();
            log.Location = new Point(16, 244);
            log.Size = new Size(868, 356);
            log.BackColor = Color.White;
            log.BorderStyle = BorderStyle.FixedSingle;
            log.ReadOnly = true;
            log.Font = new Font("Consolas", 9.5f);
            log.WordWrap = true;
            Controls.Add(log);

            // The checks run on Load rather than in the constructor, so the controls already have
            // handles when pool-thread callbacks marshal through BeginInvoke.
            Load += OnLoad;
        }

        /// <summary>
        /// Creates a flat button 42 pixels tall and adds it to the form itself, so callers only
        /// need to wire up Click.
        /// </summary>
        Button MakeButton(string text, int x, int y, int w, Color back, Color fore)
        {
            var b = new Button();
            b.Text = text;
            b.Location = new Point(x, y);
            b.Size = new Size(w, 42);
            b.BackColor = back;
            b.ForeColor = fore;
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderColor = Color.FromArgb(209, 213, 219);
            b.FlatAppearance.BorderSize = 1;
            Controls.Add(b);
            return b;
        }

        void Log(string s)
        {
            // Called from pool threads. BeginInvoke posts the same call to the UI thread and
            // returns at once, so the worker never blocks on the UI.
            if (log.InvokeRequired) { log.BeginInvoke(new Action<string>(Log), s); return; }
            log.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + s + "\r\n");
            log.ScrollToCaret();
        }

        void SetStatus(string s)
        {
            if (lblStatus.InvokeRequired) { lblStatus.BeginInvoke(new Action<string>(SetStatus), s); return; }
            lblStatus.Text = s;
        }

        void SetRows(string ip, long ms, string state)
        {
            // A null address shows "-", and a latency of 0 or less shows "-", which is why callers
            // pass -1 when nothing was measured. The state turns green only if its text contains
            // the available or ready markers. For example, "可用（已就绪）" is green, while "已失效：…" or
            // "未配置" is red.
            if (lv.InvokeRequired) { lv.BeginInvoke(new Action<string, long, string>(SetRows), ip, ms, state); return; }
            foreach (ListViewItem it in lv.Items)
            {
                it.SubItems[1].Text = ip == null ? "-" : ip;
                it.SubItems[2].Text = ms > 0 ? ms + " ms" : "-";
                it.SubItems[3].Text = state;
                it.SubItems[3].ForeColor = state.IndexOf("可用") >= 0 || state.IndexOf("就绪") >= 0
                    ? Color.FromArgb(22, 163, 74) : Color.FromArgb(220, 38, 38);
            }
        }

        void SetBusy(bool b)
        {
            if (btnFix.InvokeRequired) { btnFix.BeginInvoke(new Action<bool>(SetBusy), b); return; }
            busy = b;
            btnFix.Enabled = !b; btnRescan.Enabled = !b; btnRestore.Enabled = !b;
        }

        void OnLoad(object sender, EventArgs e)
        {
            // Not running as admin is only logged here. StartWork is what refuses to write without
            // admin rights.
            Log("程序已启动，" + (IsAdmin() ? "管理员权限正常。" : "警告：非管理员，无法写入 hosts。"));
            Log("hosts 文件：" + Cfg.HostsPath);
            var proxyWarn = ProxyWarning();
            if (proxyWarn != null) Log("提示：" + proxyWarn);

            var ip = HostsFile.GetCurrentBlockIp();
            // A null result means there is no mapping to verify, so the method stops before any
            // network work.
            if (ip == null)
            {
                SetStatus("尚未配置，点「一键修复」开始。");
                Log("当前 hosts 里没有 translate 相关映射。");
                return;
            }
            Log("hosts 中已有映射：" + ip + "，正在验证…");
            SetStatus("正在验证现有节点…");
            ThreadPool.QueueUserWorkItem(o =>
            {
                // Probes only the first domain against the mapped address with a 6000 ms timeout.
                // On failure it waits 700 ms and retries once with 8000 ms, so one slow reply does
                // not mark the node as failed. Whatever the result, it is written to every row.
                var r = NetProbe.Translate(Cfg.Domains[0], ip, 6000);
                if (!r.Ok) { Thread.Sleep(700); r = NetProbe.Translate(Cfg.Domains[0], ip, 8000); }
                if (r.Ok) { SetRows(ip, r.Ms, "可用（已就绪）"); SetStatus("已就绪：" + ip + "  " + r.Ms + "ms，Chrome 可直接翻译。"); Log("现有节点可用，" + r.Ms + "ms。无需操作。"); }
                else { SetRows(ip, -1, "已失效：" + r.Detail); SetStatus("现有节点失效（" + r.Detail + "），请点「一键修复」。"); Log("现有节点失效：" + r.Detail); }
            });
        }

        /// <summary>
        /// Reads the current user's Internet Settings key. It returns a warning only when
        /// ProxyEnable converts to 1. A missing key, any other value or any exception gives null,
        /// so a failed read stays silent.
        /// </summary>
        static string ProxyWarning()
        {
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
                {
                    if (k == null) return null;
                    var en = k.GetValue("ProxyEnable");
                    if (en != null && Convert.ToInt32(en) == 1)
                    {
                        var srv = k.GetValue("ProxyServer");
                        return "系统代理已开启（" + (srv == null ? "未知" : srv.ToString()) + "）。Chrome 会优先走代理，hosts 可能不生效；如要走 hosts 请先关掉系统代理。";
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Any failure to query the identity counts as not admin.
        /// </summary>
        static bool IsAdmin()
        {
            try
            {
                var id = System.Security.Principal.WindowsIdentity.GetCurrent();
                var p = new System.Security.Principal.WindowsPrincipal(id);
                return p.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }

        void OpenChrome()
        {
            string[] paths = { @"C:\Program Files\Google\Chrome\Application\chrome.exe",
                               @"C:\Program Files (x86)\Google\Chrome\Application\chrome.exe" };
            // Tries the two usual install paths in order. If a start throws, it moves on to the
            // next path, and it returns after the first start that succeeds.
            foreach (var p in paths)
                if (System.IO.File.Exists(p)) { try { System.Diagnostics.Process.Start(p); } catch { continue; } return; }
            // If neither path worked, it tries starting the program by bare name and returns if that
            // start succeeds; an error from it only leads to the message below.
            try { System.Diagnostics.Process.Start("chrome.exe"); return; } catch { }
            MessageBox.Show("没找到 Chrome，请手动打开。", "提示");
        }

        /// <summary>
        /// Fix and rescan differ only in the forceRescan flag passed to Fixer.Run.
        /// </summary>
        void OnFix(object sender, EventArgs e) { StartWork(false); }
        void OnRescan(object sender, EventArgs e) { StartWork(true); }

        void StartWork(bool forceRescan)
        {
            if (busy) return;
            // The busy check comes first, so a click during a run is ignored before the admin
            // prompt could appear.
            if (!IsAdmin()) { MessageBox.Show("需要管理员权限才能修改 hosts。\n请右键程序，选择“以管理员身份运行”。", "权限不足"); return; }
            // Called here on the UI thread, so busy is already true before the work is queued,
            // which blocks a double click.
            SetBusy(true);
            SetStatus("正在准备…");
            ThreadPool.QueueUserWorkItem(o =>
            {
                try
                {
                    // Each time Fixer reports a verified address and latency, every row is marked
                    // as verified with those values.
                    var outcome = Fixer.Run(forceRescan, s => Log(s), s => SetStatus(s),
                        (ip, ms) => { SetRows(ip, ms, "可用（已验证）"); });
                    if (outcome.Ok)
                        SetStatus("完成：" + outcome.Ip + "  " + outcome.Ms + "ms。Chrome 可直接翻译（如仍不翻译，请完全退出 Chrome 再打开）。");
                    else
                        SetStatus("未完成：" + outcome.Message);
                }
                catch (Exception ex) { Log("出错：" + ex.Message); SetStatus("出错：" + ex.Message); }
                finally { SetBusy(false); }
            });
        }

        void OnRestore(object sender, EventArgs e)
        {
            // Runs synchronously on the UI thread and is not gated on admin rights. Any exception,
            // including a denied write, ends up in the log.
            if (busy) return;
            if (MessageBox.Show("确定删除 hosts 中的映射并还原吗？", "确认", MessageBoxButtons.OKCancel) != DialogResult.OK) return;
            try
            {
                HostsFile.Restore();
                HostsFile.FlushDns();
                Log("已还原 hosts（改动前备份保存在 " + Cfg.DataDir + "）。");
                // Null and -1 reset the address and latency columns to "-".
                SetRows(null, -1, "未配置");
                SetStatus("已还原。");
            }
            catch (Exception ex) { Log("还原失败：" + ex.Message + "（可能缺少管理员权限）"); }
        }
    }
}
