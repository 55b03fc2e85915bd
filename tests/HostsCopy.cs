/*
 * Base of the test classes: each test works on its own hosts copy in a folder of its own, and the
 * static settings and exit code that a test changes are put back afterwards. The classes under
 * test are static, so tests never run in parallel. The tests expect stubs/run's stand-ins.
 */
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ChromeTranslateHosts.Tests
{
    public abstract class HostsCopy : IDisposable
    {
        protected readonly string Dir;
        readonly string savedOverride = Cfg.HostsPathOverride;
        readonly string[] savedNodes = Cfg.Nodes;

        protected HostsCopy()
        {
            // 候选节点必须来自 stubs/run 设的 CTH_NODES，测试不能去探测内置的 Google 地址。
            if (Environment.GetEnvironmentVariable("CTH_NODES") == null)
                throw new InvalidOperationException("请在 stubs/run 下运行测试。");
            Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cth_" + Guid.NewGuid().ToString("N"))).FullName;
        }

        /// <summary>Writes a hosts copy with these lines and points Cfg at it.</summary>
        protected string Hosts(params string[] lines)
        {
            string path = Path.Combine(Dir, "hosts");
            File.WriteAllLines(path, lines);
            Cfg.HostsPathOverride = path;
            return path;
        }

        public void Dispose()
        {
            Cfg.HostsPathOverride = savedOverride;
            Cfg.Nodes = savedNodes;
            Environment.ExitCode = 0;
            Directory.Delete(Dir, true);
        }
    }
}
