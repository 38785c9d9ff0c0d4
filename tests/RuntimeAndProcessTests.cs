/*
 * Runs runtime package installs against a fake HTTP handler and the runtimes cache, checking when
 * a download happens and what stays cached. It also runs real processes through
 * DriverEngine.RunProcess using /bin/sh. Other tests check how CommandResult reads exit codes, and
 * that two driver operations fail with logged reasons when their tools or files are absent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace SyteTro.Tests
{
    public class RuntimeInstallTests
    {
        public RuntimeInstallTests()
        {
            PortablePaths.Initialize();
        }

        private static RuntimePackage FreshPackage(string id)
        {
            // Deletes both the cached file and its .part partial download. Then it queries the
            // packages again, so IsCached reflects the cleared cache.
            string cached = Path.Combine(PortablePaths.CacheRuntimesDir, RuntimeManager.GetPackages().Single(p => p.Id == id).FileName);
            if (File.Exists(cached)) File.Delete(cached);
            if (File.Exists(cached + ".part")) File.Delete(cached + ".part");
            return RuntimeManager.GetPackages().Single(p => p.Id == id);
        }

        [Fact]
        public async Task RuntimeInstall_DownloadsIntoCache_ThenReportsFailedInstaller()
        {
            RuntimePackage pkg = FreshPackage("vc_x64");
            byte[] bytes = Encoding.ASCII.GetBytes("not a real installer " + Guid.NewGuid());
            // The downloaded bytes are not a real installer, so the install that follows the
            // download fails.
            var handler = new FakeHandler(r => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) });
            try
            {
                Assert.False(pkg.IsCached);

                CommandResult result = await RuntimeManager.InstallPackageAsync(pkg, new HttpClient(handler), (read, total, speed) => { }, m => { });

                // Exactly one request goes to the package's DownloadUrl.
                Assert.Equal(new Uri(pkg.DownloadUrl), handler.Requests.Single().RequestUri);
                Assert.Equal(Path.Combine(PortablePaths.CacheRuntimesDir, pkg.FileName), pkg.CachePath);
                // The download stays in the cache even though installing it failed.
                Assert.Equal(bytes, File.ReadAllBytes(pkg.CachePath));
                Assert.False(result.Success);
            }
            finally
            {
                if (File.Exists(pkg.CachePath)) File.Delete(pkg.CachePath);
            }
        }

        [Fact]
        public async Task RuntimeInstall_SkipsDownloadWhenCached_AndCachesNothingWhenDownloadFails()
        {
            RuntimePackage pkg = FreshPackage("7zip_x64");
            var handler = new FakeHandler(r => FakeHandler.Text("gone", HttpStatusCode.NotFound));
            try
            {
                // The 404 makes this install return -1, and no cache file is left behind.
                CommandResult failed = await RuntimeManager.InstallPackageAsync(pkg, new HttpClient(handler), m => { });
                Assert.Equal(-1, failed.ExitCode);
                Assert.False(File.Exists(pkg.CachePath));

                // A file is placed in the cache, and a fresh package lookup must now report
                // IsCached.
                File.WriteAllBytes(pkg.CachePath, new byte[20000]);
                RuntimePackage cached = RuntimeManager.GetPackages().Single(p => p.Id == "7zip_x64");
                Assert.True(cached.IsCached);
                await RuntimeManager.InstallPackageAsync(cached, new HttpClient(handler), m => { });
                // The request count is still one, so the cached install made no download.
                Assert.Single(handler.Requests);
            }
            finally
            {
                if (File.Exists(pkg.CachePath)) File.Delete(pkg.CachePath);
            }
        }
    }

    public class RuntimeProcessTests
    {
        public RuntimeProcessTests()
        {
            PortablePaths.Initialize();
        }

        [Fact]
        public void RunProcess_ReturnsExitCodeAndBothStreams_AndFailsCleanlyForMissingProgram()
        {
            var lines = new List<string>();
            // The log adds lines under a lock because output from both streams may arrive at the
            // same time.
            Action<string> log = m => { lock (lines) lines.Add(m); };

            // The script writes one line to each stream and exits with 3. Output holds both lines,
            // and each line is also passed to the log.
            CommandResult run = DriverEngine.RunProcess("/bin/sh", "-c \"echo out; echo err 1>&2; exit 3\"", false, log);

            Assert.Equal(3, run.ExitCode);
            Assert.Contains("out", run.Output);
            Assert.Contains("err", run.Output);
            Assert.Contains("out", lines);
            Assert.Contains("err", lines);

            // A program that does not exist gives -1 and is not a success, and the log names the
            // path.
            CommandResult missing = DriverEngine.RunProcess("/nonexistent/drvtest-no-such-tool", "", false, log);

            Assert.Equal(-1, missing.ExitCode);
            Assert.False(missing.Success);
            Assert.Contains(lines, l => l.Contains("/nonexistent/drvtest-no-such-tool"));
        }

        [Fact]
        public void CommandResult_TreatsRebootAsSuccessAndNoNewerAsFailure()
        {
            // 0 is success, 3010 is success that needs a reboot, 259 means no newer driver was
            // applied and is not success, and 1 is plain failure.
            var ok = new CommandResult { ExitCode = 0 };
            var reboot = new CommandResult { ExitCode = 3010 };
            var noNewer = new CommandResult { ExitCode = 259 };
            var failed = new CommandResult { ExitCode = 1 };

            Assert.True(ok.Success && !ok.NeedsReboot);
            Assert.True(reboot.Success && reboot.NeedsReboot);
            Assert.True(noNewer.NoNewerApplied && !noNewer.Success);
            Assert.False(failed.Success || failed.NeedsReboot || failed.NoNewerApplied);
        }

        [Fact]
        public async Task NetworkQuickFix_ReportsFailureWhenWindowsToolsAreMissing()
        {
            var lines = new List<string>();

            // ipconfig.exe is not found on this host, so the fix returns -1 and the log names
            // ipconfig.exe.
            CommandResult result = await DriverEngine.RunNetworkQuickFixAsync(m => { lock (lines) lines.Add(m); });

            Assert.False(result.Success);
            Assert.Equal(-1, result.ExitCode);
            Assert.Contains(lines, l => l.Contains("ipconfig.exe"));
        }

        [Fact]
        public async Task InstallOfflineInf_ForMissingInf_FailsBeforeRestorePoint()
        {
            string inf = Path.Combine(PortablePaths.WiFiDriversDir, "drvtest_gone", "missing.inf");
            var lines = new List<string>();

            // Even with true passed as the second argument, the missing INF gives exit code 2 and
            // its path appears in the output. No restore-point line is logged, so the file check
            // happens before any restore point.
            CommandResult result = await DriverEngine.InstallOfflineInfAsync(inf, true, m => { lock (lines) lines.Add(m); });

            Assert.Equal(2, result.ExitCode);
            Assert.Contains(inf, result.Output);
            Assert.DoesNotContain(lines, l => l.Contains("точки восстановления"));
        }
    }
}
