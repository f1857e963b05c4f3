using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;

namespace BaDiscover.Tests
{
    /// <summary>
    /// One test's own machine: a users root with the profile "alice" as HOME (so
    /// $HOME/.local/share and HKCU are the test's), HKLM under reg/, and the built exes run under
    /// mono as the calling program runs them.
    /// </summary>
    internal sealed class Sandbox : IDisposable
    {
        public readonly string Root, Home, ExeDir;
        private readonly List<Process> _started = new List<Process>();

        public Sandbox()
        {
            Root = Path.Combine(Path.GetTempPath(), "badiscover_" + Guid.NewGuid().ToString("N"));
            Home = Path.Combine(Root, "users", "alice");
            Directory.CreateDirectory(Home);
            Directory.CreateDirectory(Path.Combine(Root, "tmp"));
            // local/ lies beside the exe, so each test runs its own copy.
            ExeDir = CopyDir(Path.GetDirectoryName(Built("src/BaDiscover", "BaDiscover.exe")), Path.Combine(Root, "app"));
        }

        public static string Built(string project, string exe)
        {
            // tests/BaDiscover.Tests/bin/<Configuration>/net10.0/
            DirectoryInfo bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
            string repo = bin.Parent.Parent.Parent.Parent.Parent.FullName;
            return Path.Combine(repo, project, "bin", bin.Parent.Name, "net48", exe);
        }

        public static string CopyDir(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
            return to;
        }

        public string Local(string name) { return Path.Combine(ExeDir, "local", name); }

        public string Write(string relative, string text)
        {
            string p = Path.Combine(Root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllText(p, text);
            return p;
        }

        /// <summary>
        /// Writes a registry key as Mono keeps it: a folder per key, in lower case, with values.xml.
        /// Values are (name, type, data).
        /// </summary>
        public void Reg(bool currentUser, string key, params string[][] values)
        {
            string dir = currentUser
                ? Path.Combine(Home, ".mono", "registry", "CurrentUser")
                : Path.Combine(Root, "reg", "LocalMachine");
            dir = Path.Combine(dir, key.ToLowerInvariant().Replace('\\', '/'));
            Directory.CreateDirectory(dir);
            string xml = string.Concat(values.Select(v => "<value name=\"" + v[0] + "\" type=\"" + v[1] + "\">"
                + HttpUtility.HtmlEncode(v[2]) + "</value>"));
            File.WriteAllText(Path.Combine(dir, "values.xml"), "<values>" + xml + "</values>");
        }

        public ProcessStartInfo Mono(string exe, params string[] args)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono") { UseShellExecute = false, WorkingDirectory = Root };
            psi.ArgumentList.Add(exe);
            foreach (string a in args) psi.ArgumentList.Add(a);
            psi.Environment["HOME"] = Home;
            psi.Environment["MONO_REGISTRY_PATH"] = Path.Combine(Root, "reg");
            psi.Environment["MONO_IOMAP"] = "all";
            psi.Environment["TMPDIR"] = Path.Combine(Root, "tmp");
            psi.Environment.Remove("XDG_DATA_HOME");
            psi.Environment.Remove("XDG_CONFIG_HOME");
            return psi;
        }

        /// <summary>
        /// Runs BaDiscover.exe to its end and returns the exit code and stdout.
        /// </summary>
        public (int Code, string Out) Run(params string[] args)
        {
            ProcessStartInfo psi = Mono(Path.Combine(ExeDir, "BaDiscover.exe"), args);
            psi.RedirectStandardOutput = true;
            psi.StandardOutputEncoding = Encoding.UTF8;
            using (Process p = Process.Start(psi))
            {
                string o = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return (p.ExitCode, o);
            }
        }

        /// <summary>
        /// Runs a "-local" mode. Its output is not read: a serve that setup starts inherits it and
        /// keeps running.
        /// </summary>
        public int RunLocal(params string[] args)
        {
            using (Process p = StartLocal(args))
            {
                if (!p.WaitForExit(180000)) throw new TimeoutException(string.Join(" ", args));
                return p.ExitCode;
            }
        }

        public Process StartLocal(params string[] args)
        {
            return Process.Start(Mono(Path.Combine(ExeDir, "BaDiscover.exe"), new[] { "-local" }.Concat(args).ToArray()));
        }

        public Process Start(ProcessStartInfo psi)
        {
            Process p = Process.Start(psi);
            _started.Add(p);
            return p;
        }

        /// <summary>
        /// Ends the processes that the test started, and every process whose command line names
        /// this sandbox (such as a serve that setup started), by its id, then removes the sandbox.
        /// </summary>
        public void Dispose()
        {
            foreach (string d in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (!int.TryParse(Path.GetFileName(d), out pid)) continue;
                try
                {
                    if (!File.ReadAllText(Path.Combine(d, "cmdline")).Contains(Root)) continue;
                    using (Process p = Process.GetProcessById(pid)) { p.Kill(); p.WaitForExit(5000); }
                }
                catch { }
            }
            foreach (Process p in _started)
            {
                try { p.Kill(); p.WaitForExit(5000); } catch { }
                p.Dispose();
            }
            try { Directory.Delete(Root, true); } catch { }
        }
    }
}
