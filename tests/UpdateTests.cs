/*
 * Runs the updater with -silent and -boot against a locally served release, then checks what it
 * installs, its exit code and the order of its log lines. The WPS process is a renamed sleep in
 * the sandbox.
 */
using System.IO;
using Xunit;

public class UpdateTests
{
    [Fact]
    public void Silent_InstallsTheReleaseAfterClosingWps()
    {
        using var s = new Sandbox();
        s.Publish();
        var wps = s.StartWps();
        Assert.Equal(0, s.Run("-silent", "-url", s.Url));
        Assert.True(wps.HasExited);
        Assert.True(s.Installed("1.2.0"));
        string log = s.Log;
        Assert.Contains("[成功]", log);
        Assert.Contains("校验通过。", log);
        Assert.Contains("已更新到 1.2.0", log);
        // Closing WPS must be logged before the silent install begins.
        Assert.True(log.IndexOf("WPS 已全部关闭。") < log.IndexOf("开始静默安装"));
    }

    [Fact]
    public void Apply_FailsOnBadChecksumSmallPackageAndOlderResult()
    {
        using (var s = new Sandbox())
        {
            s.Publish();
            // One extra byte breaks the checksum: exit 2, no jsaddons folder, and no exe left in
            // the sandbox, which is also the updater's TMPDIR.
            File.AppendAllText(s.Package, "x");
            Assert.Equal(2, s.Run("-silent", "-url", s.Url));
            Assert.Contains("校验失败", s.Log);
            Assert.False(Directory.Exists(s.Jsaddons));
            Assert.Empty(Directory.GetFiles(s.Dir, "*.exe"));

            // One byte under 10 KiB is rejected as too small.
            File.WriteAllBytes(s.Package, new byte[10 * 1024 - 1]);
            Assert.Equal(2, s.Run("-silent", "-url", s.Url));
            Assert.Contains("太小", s.Log);
        }
        using (var s = new Sandbox())
        {
            // The setup reports 1.1.0 while the release says 1.2.0, so the version check after
            // install fails.
            s.Publish("1.2.0", "1.1.0");
            Assert.Equal(2, s.Run("-silent", "-url", s.Url));
            Assert.Contains("安装后版本仍为 1.1.0，未达到 1.2.0。", s.Log);
        }
    }

    [Fact]
    public void Boot_UpdatesAnOlderInstall()
    {
        using var s = new Sandbox();
        s.Publish();
        s.Install("1.1.0", "1.1.0");
        Assert.Equal(0, s.Run("-boot", "-delay", "0", "-url", s.Url));
        Assert.Contains("[成功] 已更新到 1.2.0", s.Log);
        Assert.True(s.Installed("1.2.0"));
    }

    [Fact]
    public void Boot_SkipsWithoutInstallOrWithWpsRunning_AndKeepsTheLatest()
    {
        using var s = new Sandbox();
        s.Publish();
        // Without an installed add-in, -boot skips and still exits 0.
        Assert.Equal(0, s.Run("-boot", "-delay", "0", "-url", s.Url));
        Assert.Contains("[跳过] 本机未检测到已安装的插件", s.Log);

        s.Install("1.1.0", "1.1.0");
        var wps = s.StartWps();
        // Unlike -silent, -boot leaves a running WPS alone and installs nothing.
        Assert.Equal(0, s.Run("-boot", "-delay", "0", "-url", s.Url));
        Assert.Contains("[跳过] WPS 正在运行", s.Log);
        Assert.False(wps.HasExited);
        Assert.False(s.Installed("1.2.0"));
        wps.Kill();
        wps.WaitForExit();

        s.Install("1.2.0", "1.2.0");
        Assert.Equal(0, s.Run("-boot", "-delay", "0", "-url", s.Url));
        Assert.Contains("[已最新] 1.2.0", s.Log);
    }
}
