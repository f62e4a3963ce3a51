/*
 * Checks a remote JSON manifest for a newer build of an office-suite add-in, downloads the
 * installer, and installs it silently. MainWindow starts background threads that call
 * Updater.Fetch and Updater.Apply. Apply downloads the package and checks its hash when one is
 * given. It then closes the suite's processes through Util.CloseWps, runs the installer, and
 * re-reads the installed version from the jsaddons folders through Util.Installed. Progress and
 * log text reach the UI through the Updater's Log and Progress delegates, which marshal onto the
 * WPF dispatcher.
 */
using System;
using System.IO;
using System.Net;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using System.Xml;
using System.Diagnostics;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace ZoteroCiteUpdater
{
    // ===== constants =====
    internal static class AppConstants
    {
        public const string NAME = "ZoteroCiteWps";                        // 加载项名字保持英文（jsaddons 目录标识）
        public const string UPDATER_VERSION = "1.0.0";
        public const string UPDATE_URL = "https://updates.example/web/APP/ZoteroCiteWps/update.json";
        public const string APP_DIR = "ZoteroCiteWps";                     // 本机 AppData 目录名保持不变
        /// <summary>
        /// Name of a background process that closes first and last in CloseWps, because while it
        /// runs the suite's processes may be started again.
        /// </summary>
        public const string GUARD = "wpscloudsvr";
        /// <summary>
        /// Process names, without ".exe", that count as the suite running. Both WpsRunning and
        /// CloseWps check every name in this list.
        /// </summary>
        public static readonly string[] PROC_NAMES = { "wps", "et", "wpp" };

        /// <summary>
        /// Creates the folder on every read, so callers such as LogPath can write into it directly.
        /// A failure to create it is ignored and the path is still returned.
        /// </summary>
        public static string AppDir
        {
            get
            {
                string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), APP_DIR);
                try { Directory.CreateDirectory(d); } catch { }
                return d;
            }
        }
        public static string LogPath { get { return Path.Combine(AppDir, "updater.log"); } }
        /// <summary>
        /// Roaming AppData folder where the suite keeps add-ins. Each installed version sits in a
        /// subfolder named NAME plus "_" plus a suffix.
        /// </summary>
        public static string Jsaddons
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "kingsoft", "wps", "jsaddons"); }
        }
    }

    /// <summary>
    /// Parsed update manifest. Every field starts as "" rather than null, so callers can use
    /// string.IsNullOrEmpty and concatenation without null checks.
    /// </summary>
    internal class Manifest
    {
        public string Latest = "";
        public string Note = "";
        public string Url = "";
        public string Sha256 = "";
    }

    internal static class Util
    {
        /// <summary>
        /// Compares dotted versions part by part as integers, treating missing or non-numeric parts
        /// as 0. Example: "1.2.10" vs "1.2.9" compares 10 with 9 and returns 1, and "1.2" equals
        /// "1.2.0". A part like "3-beta" fails TryParse and counts as 0. Returns -1, 0 or 1.
        /// </summary>
        public static int CompareVersion(string a, string b)
        {
            string[] x = (a ?? "").Split('.');
            string[] y = (b ?? "").Split('.');
            int n = Math.Max(x.Length, y.Length);
            for (int i = 0; i < n; i++)
            {
                int p = 0, q = 0;
                if (i < x.Length) int.TryParse(x[i], out p);
                if (i < y.Length) int.TryParse(y[i], out q);
                if (p != q) return p < q ? -1 : 1;
            }
            return 0;
        }

        /// <summary>
        /// Scans every add-in subfolder and returns the highest version found, with its folder in
        /// the out parameter. Returns null with folder null when the jsaddons folder is missing,
        /// unreadable or holds no usable entry.
        /// </summary>
        public static string Installed(out string folder)
        {
            folder = null;
            if (!Directory.Exists(AppConstants.Jsaddons)) return null;
            string best = null;
            string[] dirs;
            try { dirs = Directory.GetDirectories(AppConstants.Jsaddons, AppConstants.NAME + "_*"); }
            catch { return null; }
            foreach (string dir in dirs)
            {
                string v = null;
                string xml = Path.Combine(dir, "manifest.xml");
                if (File.Exists(xml))
                {
                    try
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.Load(xml);
                        // Reads the version from the manifest's JsPlugin/Version element. A
                        // malformed XML file is ignored, and the folder-name fallback below
                        // applies.
                        XmlNode node = doc.SelectSingleNode("/JsPlugin/Version");
                        if (node != null) v = node.InnerText.Trim();
                    }
                    catch { }
                }
                if (string.IsNullOrEmpty(v))
                {
                    string n = Path.GetFileName(dir);
                    // Fallback: the text after "NAME_" in the folder name, so a folder NAME_1.4.0
                    // yields "1.4.0". A folder named exactly "NAME_" yields nothing and is
                    // skipped.
                    if (n.Length > AppConstants.NAME.Length + 1) v = n.Substring(AppConstants.NAME.Length + 1);
                }
                if (string.IsNullOrEmpty(v)) continue;
                // A strict greater-than check means that when two folders carry equal versions,
                // the first one listed wins.
                if (best == null || CompareVersion(v, best) > 0) { best = v; folder = dir; }
            }
            return best;
        }

        /// <summary>
        /// Returns the SHA-256 of the file as 64 lowercase hex characters. Apply compares it
        /// case-insensitively against the manifest value.
        /// </summary>
        public static string Sha256File(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(path))
            {
                byte[] h = sha.ComputeHash(fs);
                System.Text.StringBuilder sb = new System.Text.StringBuilder(h.Length * 2);
                foreach (byte b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Runs a console command hidden and waits at most 4 seconds for it to finish. Start
        /// failures and timeouts are swallowed, so callers get no result.
        /// </summary>
        public static void RunKill(string exe, string args)
        {
            try
            {
                ProcessStartInfo si = new ProcessStartInfo(exe, args);
                si.CreateNoWindow = true;
                si.WindowStyle = ProcessWindowStyle.Hidden;
                si.UseShellExecute = false;
                using (Process p = Process.Start(si))
                    if (p != null) p.WaitForExit(4000);
            }
            catch { }
        }

        /// <summary>
        /// Returns true as soon as any listed name has at least one process. The Process objects
        /// are disposed right away because only the count matters.
        /// </summary>
        public static bool WpsRunning()
        {
            foreach (string n in AppConstants.PROC_NAMES)
            {
                try { Process[] ps = Process.GetProcessesByName(n); foreach (Process p in ps) p.Dispose(); if (ps.Length > 0) return true; }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Closes the suite before installing. It stops the guard process tree and asks each window
        /// to close when gentle is set. After up to 5 seconds it kills whatever is left, then stops
        /// the guard again. It throws if any listed process still runs, so Apply never starts the
        /// installer while the suite is up.
        /// </summary>
        public static void CloseWps(bool gentle, Action<string> log)
        {
            // The guard is stopped first, with /T for its child processes, so it cannot restart
            // the processes being closed below.
            RunKill("taskkill.exe", "/F /IM " + AppConstants.GUARD + ".exe /T");
            List<Process> procs = new List<Process>();
            foreach (string n in AppConstants.PROC_NAMES)
            {
                try { procs.AddRange(Process.GetProcessesByName(n)); } catch { }
            }
            // With no processes found it returns at once, skipping the second guard kill and the
            // final check.
            if (procs.Count == 0) { log("未发现运行中的 WPS。"); return; }
            log("检测到 " + procs.Count + " 个 WPS 进程，开始关闭…");
            if (gentle)
            {
                foreach (Process p in procs) { try { p.CloseMainWindow(); } catch { } }
                Stopwatch sw = Stopwatch.StartNew();
                // Polls every 250 ms until every gathered process has exited or 5 seconds pass. A
                // process whose HasExited throws does not count as still running.
                while (sw.ElapsedMilliseconds < 5000)
                {
                    bool any = false;
                    foreach (Process p in procs) { try { if (!p.HasExited) { any = true; break; } } catch { } }
                    if (!any) break;
                    System.Threading.Thread.Sleep(250);
                }
            }
            foreach (Process p in procs) { try { if (!p.HasExited) p.Kill(); } catch { } }
            foreach (Process p in procs) p.Dispose();
            // Short pause so exiting processes leave the process table before the guard is killed
            // again and WpsRunning is checked.
            System.Threading.Thread.Sleep(600);
            RunKill("taskkill.exe", "/F /IM " + AppConstants.GUARD + ".exe /T");
            if (WpsRunning()) throw new Exception("WPS 关不掉（可能被 " + AppConstants.GUARD + " 反复拉起）。请手动结束后重试。");
            log("WPS 已全部关闭。");
        }

        /// <summary>
        /// Finds the suite's executable so Apply can restart it. Returns null when neither the
        /// registry nor the file search gives an existing file.
        /// </summary>
        public static string FindWpsExe()
        {
            try
            {
                using (RegistryKey k = Registry.ClassesRoot.OpenSubKey(@"kwps.Application\shell\open\command"))
                {
                    if (k != null)
                    {
                        string val = (k.GetValue(null) as string ?? "").Trim();
                        // Quoted command such as "\"C:\\Prog Files\\x\\wps.exe\" \"%1\"": the
                        // second quote is at index end, and Substring(1, end - 1) returns the path
                        // without quotes.
                        if (val.StartsWith("\""))
                        {
                            int end = val.IndexOf('"', 1);
                            if (end > 1)
                            {
                                string p = val.Substring(1, end - 1);
                                if (File.Exists(p)) return p;
                            }
                        }
                        else if (val.Length > 0)
                        {
                            // Unquoted command: the path is everything before the first space, so
                            // an unquoted path that contains spaces is cut short and fails
                            // File.Exists.
                            int sp = val.IndexOf(' ');
                            string p = sp > 0 ? val.Substring(0, sp) : val;
                            if (File.Exists(p)) return p;
                        }
                    }
                }
            }
            catch { }
            try
            {
                string wpsRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Kingsoft", "WPS Office");
                if (Directory.Exists(wpsRoot))
                {
                    // Recursive search of the per-user install folder. When several copies exist,
                    // the first one returned by the file system is used.
                    string[] found = Directory.GetFiles(wpsRoot, "wps.exe", SearchOption.AllDirectories);
                    if (found.Length > 0) return found[0];
                }
            }
            catch { }
            return null;
        }
    }

    // ===== updater logic =====
    internal class Updater
    {
        /// <summary>
        /// Manifest address. Fetch appends "?t=" plus the current ticks, so this value must not
        /// already carry a query string.
        /// </summary>
        public string UpdateUrl = AppConstants.UPDATE_URL;
        /// <summary>
        /// Both callbacks start as empty delegates, so Say and Set work even when no UI has
        /// attached handlers.
        /// </summary>
        public Action<string> Log = delegate { };
        public Action<double> Progress = delegate { };

        void Say(string m) { Log(m); }
        void Set(double v) { Progress(v); }

        /// <summary>
        /// Downloads and parses the manifest. It needs a non-empty "latest" field and a package
        /// URL, and throws with a readable message when either is missing. The URL is taken from
        /// packages.native, then packages.setup, then the top-level "install" key.
        /// </summary>
        public Manifest Fetch()
        {
            // Sets the process-wide TLS protocols for every later request made through
            // ServicePointManager in this process, Download included.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11;
            ServicePointManager.Expect100Continue = false;
            string json;
            using (WebClient wc = new WebClient())
            {
                wc.Headers.Add("User-Agent", AppConstants.NAME + "-Updater/" + AppConstants.UPDATER_VERSION);
                wc.Encoding = System.Text.Encoding.UTF8;
                // The ticks query makes each request's URL unique, so caches in between do not
                // serve an old manifest.
                json = wc.DownloadString(new Uri(UpdateUrl + "?t=" + DateTime.Now.Ticks));
            }
            // Strips a leading UTF-8 byte order mark, which JavaScriptSerializer would otherwise
            // reject as invalid JSON.
            json = json.TrimStart('\uFEFF');
            JavaScriptSerializer ser = new JavaScriptSerializer();
            ser.MaxJsonLength = Int32.MaxValue;
            Dictionary<string, object> top = ser.Deserialize<Dictionary<string, object>>(json);
            if (top == null) throw new Exception("更新清单为空或格式不对。");
            Manifest m = new Manifest();
            object o;
            if (top.TryGetValue("latest", out o) && o != null) m.Latest = o.ToString().Trim();
            if (top.TryGetValue("note", out o) && o != null) m.Note = o.ToString();
            if (string.IsNullOrEmpty(m.Latest)) throw new Exception("更新清单缺少 latest 字段。");
            if (top.TryGetValue("packages", out o) && o is Dictionary<string, object>)
            {
                Dictionary<string, object> pk = (Dictionary<string, object>)o;
                // Package entries are tried in this order, and the loop stops at the first one
                // with a non-empty url. The sha256 of that entry goes along with it.
                string[] order = { "native", "setup" };
                foreach (string key in order)
                {
                    object entry;
                    if (!pk.TryGetValue(key, out entry) || !(entry is Dictionary<string, object>)) continue;
                    Dictionary<string, object> item = (Dictionary<string, object>)entry;
                    object t;
                    if (item.TryGetValue("url", out t) && t != null) m.Url = t.ToString();
                    if (item.TryGetValue("sha256", out t) && t != null) m.Sha256 = t.ToString();
                    if (!string.IsNullOrEmpty(m.Url)) break;
                }
            }
            if (string.IsNullOrEmpty(m.Url) && top.TryGetValue("install", out o) && o != null)
                m.Url = o.ToString();
            if (string.IsNullOrEmpty(m.Url)) throw new Exception("更新清单里找不到安装包地址。");
            return m;
        }

        /// <summary>
        /// Downloads url to dest and blocks until the transfer ends; download errors come out of
        /// GetResult as exceptions. pct gets whole percentages 0 to 100. Any exception thrown by
        /// pct is swallowed so it cannot abort the transfer.
        /// </summary>
        public void Download(string url, string dest, Action<int> pct)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11;
            ServicePointManager.Expect100Continue = false;
            // Deletes any leftover file first, so the existence and size checks below judge only
            // this download.
            if (File.Exists(dest)) { try { File.Delete(dest); } catch { } }
            using (WebClient wc = new WebClient())
            {
                wc.Headers.Add("User-Agent", AppConstants.NAME + "-Updater/" + AppConstants.UPDATER_VERSION);
                if (pct != null)
                    wc.DownloadProgressChanged += delegate(object s, DownloadProgressChangedEventArgs e)
                    {
                        try { pct(e.ProgressPercentage); } catch { }
                    };
                wc.DownloadFileTaskAsync(new Uri(url), dest).GetAwaiter().GetResult();
            }
            if (!File.Exists(dest)) throw new Exception("下载失败：文件没有落盘。");
            long size = new FileInfo(dest).Length;
            // Files under 10 KiB (10240 bytes) are rejected, since an HTML error page can be saved
            // with a success status.
            if (size < 10 * 1024) throw new Exception("下载的文件太小（" + size + " 字节），可能是错误页。");
        }

        /// <summary>
        /// Runs the whole update on the calling thread, which should not be the UI thread. The
        /// steps are: download, optional hash check, close the suite, silent install, check the new
        /// version, optionally restart the suite. Any failure throws. Before the suite is closed, a
        /// failure changes nothing. Progress moves through 5, 62, 70, 75, 93, 97 and 100.
        /// </summary>
        public void Apply(Manifest m, bool reopenWps, bool gentleClose)
        {
            string oldFolder;
            string cur = Util.Installed(out oldFolder);
            Say("当前版本：" + (cur ?? "未安装"));
            Say("最新版本：" + m.Latest);
            Say("安装包：" + m.Url);
            Set(5);

            // Installer path in the temp folder includes the target version, so a leftover file
            // from another version is not reused.
            string exe = Path.Combine(Path.GetTempPath(), AppConstants.NAME + "-Setup-" + m.Latest + ".exe");
            Say("下载到：" + exe);
            // Maps download progress onto 5 to 60 on the bar: 0% gives 5, 50% gives 32.5, 100%
            // gives 60. The bar then jumps to 62.
            Download(m.Url, exe, delegate(int percent) { Set(5 + percent * 0.55); });
            Set(62);

            // Without a sha256 in the manifest the installer runs unchecked. With one, any
            // mismatch deletes the file and stops before the suite is touched.
            if (!string.IsNullOrEmpty(m.Sha256))
            {
                string got = Util.Sha256File(exe);
                Say("sha256 校验：" + got);
                if (!string.Equals(got, m.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    try { File.Delete(exe); } catch { }
                    throw new Exception("安装包校验失败（sha256 不匹配），已删除下载文件，未做任何改动。");
                }
                Say("校验通过。");
            }
            else Say("清单未提供 sha256，跳过校验。");
            Set(70);

            // Recorded before closing, so the suite is restarted at the end only when it was
            // running when the update began.
            bool hadWps = Util.WpsRunning();
            Util.CloseWps(gentleClose, Say);
            Set(75);
            Say("开始静默安装…");
            ProcessStartInfo si = new ProcessStartInfo(exe, "-silent");
            si.UseShellExecute = false;
            si.CreateNoWindow = true;
            si.WindowStyle = ProcessWindowStyle.Hidden;
            Process p = Process.Start(si);
            if (p == null) throw new Exception("安装器启动失败。");
            // The installer gets 240000 ms, which is 4 minutes. After that it is killed and the
            // update fails with a pointer to the install log.
            if (!p.WaitForExit(240000))
            {
                try { p.Kill(); } catch { }
                throw new Exception("安装器超过 4 分钟未结束，已终止。请查看 %LOCALAPPDATA%\\" + AppConstants.APP_DIR + "\\install.log");
            }
            Set(93);
            if (p.ExitCode != 0) throw new Exception("安装器返回失败码 " + p.ExitCode + "。请查看 %LOCALAPPDATA%\\" + AppConstants.APP_DIR + "\\install.log");
            string newFolder;
            string nv = Util.Installed(out newFolder);
            if (string.IsNullOrEmpty(nv)) throw new Exception("安装完成但读不到已装版本，请检查 jsaddons 目录。");
            // Success needs the re-scanned version to be at least the manifest's latest; a higher
            // version also passes.
            if (Util.CompareVersion(nv, m.Latest) < 0) throw new Exception("安装后版本仍为 " + nv + "，未达到 " + m.Latest + "。");
            Say("已更新到 " + nv + "。");
            Set(97);
            try { File.Delete(exe); } catch { }
            if (reopenWps && hadWps)
            {
                string wps = Util.FindWpsExe();
                if (!string.IsNullOrEmpty(wps))
                {
                    try { Process.Start(wps); Say("已重新启动 WPS。"); }
                    catch (Exception e) { Say("自动启动 WPS 失败（请手动打开）：" + e.Message); }
                }
                else Say("找不到 wps.exe 路径，请手动打开 WPS。");
            }
            Set(100);
            Say("更新完成。");
        }
    }

    // ===== WPF UI =====
    internal class MainWindow : Window
    {
        /// <summary>
        /// Widgets are built in code in the constructor. _man holds the manifest from the last
        /// successful check, and StartApply uses it.
        /// </summary>
        TextBox _log;
        TextBlock _ver, _hint;
        ProgressBar _bar;
        Button _go, _recheck;
        Updater _up;
        Manifest _man;

        /// <summary>
        /// Builds the layout as a DockPanel. The header is docked top and the button bar bottom,
        /// and the log box, added last, fills the rest. The constructor also wires the Updater's
        /// callbacks to the UI and starts a check once the window has loaded.
        /// </summary>
        public MainWindow()
        {
            _up = new Updater();
            Title = "文献引用插件 更新器 " + AppConstants.UPDATER_VERSION;
            Width = 640; Height = 470;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.CanResize;

            DockPanel root = new DockPanel();
            root.Margin = new Thickness(16);

            StackPanel head = new StackPanel();
            head.Margin = new Thickness(0, 0, 0, 10);
            TextBlock title = new TextBlock();
            title.Text = "ZoteroCiteWps 文献引用插件 · 更新";
            title.FontSize = 16;
            title.FontWeight = FontWeights.SemiBold;
            _ver = new TextBlock();
            _ver.Text = "正在读取版本…";
            _ver.Margin = new Thickness(0, 6, 0, 0);
            _ver.FontSize = 13;
            _hint = new TextBlock();
            _hint.Text = "";
            _hint.Margin = new Thickness(0, 4, 0, 0);
            _hint.FontSize = 12;
            _hint.TextWrapping = TextWrapping.Wrap;
            _hint.Foreground = new SolidColorBrush(Color.FromRgb(0x66, 0x66, 0x66));
            head.Children.Add(title);
            head.Children.Add(_ver);
            head.Children.Add(_hint);
            DockPanel.SetDock(head, Dock.Top);
            root.Children.Add(head);

            // bottom bar
            StackPanel bottom = new StackPanel();
            bottom.Orientation = Orientation.Horizontal;
            bottom.HorizontalAlignment = HorizontalAlignment.Right;
            bottom.Margin = new Thickness(0, 10, 0, 0);
            _bar = new ProgressBar();
            _bar.Width = 200;
            _bar.Height = 16;
            _bar.Margin = new Thickness(0, 2, 12, 0);
            _bar.Minimum = 0;
            _bar.Maximum = 100;
            _bar.Value = 0;
            _recheck = new Button();
            _recheck.Content = "重新检查";
            _recheck.Padding = new Thickness(14, 5, 14, 5);
            _recheck.Click += delegate { StartCheck(); };
            _go = new Button();
            _go.Content = "立即更新";
            _go.Padding = new Thickness(16, 5, 16, 5);
            _go.Margin = new Thickness(8, 0, 0, 0);
            // Stays disabled until a check finds a newer version or nothing installed, so Apply
            // never runs without a manifest.
            _go.IsEnabled = false;
            _go.Click += delegate { StartApply(); };
            Button close = new Button();
            close.Content = "关闭";
            close.Padding = new Thickness(14, 5, 14, 5);
            close.Margin = new Thickness(8, 0, 0, 0);
            close.Click += delegate { Close(); };
            bottom.Children.Add(_bar);
            bottom.Children.Add(_recheck);
            bottom.Children.Add(_go);
            bottom.Children.Add(close);
            DockPanel.SetDock(bottom, Dock.Bottom);
            root.Children.Add(bottom);

            _log = new TextBox();
            _log.IsReadOnly = true;
            _log.TextWrapping = TextWrapping.Wrap;
            _log.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            _log.FontSize = 12;
            _log.FontFamily = new FontFamily("Consolas, Microsoft YaHei");
            root.Children.Add(_log);

            // The Updater calls both callbacks from worker threads, so each one goes through
            // Dispatcher.Invoke. Invoke blocks the worker until the UI has updated.
            _up.Log = AppendLog;
            _up.Progress = delegate(double v) { Dispatcher.Invoke(delegate { _bar.Value = v; }); };

            Content = root;
            Loaded += delegate { StartCheck(); };
        }

        void AppendLog(string m)
        {
            Dispatcher.Invoke(delegate
            {
                _log.AppendText(m + Environment.NewLine);
                _log.ScrollToEnd();
            });
        }

        /// <summary>
        /// Appends a timestamped line to updater.log in UTF-8 without a byte order mark. Only
        /// failures from StartCheck and StartApply are written here, and write errors are ignored.
        /// </summary>
        void WriteFileLog(string m)
        {
            try
            {
                File.AppendAllText(AppConstants.LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + m + Environment.NewLine, new System.Text.UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>
        /// Disables both buttons, then fetches the manifest and installed version on a background
        /// thread so the window stays responsive. UI updates go back through Dispatcher.Invoke. On
        /// failure only "recheck" is re-enabled, so an update cannot start from a failed check.
        /// </summary>
        void StartCheck()
        {
            _recheck.IsEnabled = false;
            _go.IsEnabled = false;
            _ver.Text = "正在检查…";
            System.Threading.Thread t = new System.Threading.Thread(delegate()
            {
                try
                {
                    Manifest m = _up.Fetch();
                    // Written from the worker thread. The buttons stay disabled until the Invoke
                    // below returns, which keeps StartApply from reading _man before it is set.
                    _man = m;
                    string folder;
                    string cur = Util.Installed(out folder);
                    // An update is offered when nothing is installed or when latest is strictly
                    // greater. Example: installed "1.2.0" with latest "1.2" compares equal, so no
                    // update is offered.
                    bool newer = (cur == null) || (Util.CompareVersion(m.Latest, cur) > 0);
                    Dispatcher.Invoke(delegate
                    {
                        _ver.Text = "当前版本：" + (cur ?? "未安装") + "　→　最新版本：" + m.Latest;
                        _hint.Text = newer ? (string.IsNullOrEmpty(m.Note) ? "" : "更新说明：" + m.Note) : "已是最新版本，无需更新。";
                        _go.IsEnabled = newer;
                        _go.Content = newer ? "立即更新到 " + m.Latest : "已是最新";
                        _recheck.IsEnabled = true;
                    });
                }
                catch (Exception ex)
                {
                    Dispatcher.Invoke(delegate
                    {
                        _ver.Text = "检查失败";
                        _hint.Text = ex.Message + "\n如果打不开更新地址，请确认这台电脑能访问 updates.example。";
                        _recheck.IsEnabled = true;
                    });
                    WriteFileLog("[检查失败] " + ex.Message);
                }
            });
            // Background thread, so closing the window ends the process even if a check or update
            // is still running.
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Asks for confirmation, because Apply closes every suite window. It then runs Apply with
        /// reopen and gentle close both on, in the background. The manifest is copied into a local
        /// first, so a later change to _man cannot affect the running update.
        /// </summary>
        void StartApply()
        {
            if (_man == null) return;
            MessageBoxResult ok = MessageBox.Show(this,
                "更新会关闭所有 WPS 窗口并重新打开。\n\n请先保存文档，再点「确定」。",
                "更新前请保存文档", MessageBoxButton.OKCancel, MessageBoxImage.Exclamation);
            if (ok != MessageBoxResult.OK) return;
            _go.IsEnabled = false;
            _recheck.IsEnabled = false;
            Manifest m = _man;
            System.Threading.Thread t = new System.Threading.Thread(delegate()
            {
                try
                {
                    _up.Apply(m, true, true);
                    Dispatcher.Invoke(delegate
                    {
                        string folder;
                        _ver.Text = "已更新：" + (Util.Installed(out folder) ?? "未知");
                        _hint.Text = "更新完成，可以关闭这个窗口。";
                        _recheck.IsEnabled = true;
                        // After success "update now" stays disabled and only "recheck" comes back.
                        // After failure both are re-enabled so the user can retry.
                        _go.Content = "已是最新";
                    });
                }
                catch (Exception ex)
                {
                    Dispatcher.Invoke(delegate
                    {
                        _hint.Text = "更新失败：" + ex.Message;
                        _recheck.IsEnabled = true;
                        _go.IsEnabled = true;
                    });
                    WriteFileLog("[更新失败] " + ex.Message);
                }
            });
            t.IsBackground = true;
            t.Start();
        }
    }

    // ===== entry =====
    internal static partial class Program
    {
        // The update window, started by Main when no command-line mode is given.
        static void ShowWindow(string[] args)
        {
            try
            {
                // WPF allows only one Application per AppDomain, and Run blocks until the main
                // window closes. An exception during startup or from the UI thread that escapes
                // Run is reported in a message box and is not rethrown.
                Application app = new Application();
                app.Run(new MainWindow());
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "启动失败");
            }
        }
    }
}
