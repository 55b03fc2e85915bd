/*
 * The console modes and the classes behind them: the dry run, restore and self-test through Cli,
 * the fix's two branches and the probe's failures, against the translate stand-in.
 */
using System;
using System.IO;
using Xunit;

namespace ChromeTranslateHosts.Tests
{
    /// <summary>
    /// Each test gets a fresh temp folder and hosts copy from HostsCopy, and its Dispose puts back
    /// Cfg.HostsPathOverride, Cfg.Nodes and Environment.ExitCode, so one test's changes never reach
    /// the next.
    /// </summary>
    public class JobTests : HostsCopy
    {
        [Fact]
        public void DryRunWritesRewritesAndRestoresTheCopy()
        {
            // Both lines sit outside any block, so the last assertion shows that the dry run's
            // writes and restore leave the user's own lines as they were.
            string copy = Hosts("127.0.0.1 localhost", "# 用户自己的行");
            string log = Path.Combine(Dir, "log.txt");
            Cli.Run(new[] { "--dryrun", copy, log });
            string text = File.ReadAllText(log);
            Assert.Equal(0, Environment.ExitCode);
            Assert.Contains("  |# 备用节点 1.2.3.4", text);
            Assert.Contains("  |# 备用节点 5.6.7.8", text);
            // The match stops at "（", so the IP is fixed and whatever follows it may vary.
            Assert.Contains("二次写入后 IP=142.251.209.200（", text);
            Assert.Contains("二次写入后备用行数=0", text);
            Assert.Contains("还原后 BlockExists=False", text);
            Assert.Equal(new[] { "127.0.0.1 localhost", "# 用户自己的行" }, File.ReadAllLines(copy));

            // Without a target the error goes to the default log with exit code 2.
            string fallback = Path.Combine(Path.GetTempPath(), "cth_dryrun.txt");
            Cli.Run(new[] { "--dryrun" });
            Assert.Equal(2, Environment.ExitCode);
            Assert.Contains("异常", File.ReadAllText(fallback));
            // The fallback log lies in the shared temp folder rather than in Dir, so Dispose would
            // not remove it.
            File.Delete(fallback);
        }

        [Fact]
        public void RestoreRemovesTheBlockAndKeepsTheLinesAroundIt()
        {
            string hosts = Hosts("127.0.0.1 localhost");
            // This writes a block with one mapping per domain and one backup comment. The line
            // appended after it puts user lines on both sides of the block, so the restore must
            // keep lines before and after the markers.
            HostsFile.Apply("127.0.0.1", new[] { "127.0.0.2" });
            File.AppendAllLines(hosts, new[] { "192.168.1.5 nas" });
            string log = Path.Combine(Dir, "log.txt");
            Cli.Run(new[] { "--restore", log });
            Assert.Equal(0, Environment.ExitCode);
            Assert.Contains("已还原", File.ReadAllText(log));
            Assert.Equal(new[] { "127.0.0.1 localhost", "192.168.1.5 nas" }, File.ReadAllLines(hosts));
        }

        [Fact]
        public void BlockIpComesOnlyFromTheProgramsOwnBlock()
        {
            // This mapping names the translate domain but lies outside the markers.
            // GetCurrentBlockIp only returns addresses found between them, so the result is null.
            Hosts("9.9.9.9 translate.googleapis.com");
            Assert.Null(HostsFile.GetCurrentBlockIp());
            Assert.False(HostsFile.BlockExists());
            HostsFile.Apply("127.0.0.2", null);
            Assert.Equal("127.0.0.2", HostsFile.GetCurrentBlockIp());
            // Apply appends its block at the end, so the unmarked line stays first.
            Assert.Equal("9.9.9.9 translate.googleapis.com", HostsFile.ReadAllLines()[0]);
        }

        [Fact]
        public void SelfTestMapsEveryDomainToAnAnsweringNodeWithTheOtherAsBackup()
        {
            string hosts = Hosts("127.0.0.1 localhost");
            string log = Path.Combine(Dir, "log.txt");
            Cli.Run(new[] { "--selftest", log });
            Assert.Equal(0, Environment.ExitCode);
            Assert.Contains("节点数=2", File.ReadAllText(log));
            string ip = HostsFile.GetCurrentBlockIp();
            // Both nodes answer and either may be faster, so either is accepted. The other one
            // must then appear as the backup comment.
            Assert.Contains(ip, new[] { "127.0.0.1", "127.0.0.2" });
            var lines = File.ReadAllLines(hosts);
            foreach (var d in Cfg.Domains) Assert.Contains(ip + " " + d, lines);
            Assert.Contains("# 备用节点 " + (ip == "127.0.0.1" ? "127.0.0.2" : "127.0.0.1"), lines);
        }

        [Fact]
        public void FixKeepsAWorkingMappingUntouched()
        {
            string hosts = Hosts("127.0.0.1 localhost");
            HostsFile.Apply("127.0.0.2", null);
            string before = File.ReadAllText(hosts);
            string verified = null;
            var o = Fixer.Run(false, s => { }, s => { }, (ip, ms) => verified = ip);
            Assert.True(o.Ok);
            Assert.Equal("127.0.0.2", verified);
            Assert.Equal(before, File.ReadAllText(hosts));
        }

        [Fact]
        public void FixReplacesAMappingThatNoLongerAnswers()
        {
            Hosts("127.0.0.1 localhost");
            HostsFile.Apply("127.0.0.3", null);
            var o = Fixer.Run(false, s => { }, s => { }, null);
            Assert.True(o.Ok);
            Assert.Equal(o.Ip, HostsFile.GetCurrentBlockIp());
            // Reading the address back from the block shows that Apply wrote the node Run chose.
            Assert.NotEqual("127.0.0.3", o.Ip);
        }

        [Fact]
        public void FixWithNoAnsweringNodeLeavesHostsUntouched()
        {
            string hosts = Hosts("127.0.0.1 localhost");
            // The only candidate refuses connections, so no node answers. Run returns before
            // Apply, with Found 0 and hosts unchanged.
            Cfg.Nodes = new[] { "127.0.0.3" };
            var o = Fixer.Run(true, s => { }, s => { }, null);
            Assert.False(o.Ok);
            Assert.Equal(0, o.Found);
            Assert.Equal(new[] { "127.0.0.1 localhost" }, File.ReadAllLines(hosts));
        }

        [Fact]
        public void ProbeFailsOnAClosedAddressAndOnADomainTheCertificateDoesNotName()
        {
            // A refused connection raises SocketException with ConnectionRefused, which Explain
            // turns into "连接被拒绝". 3000 ms bounds each probe.
            Assert.Equal("连接被拒绝", NetProbe.Translate(Cfg.Domains[0], "127.0.0.3", 3000).Detail);
            var r = NetProbe.Translate("example.com", "127.0.0.1", 3000);
            Assert.False(r.Ok);
            Assert.Equal("证书无效", r.Detail);
        }
    }
}
