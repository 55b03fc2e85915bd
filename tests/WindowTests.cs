/*
 * The window under Xvfb: the check of the existing mapping on load, the fix and rescan buttons,
 * and the screenshot mode, through the program's own form.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ChromeTranslateHosts.Tests
{
    /// <summary>
    /// These tests open real MainForm windows on a hosts copy. HostsCopy resets the shared settings
    /// after each test.
    /// </summary>
    public class WindowTests : HostsCopy
    {
        /// <summary>
        /// Runs the message loop with DoEvents every 50 ms until done returns true or 30 seconds
        /// pass. After that cap the caller's assertions run anyway and fail, so a stuck form does
        /// not hang the run.
        /// </summary>
        static void PumpUntil(Func<bool> done)
        {
            var end = DateTime.Now.AddSeconds(30);
            while (!done() && DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(50); }
        }

        [Theory]
        [InlineData("127.0.0.1", "可用（已就绪）", true)]
        [InlineData("127.0.0.3", "已失效", false)]
        public void LoadCheckShowsTheMappedNodesState(string ip, string state, bool latencyShown)
        {
            Hosts("127.0.0.1 localhost");
            HostsFile.Apply(ip, null);
            using (var f = new MainForm())
            {
                f.Show();
                // The tests read column 1 as the IP, column 2 as the latency and column 3 as the
                // state. The wait ends once the state leaves "未配置".
                var row = f.Controls.OfType<ListView>().Single().Items[0];
                PumpUntil(() => row.SubItems[3].Text != "未配置");
                Assert.Equal(ip, row.SubItems[1].Text);
                Assert.StartsWith(state, row.SubItems[3].Text);
                Assert.Equal(latencyShown, row.SubItems[2].Text.EndsWith(" ms"));
            }
        }

        /// <summary>
        /// Hosts starts without a block, so each button must pick a node by probing both answering
        /// candidates.
        /// </summary>
        [Theory]
        [InlineData("一键修复")]
        [InlineData("重新测速择优")]
        public void ButtonWritesTheChosenNodeAndShowsItVerified(string text)
        {
            Hosts("127.0.0.1 localhost");
            using (var f = new MainForm())
            {
                f.Show();
                Application.DoEvents();
                var button = f.Controls.OfType<Button>().Single(b => b.Text == text);
                button.PerformClick();
                // The button is expected to be disabled straight after the click and enabled again
                // when the work ends. The wait keys off that change.
                Assert.False(button.Enabled);
                PumpUntil(() => button.Enabled);
                var row = f.Controls.OfType<ListView>().Single().Items[0];
                // The row must show the same IP that now heads the block in hosts.
                Assert.Equal(HostsFile.GetCurrentBlockIp(), row.SubItems[1].Text);
                Assert.Contains(row.SubItems[1].Text, new[] { "127.0.0.1", "127.0.0.2" });
                Assert.Equal("可用（已验证）", row.SubItems[3].Text);
            }
        }

        [Fact]
        public void OpenChromeStartsTheBrowserWithoutTheNotFoundBox()
        {
            Hosts("127.0.0.1 localhost");
            using (var f = new MainForm())
            using (var timer = new System.Windows.Forms.Timer { Interval = 300 })
            {
                f.Show();
                Application.DoEvents();
                // A box left open would block the click, so the timer closes it and notes its text.
                string box = null;
                timer.Tick += (s, e) =>
                {
                    // Any open form other than the main window is taken to be the box.
                    var other = Application.OpenForms.Cast<Form>().FirstOrDefault(o => o != f);
                    if (other != null) { box = other.Text; other.Close(); }
                };
                timer.Start();
                f.Controls.OfType<Button>().Single(b => b.Text == "打开 Chrome").PerformClick();
                // There is no signal for when the click's work ends, so the loop pumps for a fixed
                // second. The 300 ms timer catches any box opened in that time.
                var end = DateTime.Now.AddSeconds(1);
                while (DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(50); }
                Assert.Null(box);
            }
        }

        [Fact]
        public void ShotSavesAPictureOfTheWindow()
        {
            Hosts("127.0.0.1 localhost");
            string png = Path.Combine(Dir, "out.png");
            Cli.Run(new[] { "--shot", png, "2" });
            Assert.Equal(0, Environment.ExitCode);
            using (var img = new Bitmap(png))
            using (var f = new MainForm())
            {
                // The picture must have the same size as a freshly built form.
                Assert.Equal(f.Size, img.Size);
                var first = img.GetPixel(0, 0);
                bool varied = false;
                // Sampling every 7th pixel in both directions, one pixel that differs from the
                // top-left pixel shows the picture is not a single flat colour.
                for (int x = 0; x < img.Width; x += 7)
                    for (int y = 0; y < img.Height; y += 7) varied |= img.GetPixel(x, y) != first;
                Assert.True(varied);
            }
        }

        [Fact]
        public void ShotWithBadSecondsWritesAnErrorFile()
        {
            string png = Path.Combine(Dir, "out.png");
            // "x" is not a number of seconds, so exit code 2 and an error file at the picture path
            // plus ".err.txt" are expected.
            Cli.Run(new[] { "--shot", png, "x" });
            Assert.Equal(2, Environment.ExitCode);
            Assert.True(File.Exists(png + ".err.txt"));
        }
    }
}
