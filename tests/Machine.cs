using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace PriroTix.Tests
{
    /// <summary>
    /// A fresh copy of the stand-in Windows folder and an empty data folder for one test, and the
    /// program started on them with the README's start command.
    /// </summary>
    internal sealed class Machine : IDisposable
    {
        public static readonly string Repo = FindRepo();
        public readonly string Root = Path.Combine(Path.GetTempPath(), "prirotix-" + Guid.NewGuid().ToString("N"));

        public Machine()
        {
            Directory.CreateDirectory(Root);
            // cp keeps the tools' executable bits.
            using (Process cp = Process.Start("cp", "-r \"" + Path.Combine(Repo, "stubs", "windows") + "\" \"" + Windows + "\"")) { cp.WaitForExit(); }
            Directory.CreateDirectory(Path.Combine(Windows, "System32", "spool", "PRINTERS"));
            Directory.CreateDirectory(Path.Combine(Windows, "System32", "Tasks"));
            Directory.CreateDirectory(DataDir);
        }

        public string Windows { get { return Path.Combine(Root, "windows"); } }
        // XDG_DATA_HOME, which Mono gives as LocalApplicationData.
        public string LocalAppData { get { return Path.Combine(Root, "local"); } }
        public string DataDir { get { return Path.Combine(LocalAppData, "PriroTix"); } }
        public string Protocol { get { return File.ReadAllText(Path.Combine(DataDir, "protokoll.txt")); } }
        public string ToolsLog { get { return File.ReadAllText(Path.Combine(Windows, "tools.log")); } }

        public string File32(params string[] parts) { return Path.Combine(new[] { Windows, "System32" }.Concat(parts).ToArray()); }

        public void SetService(string name, string status)
        {
            string file = Path.Combine(Windows, "services", name);
            File.WriteAllText(file, File.ReadAllText(file).Replace("Status=Running", "Status=" + status));
        }

        public string Service(string name)
        {
            return File.ReadLines(Path.Combine(Windows, "services", name)).First(l => l.StartsWith("Status=")).Substring(7);
        }

        /// <summary>
        /// Points this process (in-process tests) at the machine, and at the brand font as start.sh
        /// does; fontconfig reads that before the first window is drawn.
        /// </summary>
        public void UseInProcess()
        {
            Environment.SetEnvironmentVariable("SystemRoot", Windows);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", LocalAppData);
            Environment.SetEnvironmentVariable("FONTCONFIG_FILE", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fonts", "fonts.conf"));
        }

        /// <summary>
        /// Runs start.sh without root's right to read any file, so file rights hold as for a user
        /// without administrator rights.
        /// </summary>
        public bool WithoutFileRights;

        /// <summary>Runs start.sh with the arguments; returns the exit code and what it printed.</summary>
        public int Run(out string output, params string[] args)
        {
            string command = "\"" + Path.Combine(Repo, "start.sh") + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\""));
            var psi = new ProcessStartInfo(WithoutFileRights ? "setpriv" : "bash", (WithoutFileRights ? "--bounding-set=-dac_override,-dac_read_search bash " : "") + command)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            psi.EnvironmentVariables["SystemRoot"] = Windows;
            psi.EnvironmentVariables["XDG_DATA_HOME"] = LocalAppData;
            psi.EnvironmentVariables["LANG"] = "C.UTF-8";
            using (var p = Process.Start(psi))
            {
                var error = p.StandardError.ReadToEndAsync();
                output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                output += error.Result;
                return p.ExitCode;
            }
        }

        public void Dispose()
        {
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }

        private static string FindRepo()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "PriroTix.csproj"))) { dir = Path.GetDirectoryName(dir.TrimEnd('/')); }
            return dir;
        }
    }
}
