// Stand-in for the ZoteroCiteWps add-in's setup program, which the updater downloads and runs with
// -silent. It installs the add-in only as far as the updater reads it: a jsaddons folder for its
// version holding manifest.xml with /JsPlugin/Version. Its version is its own assembly version,
// set at build time (-p:Version=1.2.0).
using System;
using System.IO;
using System.Reflection;

namespace ZoteroCiteWpsSetup
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string version = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "kingsoft", "wps", "jsaddons", "ZoteroCiteWps_" + version);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "manifest.xml"),
                "<JsPlugin><Version>" + version + "</Version></JsPlugin>" + Environment.NewLine);
            Console.WriteLine("installed ZoteroCiteWps " + version + " in " + dir);
            return 0;
        }
    }
}
