/*
 * Runs the updater with -check, and with -silent to choose a package, against a locally served
 * release, then reads its exit code and log: 0 when up to date, 1 when a newer release exists, 2
 * when the check fails. Parallel runs are off for the whole assembly, so each sandboxed run
 * happens alone.
 */
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class CheckTests
{
    [Fact]
    public void Check_ReportsNewerVersionWhenNothingIsInstalled()
    {
        using var s = new Sandbox();
        s.Publish();
        Assert.Equal(1, s.Run("-check", "-url", s.Url));
        Assert.Contains("[检查] 当前=未安装 最新=1.2.0 有新版=True", s.Log);
    }

    [Fact]
    public void Check_ExitsZeroWhenUpToDateAndTwoWhenTheManifestLacksLatest()
    {
        using var s = new Sandbox();
        s.Publish();
        s.Install("1.2.0", "1.2.0");
        Assert.Equal(0, s.Run("-check", "-url", s.Url));
        Assert.Contains("有新版=False", s.Log);

        s.Json("{\"install\": \"http://127.0.0.1/x.exe\"}");
        Assert.Equal(2, s.Run("-check", "-url", s.Url));
        Assert.Contains("[失败] 更新清单缺少 latest 字段。", s.Log);
    }

    [Fact]
    public void Versions_AreComparedNumerically()
    {
        using var s = new Sandbox();
        s.Publish();
        s.Install("1.9.0", "1.9.0");
        // A text comparison would rank 1.10.0 below 1.9.0; exit 1 shows each part is compared as a
        // number.
        s.Json("{\"latest\": \"1.10.0\", \"install\": \"http://127.0.0.1/x.exe\"}");
        Assert.Equal(1, s.Run("-check", "-url", s.Url));
        // 1.9 against the installed 1.9.0 gives exit 0, so the shorter version is not taken as
        // newer.
        s.Json("{\"latest\": \"1.9\", \"install\": \"http://127.0.0.1/x.exe\"}");
        Assert.Equal(0, s.Run("-check", "-url", s.Url));
    }

    [Fact]
    public void InstalledVersion_ComesFromManifestElseFolderName_HighestWins()
    {
        using var s = new Sandbox();
        s.Publish();
        s.Install("1.1.0");
        s.Run("-check", "-url", s.Url);
        Assert.Contains("当前=1.1.0 ", s.Log);

        // Folder 1.0.0 holds manifest 1.3.0; the manifest wins, and 1.3.0 beats the other folder's
        // 1.1.0.
        s.Install("1.0.0", "1.3.0");
        s.Run("-check", "-url", s.Url);
        Assert.Contains("当前=1.3.0 ", s.Log);
    }

    [Fact]
    public void PackageAddress_NativeBeforeSetup_InstallAsFallback_RequiredAtAll()
    {
        using var s = new Sandbox();
        s.Publish();
        string good = s.Url.Replace("update.json", "ZoteroCiteWps-Setup-1.2.0.exe");
        string bad = s.Url.Replace("update.json", "missing.exe");
        // Setup and install both point at a missing file, so success proves the native url is
        // tried first.
        s.Json("{\"latest\": \"1.2.0\", \"packages\": {\"setup\": {\"url\": \"" + bad + "\"}, \"native\": {\"url\": \"" + good + "\"}}, \"install\": \"" + bad + "\"}");
        Assert.Equal(0, s.Run("-silent", "-url", s.Url));
        Assert.True(s.Installed("1.2.0"));

        Directory.Delete(s.Jsaddons, true);
        // The native entry has no url, so the install address is used as the fallback.
        s.Json("{\"latest\": \"1.2.0\", \"packages\": {\"native\": {}}, \"install\": \"" + good + "\"}");
        Assert.Equal(0, s.Run("-silent", "-url", s.Url));
        Assert.True(s.Installed("1.2.0"));

        s.Json("{\"latest\": \"1.2.0\", \"packages\": {\"native\": {}}}");
        Assert.Equal(2, s.Run("-check", "-url", s.Url));
        Assert.Contains("更新清单里找不到安装包地址。", s.Log);
    }

    [Fact]
    public void Start_DeletesLeftoverOldExeBesideItself()
    {
        using var s = new Sandbox();
        // Copying the exe into the sandbox puts the .old file beside the exe being run, not in the
        // shared build folder.
        string exe = Path.Combine(s.Dir, "ZoteroCiteUpdater.exe");
        File.Copy(s.Exe, exe);
        File.WriteAllText(exe + ".old", "old");
        s.Exe = exe;
        // Nothing is published, so the check fails with 2, yet the .old file is still removed.
        Assert.Equal(2, s.Run("-check", "-url", s.Url));
        Assert.False(File.Exists(exe + ".old"));
    }
}
