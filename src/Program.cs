/*
 * Chooses one of three paths from command-line flags: a delayed background update at boot, a
 * silent install or check, or otherwise an interactive window. The non-window paths each build an
 * Updater, fetch a Manifest and read the installed version through Util.Installed. They compare
 * that version with man.Latest before deciding whether to call Apply. Updater log lines are
 * gathered in a StringBuilder and appended with a timestamp to the file at AppConstants.LogPath.
 * Exit code 0 means done or nothing to do, 1 means an update is available in check mode, and 2
 * means failure.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;

namespace ZoteroCiteUpdater
{
    internal static partial class Program
    {
        // ====================== -boot 后台进程的日志落盘 ======================
        private static void WriteLog(string msg)
        {
            // Errors are swallowed so a locked or unwritable log file cannot abort the background
            // run; text is written as UTF-8 without a byte order mark.
            try
            {
                File.AppendAllText(AppConstants.LogPath,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + msg + Environment.NewLine,
                    new UTF8Encoding(false));
            }
            catch { }
        }

        private static string ArgValue(string[] a, string key)
        {
            // Takes whatever token follows the key, so "-url -silent" yields "-silent"; a key that
            // is absent or in the last position gives null.
            int i = Array.IndexOf(a, key);
            return i >= 0 && i + 1 < a.Length ? a[i + 1] : null;
        }

        private static int ArgInt(string[] a, string key, int dflt)
        {
            string v = ArgValue(a, key);
            int n;
            // Missing, non-numeric or negative values fall back to dflt, so "-delay -5" gives 60
            // in the boot path while "-delay 0" skips the wait.
            return v != null && int.TryParse(v, out n) && n >= 0 ? n : dflt;
        }

        [STAThread]
        private static int Main(string[] args)
        {
            // 删除自身旁边残留的 .old 备份文件
            try
            {
                // Location can be empty, which the next check covers; any failure while deleting
                // the backup is ignored so startup goes on.
                string self = typeof(Program).Assembly.Location;
                if (!string.IsNullOrEmpty(self))
                {
                    string bak = self + ".old";
                    if (File.Exists(bak)) File.Delete(bak);
                }
            }
            catch { }

            // -silent/-check/-boot 不带值，-url 带值
            bool silent = Array.IndexOf(args, "-silent") >= 0;
            bool check = Array.IndexOf(args, "-check") >= 0;
            // Boot is tested first below, so when -boot is present -silent and -check have no
            // effect.
            bool boot = Array.IndexOf(args, "-boot") >= 0;
            string url = ArgValue(args, "-url");

            // ---------------- 开机后台更新 ----------------
            // 不弹窗；WPS 正在运行时直接退出，不发请求。
            if (boot)
            {
                int delaySec = ArgInt(args, "-delay", 60);
                if (delaySec > 0) Thread.Sleep(delaySec * 1000);

                var log = new StringBuilder();
                try
                {
                    // Checked after the delay, so WPS started during the wait still causes a skip
                    // with exit code 0.
                    if (Util.WpsRunning())
                    {
                        WriteLog("[跳过] WPS 正在运行，本次不更新，等下次开机");
                        return 0;
                    }

                    var updater = new Updater();
                    if (!string.IsNullOrEmpty(url)) updater.UpdateUrl = url;
                    updater.Log = m => log.AppendLine(m);
                    updater.Progress = _ => { };

                    Manifest man = updater.Fetch();
                    string oldPath, oldVer = Util.Installed(out oldPath);
                    // Unlike the silent path, boot never installs onto a machine where no plugin
                    // is found.
                    if (string.IsNullOrEmpty(oldVer))
                    {
                        WriteLog("[跳过] 本机未检测到已安装的插件");
                        return 0;
                    }
                    // An equal or older manifest version counts as current, e.g. a compare result
                    // of 0 exits here.
                    if (Util.CompareVersion(man.Latest, oldVer) <= 0)
                    {
                        WriteLog("[已最新] " + oldVer);
                        return 0;
                    }

                    WriteLog("[开始] " + oldVer + " → " + man.Latest);
                    updater.Apply(man, false, false);
                    WriteLog("[成功] 已更新到 " + man.Latest + Environment.NewLine + log.ToString().TrimEnd());
                    return 0;
                }
                catch (Exception ex)
                {
                    // Log lines gathered before the exception are appended so the failing step can
                    // be traced.
                    WriteLog("[失败] " + ex.Message + (log.Length > 0 ? Environment.NewLine + log.ToString().TrimEnd() : ""));
                    return 2;
                }
            }

            // ---------------- 静默更新 / 检查 ----------------
            if (silent || check)
            {
                var sb = new StringBuilder();
                var updater = new Updater();
                if (!string.IsNullOrEmpty(url)) updater.UpdateUrl = url;
                updater.Log = m => sb.AppendLine(m);
                updater.Progress = _ => { };
                try
                {
                    Manifest man = updater.Fetch();
                    string oldPath, oldVer = Util.Installed(out oldPath);
                    // A missing installation counts as needing an update, so silent mode installs
                    // fresh.
                    bool needUp = oldVer == null || Util.CompareVersion(man.Latest, oldVer) > 0;

                    if (check)
                    {
                        // 诊断模式：只查不装
                        sb.AppendLine("当前=" + (oldVer ?? "未安装") + " 最新=" + man.Latest + " 有新版=" + needUp);
                        // sb already ends with a newline from AppendLine, so none is added; this
                        // write sits inside the try, so a log failure becomes exit code 2.
                        File.AppendAllText(AppConstants.LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  [检查] " + sb, new UTF8Encoding(false));
                        return needUp ? 1 : 0;
                    }

                    if (!needUp)
                    {
                        File.AppendAllText(AppConstants.LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  [已最新] " + oldVer + Environment.NewLine, new UTF8Encoding(false));
                        return 0;
                    }

                    updater.Apply(man, true, false);
                    File.AppendAllText(AppConstants.LogPath,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  [成功]" + Environment.NewLine + sb,
                        new UTF8Encoding(false));
                    return 0;
                }
                catch (Exception ex)
                {
                    sb.AppendLine("[失败] " + ex.Message);
                    // The write is guarded so a log error cannot replace exit code 2 with an
                    // unhandled exception.
                    try
                    {
                        File.AppendAllText(AppConstants.LogPath,
                            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + sb,
                            new UTF8Encoding(false));
                    }
                    catch { }
                    return 2;
                }
            }

            // Reached only when none of -boot, -silent or -check is given.
            ShowWindow(args);
            return 0;
        }
    }
}
