using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

// One start of the updater as its users run it: the built exe under mono, with a fresh HOME and
// TMPDIR, against a release that stubs/release.sh publishes and serves on 127.0.0.1.
sealed class Sandbox : IDisposable
{
    public static readonly string Bin = AppContext.BaseDirectory;
    public readonly string Dir = Directory.CreateTempSubdirectory("zcu-").FullName;
    public string Exe = Path.Combine(Bin, "ZoteroCiteUpdater.exe");
    public string Served => Path.Combine(Dir, "srv");
    public string Jsaddons => Path.Combine(Dir, "home", ".config", "kingsoft", "wps", "jsaddons");
    public string LogPath => Path.Combine(Dir, "home", ".local", "share", "ZoteroCiteWps", "updater.log");
    public string Log => File.Exists(LogPath) ? File.ReadAllText(LogPath) : "";
    public string Url => "http://127.0.0.1:" + port + "/update.json";
    public string Package => Path.Combine(Served, "ZoteroCiteWps-Setup-1.2.0.exe");
    int port = 1;
    readonly List<Process> started = new List<Process>();

    // Publishes the setup stand-in built at setupVersion as release 'version', and waits until it is served.
    public void Publish(string version = "1.2.0", string setupVersion = "1.2.0")
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        string script = Path.GetFullPath(Path.Combine(Bin, "../../../../stubs/release.sh"));
        Start("bash", script, Path.Combine(Bin, "setup-" + setupVersion, "ZoteroCiteWps-Setup.exe"), version, port.ToString(), Served);
        for (int i = 0; ; i++)
        {
            try { new TcpClient("127.0.0.1", port).Dispose(); return; }
            catch (SocketException) when (i < 100) { Thread.Sleep(100); }
        }
    }

    public void Json(string json) => File.WriteAllText(Path.Combine(Served, "update.json"), json);

    // An installed add-in folder ZoteroCiteWps_<folderVersion>, with manifest.xml when manifestVersion is given.
    public void Install(string folderVersion, string manifestVersion = null)
    {
        string d = Path.Combine(Jsaddons, "ZoteroCiteWps_" + folderVersion);
        Directory.CreateDirectory(d);
        if (manifestVersion != null)
            File.WriteAllText(Path.Combine(d, "manifest.xml"), "<JsPlugin><Version>" + manifestVersion + "</Version></JsPlugin>");
    }

    public bool Installed(string version) => File.Exists(Path.Combine(Jsaddons, "ZoteroCiteWps_" + version, "manifest.xml"));

    // The WPS stand-in: a copy of sleep named wps, reaped by this process once it is killed.
    public Process StartWps()
    {
        string wps = Path.Combine(Dir, "wps");
        File.Copy("/bin/sleep", wps);
        return Start(wps, "60");
    }

    public int Run(params string[] args)
    {
        var all = new List<string> { Exe };
        all.AddRange(args);
        Process p = Start("mono", all.ToArray());
        var output = p.StandardOutput.ReadToEndAsync();
        var errors = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(120000)) throw new TimeoutException("the updater did not exit");
        output.Wait(); errors.Wait();
        return p.ExitCode;
    }

    Process Start(string file, params string[] args)
    {
        var si = new ProcessStartInfo(file) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string a in args) si.ArgumentList.Add(a);
        si.Environment["HOME"] = Path.Combine(Dir, "home");
        si.Environment["TMPDIR"] = Dir;
        si.Environment.Remove("XDG_CONFIG_HOME");
        si.Environment.Remove("XDG_DATA_HOME");
        Process p = Process.Start(si);
        started.Add(p);
        return p;
    }

    public void Dispose()
    {
        foreach (Process p in started) { try { if (!p.HasExited) { p.Kill(); p.WaitForExit(); } } catch { } }
        try { Directory.Delete(Dir, true); } catch { }
    }
}
