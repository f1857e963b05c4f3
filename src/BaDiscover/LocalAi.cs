/*
 * Manages an optional local language model served by a local Ollama server, through command-line
 * modes that each run as a separate process and report only through JSON files in a "local" folder
 * beside the executable. Run picks the mode, and Guarded wraps the long-running modes with one
 * instance per mode and a hard time limit. Probe gathers hardware facts, forecasts speed,
 * classifies the machine and benchmarks the model when it is present. SetupMode downloads and
 * installs the server, pulls the model and ends by calling Probe(true) to decide readiness.
 * RemoveMode unloads the model and uninstalls only what the marker file records, AskMode answers
 * one question, and a cancel flag file lets another process stop setup or a download between
 * reads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Js = System.Web.Script.Serialization.JavaScriptSerializer;

namespace BaDiscover
{
    /// <summary>
    /// All state lives in files under Dir, the only static field set at run time, so Run must be
    /// called before any other member because every file path property combines with it.
    /// </summary>
    internal static class LocalAi
    {
        /// <summary>
        /// This model tag is sent in every generate and pull request and matched against the
        /// server's tag list ignoring case. It is also stored with each benchmark, so a bench made
        /// for a different tag is redone.
        /// </summary>
        private const string Model = "t-tech/T-lite-it-2.1:q4_K_M";
        /// <summary>
        /// Loopback address of the server's HTTP API. Every request in this class sets Proxy to
        /// null, so these calls go directly to it.
        /// </summary>
        private const string OllamaBase = "http://127.0.0.1:11434";

        // Pinned Ollama Windows installer: URL, size and SHA-256.
        private const string OllamaSetupUrl =
            "https://github.com/ollama/ollama/releases/download/v0.40.19/OllamaSetup.exe";
        /// <summary>
        /// Download compares the finished file with this hash ignoring case. On a mismatch it
        /// deletes the partial file and fails without retrying.
        /// </summary>
        private const string OllamaSetupSha =
            "8b5714e2516809bd8b95d136d42846df2d98b87df514cd5508eb69b5e5f43143";
        /// <summary>
        /// This is also the resume bound in Download: a partial file larger than this is discarded,
        /// and one of exactly this size skips the request and goes straight to hashing.
        /// </summary>
        private const long OllamaSetupSize = 1953925384L;

        // Hardware acceptance gate.
        private const double MinTps = 10.0;
        /// <summary>
        /// Bench passes only when the warm run reaches at least MinTps tokens per second and its
        /// time to first token is at most MaxTtftMs.
        /// </summary>
        private const int MaxTtftMs = 3000;
        /// <summary>
        /// Probe and SetupMode treat less free disk than this, in whole gigabytes, as too little
        /// unless the model is already present.
        /// </summary>
        private const int MinDiskGb = 12;

        /// <summary>
        /// NetMode only tests whether a TCP connection to port 443 of this host opens within 2.5 s;
        /// nothing is sent over it.
        /// </summary>
        private const string CloudHost = "assistant-cloud.example";

        /// <summary>
        /// Run sets this once to the "local" subfolder of the executable's folder. Every status,
        /// flag and marker path hangs off it, so it is null until Run has set it.
        /// </summary>
        private static string Dir;

        /// <summary>
        /// Managed mirror of the native memory status structure. The layout is sequential and
        /// marshalled to the native call, so field order and types must stay as they are.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private class MEMORYSTATUSEX
        {
            /// <summary>
            /// The native call reads dwLength to learn the structure size, so the field is filled
            /// with the marshalled size when the object is created.
            /// </summary>
            public uint dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }

        /// <summary>
        /// Fills the object passed in. CollectHw reads total and available physical memory only
        /// when this returns true.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GlobalMemoryStatusEx([In, Out] MEMORYSTATUSEX lpBuffer);

        /// <summary>
        /// CollectHw passes one fixed feature number and stores the result under avx2.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool IsProcessorFeaturePresent(uint feature);

        /// <summary>
        /// status.json is the shared record: Probe, Progress, SetupMode and RemoveMode each read
        /// it, change their part and write the whole object back.
        /// </summary>
        private static string StatusFile { get { return Path.Combine(Dir, "status.json"); } }
        private static string NetFile { get { return Path.Combine(Dir, "net.json"); } }
        /// <summary>
        /// Only the existence of this file matters; its content is ignored. The cancel mode and
        /// RemoveMode create it, and SetupMode and RemoveMode delete it.
        /// </summary>
        private static string CancelFile { get { return Path.Combine(Dir, "cancel.flag"); } }
        /// <summary>
        /// Records what this code installed itself, so RemoveMode can limit removal to that.
        /// </summary>
        private static string MarkerFile { get { return Path.Combine(Dir, "installed.json"); } }

        /// <summary>
        /// Any error during the check counts as not cancelled, so an unreadable folder lets the
        /// work continue.
        /// </summary>
        private static bool Cancelled()
        {
            try { return File.Exists(CancelFile); }
            catch { return false; }
        }

        /// <summary>
        /// Adds a true flag under key to the marker file, keeps earlier keys and refreshes ts.
        /// RemoveMode only checks whether the keys exist.
        /// </summary>
        private static void Mark(string key)
        {
            Dictionary<string, object> d = Read(MarkerFile);
            d[key] = true;
            d["ts"] = Now();
            Write(MarkerFile, d);
        }

        // ------------------------------------------------------------------
        // Entry point
        // ------------------------------------------------------------------
        public static int Run(string[] args, string exeDir)
        {
            // Exit code 2 means the folder could not be created, the mode is unknown, or dltest
            // lacks its three arguments. Code 1 means an exception escaped a mode, and code 3
            // comes from the watchdog in Guarded.
            Dir = Path.Combine(exeDir, "local");
            try { Directory.CreateDirectory(Dir); }
            catch { return 2; }

            // Sets TLS 1.2 for the whole process before any HTTPS request, so the installer
            // download and every later secure request use it.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // args[0] is not read here. The mode is args[1] with quotes stripped and lower-cased,
            // so "Probe" becomes probe. A third argument equal to force makes probe rerun the
            // benchmark.
            string mode = args.Length >= 2 ? args[1].Trim('"').ToLowerInvariant() : "";
            bool force = args.Length >= 3 && args[2].Trim('"').ToLowerInvariant() == "force";

            try
            {
                // Each mode has its own mutex name and watchdog limit in seconds: 10 for the
                // network check, 600 for probe, six hours for setup, 120 for ask and 900 for
                // remove.
                if (mode == "net") return Guarded("BaNitroLocalNet", 10, NetMode);
                if (mode == "probe") return Guarded("BaNitroLocalProbe", 600, () => Probe(force));
                if (mode == "setup") return Guarded("BaNitroLocalSetup", 6 * 3600, SetupMode);
                if (mode == "ask") return Guarded("BaNitroLocalAsk", 120, AskMode);
                if (mode == "remove") return Guarded("BaNitroLocalRemove", 900, RemoveMode);
                if (mode == "cancel")
                {
                    // Only creates the flag file and returns. A running SetupMode, Pull or
                    // Download notices it at its next check.
                    try { File.WriteAllText(CancelFile, Now()); } catch { }
                    return 0;
                }
                // The arguments are url, expected SHA-256 and destination, at positions 2 to 4.
                if (mode == "dltest" && args.Length >= 5)
                {
                    string url = args[2].Trim('"');
                    string sha = args[3].Trim('"');
                    string dest = args[4].Trim('"');
                    return DlTest(url, sha, dest);
                }
                // Writes the hardware snapshot to status.json.hw.json, a separate file, so the
                // shared status record is not touched.
                if (mode == "hw")
                {
                    Dictionary<string, object> hw = CollectHw();
                    Dictionary<string, object> d = new Dictionary<string, object>();
                    d["hw"] = hw;
                    Write(StatusFile + ".hw.json", d);
                    return 0;
                }
            }
            catch { return 1; }

            return 2;
        }

        // A named mutex keeps a single instance per mode; a watchdog
        // timer ends the process once the time limit is over.
        private static int Guarded(string name, int watchdogSec, Func<int> body)
        {
            bool created;
            // The Local\\ prefix scopes the mutex to the current session, so one instance per mode
            // is enforced per session.
            using (Mutex m = new Mutex(false, "Local\\" + name, out created))
            {
                // WaitOne(0) does not wait. If another process of the same mode holds the mutex,
                // this one returns 0 at once without running body.
                if (!m.WaitOne(0)) return 0;
                try
                {
                    // One-shot timer: after watchdogSec seconds it ends the whole process with
                    // exit code 3, even if body is still running.
                    Timer watchdog = new Timer(delegate { Environment.Exit(3); }, null,
                        watchdogSec * 1000, Timeout.Infinite);
                    int code = body();
                    // Keeps the timer referenced until body returns; without this it could be
                    // garbage-collected before its due time and never fire.
                    GC.KeepAlive(watchdog);
                    return code;
                }
                finally
                {
                    try { m.ReleaseMutex(); } catch { }
                }
            }
        }

        /// <summary>
        /// A single serializer shared by every read and write. Parsed JSON objects come back as
        /// Dictionary&lt;string, object&gt;, and values of varying runtime type are read through
        /// Str and Num.
        /// </summary>
        private static readonly Js _js = new Js();

        /// <summary>
        /// Never throws. A missing, unreadable or non-object file yields a new empty dictionary, so
        /// callers can index into it and add keys straight away.
        /// </summary>
        private static Dictionary<string, object> Read(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    object o = _js.DeserializeObject(File.ReadAllText(path, new UTF8Encoding(false)));
                    Dictionary<string, object> d = o as Dictionary<string, object>;
                    if (d != null) return d;
                }
            }
            catch { }
            return new Dictionary<string, object>();
        }

        /// <summary>
        /// Writes to a .tmp sibling first and then moves it over the target, so the target never
        /// holds partially serialized JSON. Any error is swallowed and the caller is not told.
        /// </summary>
        private static void Write(string path, Dictionary<string, object> d)
        {
            try
            {
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, _js.Serialize(d), new UTF8Encoding(false));
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
            }
            catch { }
        }

        /// <summary>
        /// UTC to the second with a literal Z; ParseTs reads this format back as UTC.
        /// </summary>
        private static string Now()
        {
            return DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
        }

        /// <summary>
        /// A null dictionary, a missing key or a null value all give an empty string, never null,
        /// so comparing with "" is the one test for absent.
        /// </summary>
        private static string Str(Dictionary<string, object> d, string k)
        {
            if (d == null) return "";
            object v;
            if (!d.TryGetValue(k, out v) || v == null) return "";
            return v.ToString();
        }

        /// <summary>
        /// Converts through an invariant-culture string, so a stored int, decimal or numeric string
        /// all parse. Anything absent or non-numeric gives 0; for example, {"fail_streak":"x"}
        /// reads as 0.
        /// </summary>
        private static double Num(Dictionary<string, object> d, string k)
        {
            if (d == null) return 0;
            object v;
            double r;
            if (!d.TryGetValue(k, out v) || v == null ||
                !double.TryParse(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out r)) return 0;
            return r;
        }

        /// <summary>
        /// Returns null, not an empty dictionary, when the key is missing or holds something other
        /// than an object. Str and Num accept that null.
        /// </summary>
        private static Dictionary<string, object> Sub(Dictionary<string, object> d, string k)
        {
            if (d == null) return null;
            object v;
            if (!d.TryGetValue(k, out v)) return null;
            return v as Dictionary<string, object>;
        }

        /// <summary>
        /// Lower-case hex of the digest, 64 characters; Probe keeps only the first 16.
        /// </summary>
        private static string Sha256Hex(byte[] b)
        {
            using (SHA256 h = SHA256.Create())
            {
                byte[] d = h.ComputeHash(b);
                StringBuilder sb = new StringBuilder();
                foreach (byte x in d) sb.Append(x.ToString("x2"));
                return sb.ToString();
            }
        }

        // ------------------------------------------------------------------
        // Modes
        // ------------------------------------------------------------------
        private static int NetMode()
        {
            // The previous file is read only to continue the failure count.
            Dictionary<string, object> prev = Read(NetFile);
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["ts"] = Now();
            long cloudMs;
            bool cloud = TcpOk(CloudHost, 443, 2500, out cloudMs);
            d["cloud"] = cloud;
            // fail_streak counts consecutive failed checks: a success resets it to 0, and each
            // failure adds one to the stored value, so 2 becomes 3.
            d["fail_streak"] = cloud ? 0 : (int)Num(prev, "fail_streak") + 1;
            // Elapsed milliseconds for the attempt, close to the 2500 ms timeout when nothing
            // answers.
            d["cloud_ms"] = cloudMs;
            d["ollama"] = OllamaRunning();
            Write(NetFile, d);
            return 0;
        }

        private static bool TcpOk(string host, int port, int timeoutMs, out long ms)
        {
            Stopwatch sw = Stopwatch.StartNew();
            ms = 0;
            try
            {
                using (System.Net.Sockets.TcpClient tc = new System.Net.Sockets.TcpClient())
                {
                    IAsyncResult ar = tc.BeginConnect(host, port, null, null);
                    // Connected must also be true, because the wait handle is signalled when a
                    // connect fails as well as when it succeeds.
                    bool ok = ar.AsyncWaitHandle.WaitOne(timeoutMs) && tc.Connected;
                    ms = sw.ElapsedMilliseconds;
                    // EndConnect raises any error from the attempt, and the result then becomes
                    // false.
                    if (ok) { try { tc.EndConnect(ar); } catch { ok = false; } }
                    return ok;
                }
            }
            catch { ms = sw.ElapsedMilliseconds; return false; }
        }

        /// <summary>
        /// Returns the body, or null on any failure, including non-success status codes that
        /// GetResponse raises as exceptions. Callers treat null as unreachable.
        /// </summary>
        private static string HttpGet(string url, int timeoutMs)
        {
            try
            {
                HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
                r.Timeout = timeoutMs;
                r.ReadWriteTimeout = timeoutMs;
                r.Proxy = null;
                using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return sr.ReadToEnd();
            }
            catch { return null; }
        }

        /// <summary>
        /// Any answer within 1.2 s counts as running; the body is not inspected.
        /// </summary>
        private static bool OllamaRunning()
        {
            return HttpGet(OllamaBase + "/api/version", 1200) != null;
        }

        private static bool ModelPresent()
        {
            // Lists the installed models and looks for an entry whose name equals Model ignoring
            // case. A missing server, an unparsable body or a missing models array all give false.
            string body = HttpGet(OllamaBase + "/api/tags", 3000);
            if (body == null) return false;
            try
            {
                Dictionary<string, object> d = _js.DeserializeObject(body) as Dictionary<string, object>;
                System.Collections.IEnumerable models = (d != null && d.ContainsKey("models"))
                    ? d["models"] as System.Collections.IEnumerable : null;
                if (models != null)
                {
                    foreach (object o in models)
                    {
                        Dictionary<string, object> m = o as Dictionary<string, object>;
                        if (m != null && string.Equals(Str(m, "name"), Model,
                                StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Checks the per-user install folder before the machine-wide one and returns the first
        /// ollama.exe found, or null. A result here means the file is present, not that the server
        /// is running.
        /// </summary>
        private static string OllamaExe()
        {
            string[] cands = {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Programs", "Ollama", "ollama.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    "Ollama", "ollama.exe")
            };
            foreach (string p in cands) if (File.Exists(p)) return p;
            return null;
        }

        // ------------------------------------------------------------------
        // Hardware
        // ------------------------------------------------------------------
        private static Dictionary<string, object> CollectHw()
        {
            // If the memory call fails, ram_mb and ram_free_mb are left out, and Num reads them as
            // 0 later.
            Dictionary<string, object> d = new Dictionary<string, object>();
            MEMORYSTATUSEX ms = new MEMORYSTATUSEX();
            if (GlobalMemoryStatusEx(ms))
            {
                // Bytes are converted to whole megabytes, truncated; 17,179,869,184 bytes gives
                // 16384.
                d["ram_mb"] = (long)(ms.ullTotalPhys / (1024UL * 1024UL));
                d["ram_free_mb"] = (long)(ms.ullAvailPhys / (1024UL * 1024UL));
            }
            d["cores"] = Environment.ProcessorCount;
            // Probe treats a false avx2 as disqualifying for every class above weak.
            d["avx2"] = IsProcessorFeaturePresent(40);

            string cpu = "";
            try
            {
                // Registry.GetValue returns null when the key is missing and the default when only
                // the value is missing; both become an empty string after the null check below.
                cpu = Convert.ToString(Registry.GetValue(
                    "HKEY_LOCAL_MACHINE\\HARDWARE\\DESCRIPTION\\System\\CentralProcessor\\0",
                    "ProcessorNameString", ""));
            }
            catch { }
            d["cpu"] = (cpu ?? "").Trim();

            try
            {
                // Free space on the drive holding Dir, in whole gigabytes, truncated. It is -1 on
                // error; SetupMode reads -1 as unknown and skips its disk check, while Probe
                // treats it as too little.
                DriveInfo di = new DriveInfo(Path.GetPathRoot(Dir));
                d["disk_free_gb"] = di.AvailableFreeSpace / (1024L * 1024L * 1024L);
            }
            catch { d["disk_free_gb"] = -1; }

            // GPUs from the display-adapter device class in the registry.
            // HardwareInformation.qwMemorySize is the 64-bit VRAM; the
            // 32-bit MemorySize value is read only when it is absent.
            List<object> gpus = new List<object>();
            // Tracks the largest VRAM of any adapter classed as "nvidia", and its name, across the
            // registry pass and the nvidia-smi pass.
            long nMax = 0;
            string nName = "";
            try
            {
                using (RegistryKey cls = Registry.LocalMachine.OpenSubKey(
                    "SYSTEM\\CurrentControlSet\\Control\\Class\\{4d36e968-e325-11ce-bfc1-08002be10318}"))
                {
                    if (cls != null)
                    {
                        foreach (string sub in cls.GetSubKeyNames())
                        {
                            // Only subkeys with four-character names are read as adapter entries;
                            // all others are skipped.
                            if (sub.Length != 4) continue;
                            using (RegistryKey k = cls.OpenSubKey(sub))
                            {
                                if (k == null) continue;
                                string desc = Convert.ToString(k.GetValue("DriverDesc", ""));
                                // Entries without a driver description are not listed as adapters.
                                if (string.IsNullOrEmpty(desc)) continue;

                                long bytes = 0;
                                object qa = k.GetValue("HardwareInformation.qwMemorySize");
                                // The 64-bit value can come back as a QWORD, which is a long, or
                                // as binary data read with BitConverter from its first 8 bytes.
                                if (qa is long) bytes = (long)qa;
                                else if (qa is byte[] && ((byte[])qa).Length >= 8)
                                    bytes = BitConverter.ToInt64((byte[])qa, 0);
                                else
                                {
                                    // The 32-bit value is always read as unsigned. A DWORD
                                    // returned as the int -1 becomes 4,294,967,295 bytes, which
                                    // gives 4095 MB.
                                    object ma = k.GetValue("HardwareInformation.MemorySize");
                                    if (ma is byte[] && ((byte[])ma).Length >= 4)
                                        bytes = BitConverter.ToUInt32((byte[])ma, 0);
                                    else if (ma is int) bytes = (uint)(int)ma;
                                }
                                // Truncating division; an adapter with no size value reports 0.
                                long mb = bytes / (1024L * 1024L);

                                string vendor = VendorOf(desc);
                                Dictionary<string, object> e = new Dictionary<string, object>();
                                e["name"] = desc;
                                e["vendor"] = vendor;
                                e["vram_mb"] = mb;
                                gpus.Add(e);
                                // Only adapters that VendorOf classes as "nvidia" feed the
                                // maximum. On equal sizes, the first adapter found keeps its name.
                                if (vendor == "nvidia" && mb > nMax) { nMax = mb; nName = desc; }
                            }
                        }
                    }
                }
            }
            catch { }

            // nvidia-smi, when present, is a second source for NVIDIA VRAM.
            try
            {
                // Looks in the system folder first, then in the fixed install path, and uses the
                // first file that exists.
                string smi = null;
                foreach (string p in new string[] {
                    Path.Combine(Environment.SystemDirectory, "nvidia-smi.exe"),
                    "C:\\Program Files\\NVIDIA Corporation\\NVSMI\\nvidia-smi.exe" })
                    if (File.Exists(p)) { smi = p; break; }
                if (smi != null)
                {
                    // Asks for CSV rows of name and total memory with no header and no units, so a
                    // row "SomeGPU, 8192" gives 8192 MB.
                    using (Process pr = Process.Start(new ProcessStartInfo(smi,
                        "--query-gpu=name,memory.total --format=csv,noheader,nounits")
                        { UseShellExecute = false, CreateNoWindow = true,
                          RedirectStandardOutput = true }))
                    {
                        // Output is read to the end before the timed wait, so the 3 s limit only
                        // applies once the output stream has closed.
                        string outp = pr.StandardOutput.ReadToEnd();
                        if (!pr.WaitForExit(3000)) { try { pr.Kill(); } catch { } }
                        foreach (string line in outp.Split('\n'))
                        {
                            string[] f = line.Split(',');
                            long m2;
                            // Rows without a numeric second field are skipped. A larger value here
                            // replaces the registry figure and name, so the result is the maximum
                            // across both sources.
                            if (f.Length >= 2 && long.TryParse(f[1].Trim(), out m2))
                            {
                                if (m2 > nMax) { nMax = m2; nName = f[0].Trim(); }
                            }
                        }
                    }
                }
            }
            catch { }

            d["gpus"] = gpus;
            d["nvidia_vram_mb"] = nMax;
            d["nvidia_name"] = nName;
            return d;
        }

        /// <summary>
        /// Substring match on the lower-cased name, checked in a fixed order, so a name matching
        /// both an "nvidia" and an "amd" token counts as nvidia. A null name gives other.
        /// </summary>
        private static string VendorOf(string n)
        {
            string l = (n ?? "").ToLowerInvariant();
            if (l.Contains("nvidia") || l.Contains("geforce") || l.Contains("rtx") ||
                l.Contains("gtx") || l.Contains("quadro")) return "nvidia";
            if (l.Contains("amd") || l.Contains("radeon")) return "amd";
            if (l.Contains("intel")) return "intel";
            return "other";
        }

        // Rough memory bandwidth estimate from a multi-threaded memory copy.
        private static double BandwidthGbps(long ramFreeMb)
        {
            try
            {
                // Uses half the logical cores, clamped to the range 2 to 6: 16 cores give 6
                // threads, and 4 cores give 2.
                int threads = Math.Max(2, Math.Min(Environment.ProcessorCount / 2, 6));
                int chunkMb = 96;
                // Each thread holds two 96 MB buffers. The test returns 0 without running unless
                // free RAM covers all of them plus 1500 MB, so 6 threads need at least 2652 MB.
                if (ramFreeMb < threads * chunkMb * 2L + 1500) return 0;

                long bytes = 0;
                Stopwatch sw = Stopwatch.StartNew();
                List<Thread> ts = new List<Thread>();
                object lk = new object();
                for (int i = 0; i < threads; i++)
                {
                    Thread th = new Thread(delegate()
                    {
                        byte[] src = new byte[chunkMb * 1024 * 1024];
                        byte[] dst = new byte[chunkMb * 1024 * 1024];
                        // Writing one byte per 4 KB page commits the source pages before timing
                        // starts.
                        for (int p = 0; p < src.Length; p += 4096) src[p] = 1;
                        long local = 0;
                        Stopwatch s2 = Stopwatch.StartNew();
                        // Copies repeatedly for about 0.9 s by the thread's own clock. The last
                        // pass may end past that mark, and whole passes are always counted.
                        while (s2.ElapsedMilliseconds < 900)
                        {
                            Buffer.BlockCopy(src, 0, dst, 0, src.Length);
                            local += src.Length * 2L; // read + write
                        }
                        // Each thread adds its total to the shared sum under the lock once, when
                        // it finishes.
                        lock (lk) { bytes += local; }
                    });
                    th.IsBackground = true;
                    th.Start();
                    ts.Add(th);
                }
                // Waits at most 5 s per thread. A thread still running is a background thread and
                // does not keep the process alive.
                foreach (Thread t in ts) t.Join(5000);
                // The elapsed time includes allocation and thread start and is floored at 0.5 s;
                // 24 GiB moved in 1.2 s gives 20.0.
                double sec = Math.Max(0.5, sw.ElapsedMilliseconds / 1000.0);
                return Math.Round((bytes / (1024.0 * 1024.0 * 1024.0)) / sec, 1);
            }
            catch { return 0; }
        }

        // ------------------------------------------------------------------
        // Probe
        // ------------------------------------------------------------------
        private static int Probe(bool force)
        {
            // Starts from the existing status, so keys written by other modes, such as setup,
            // survive the rewrite.
            Dictionary<string, object> old = Read(StatusFile);

            Dictionary<string, object> hw = CollectHw();

            // Fingerprint of the hardware facts that feed the estimate; free RAM and free disk are
            // left out, so they do not trigger a new measurement. A change in any part changes the
            // 16-hex-digit hash and invalidates the saved estimate and bench.
            string fp = Str(hw, "cpu") + "|" + Str(hw, "ram_mb") + "|" +
                        Str(hw, "nvidia_name") + "|" + Str(hw, "nvidia_vram_mb") + "|" +
                        Str(hw, "cores") + "|" + Str(hw, "avx2");
            string fpHash = Sha256Hex(Encoding.UTF8.GetBytes(fp)).Substring(0, 16);
            bool changed = Str(old, "fp") != fpHash;

            // The bandwidth test reruns only when the fingerprint changed or no positive estimate
            // is saved.
            double bw = Num(Sub(old, "est"), "bw_gbps");
            if (changed || bw <= 0) bw = BandwidthGbps((long)Num(hw, "ram_free_mb"));
            // Forecast tokens per second: bandwidth divided by 5.3, then scaled by 0.70. For
            // example, 40 GB/s gives 40 / 5.3 * 0.7 = 5.3 tps.
            double tps = Math.Round((bw / 5.3) * 0.70, 1);

            long vram = (long)Num(hw, "nvidia_vram_mb");
            bool avx2 = hw.ContainsKey("avx2") && (bool)hw["avx2"];
            bool ramOk = Num(hw, "ram_mb") >= 15000;
            // A strong GPU needs at least 7900 MB of VRAM on the "nvidia" side. A rich CPU needs
            // avx2, at least 8 cores and a forecast of at least 12 tps.
            bool strong = vram >= 7900;
            bool rich = avx2 && Num(hw, "cores") >= 8 && tps >= 12;
            bool installedNow = OllamaRunning();
            bool hasModel = installedNow && ModelPresent();
            bool installed = OllamaExe() != null || installedNow;
            // The disk test passes regardless of space when the model is already present;
            // otherwise a -1 from CollectHw fails it.
            bool disk = hasModel || Num(hw, "disk_free_gb") >= MinDiskGb;
            bool eligible = avx2 && ramOk && disk && (strong || rich);
            // Not eligible drops the class to borderline when the machine has avx2, at least 12000
            // MB RAM, and either 5500 MB VRAM or 6 cores; anything else is weak. For example, avx2
            // with 16 GB RAM, 6 GB VRAM, 4 cores and a slow forecast is borderline.
            string cls = eligible ? "strong"
                : (avx2 && Num(hw, "ram_mb") >= 12000 && (vram >= 5500 || Num(hw, "cores") >= 6)
                    ? "borderline" : "weak");
            // The reason names the first failed test, in the order avx2, RAM, disk, speed; it is
            // empty when eligible.
            string reason = "";
            if (!avx2) reason = "no_avx2";
            else if (!ramOk) reason = "ram_lt_15gb";
            else if (!disk) reason = "disk_lt_12gb";
            else if (!strong && !rich) reason = "gpu_lt_8gb_and_cpu_slow";

            Dictionary<string, object> est = new Dictionary<string, object>();
            est["bw_gbps"] = bw;
            est["tps"] = tps;
            est["note"] = "forecast, not a measurement";

            old["v"] = 1;
            old["ts"] = Now();
            old["fp"] = fpHash;
            old["hw"] = hw;
            old["est"] = est;
            old["class"] = cls;
            old["eligible"] = eligible;
            old["reason"] = reason;
            Dictionary<string, object> ol = new Dictionary<string, object>();
            ol["installed"] = installed;
            ol["running"] = installedNow;
            ol["model"] = hasModel;
            ol["model_name"] = Model;
            old["ollama"] = ol;

            // New hardware clears readiness and the old bench before the first write, so the file
            // never pairs a bench with different hardware.
            if (changed)
            {
                old["ready"] = false;
                old.Remove("bench");
            }

            // Saved once before the bench, so the hardware result is on disk even if the bench
            // takes minutes or the watchdog ends the process.
            Write(StatusFile, old);

            // A saved bench of the same model on unchanged hardware stays
            // valid for 30 days unless a new run is forced.
            Dictionary<string, object> obOld = Sub(old, "bench");
            // The bench is redone when none is saved, hardware changed, force is set, its
            // timestamp is missing or unparsable (MinValue counts as older than 30 days), it is
            // older than 30 days, or it was made for another model.
            bool needBench = obOld == null || changed || force ||
                Str(obOld, "ts") == "" ||
                (DateTime.UtcNow - ParseTs(Str(obOld, "ts"))).TotalDays > 30 ||
                Str(obOld, "model") != Model;

            // force runs the bench even on ineligible hardware, which is why SetupMode's
            // Probe(true) measures whenever the model is present. Without force, ineligible
            // hardware only gets bench_skipped.
            if (hasModel && needBench && (eligible || force))
            {
                old["bench"] = Bench();
            }
            else if (hasModel && needBench && !eligible)
            {
                old["bench_skipped"] = "hardware below prefilter";
            }

            // ready requires the model and a stored bench whose ok is true. A failed bench keeps
            // its error and leaves ready false.
            Dictionary<string, object> ob = Sub(old, "bench");
            bool ready = hasModel && ob != null && ob.ContainsKey("ok") && (bool)ob["ok"];
            old["ready"] = ready;
            old["ts"] = Now();
            Write(StatusFile, old);
            return 0;
        }

        /// <summary>
        /// Reads the Now format back as UTC. Anything unparsable gives DateTime.MinValue, which
        /// every age check treats as very old.
        /// </summary>
        private static DateTime ParseTs(string s)
        {
            DateTime d;
            return DateTime.TryParse(s, null,
                    System.Globalization.DateTimeStyles.AdjustToUniversal |
                    System.Globalization.DateTimeStyles.AssumeUniversal, out d)
                ? d : DateTime.MinValue;
        }

        private static Dictionary<string, object> Bench()
        {
            // Default instruction and examples used for both runs unless bench_req.json supplies a
            // replacement.
            const string systemBase =
                "Return one JSON and nothing else. Fields tool, report, account. " +
                "tool only: cash_bank_balances, get_balance, account_balance, analytics, my_rights, sales_by_item. " +
                "report only for analytics: revenue_cost, debtors, creditors, cash_forecast, stock_aging, overdue, avg_check, expenses. " +
                "account is an account code or empty string. " +
                "Examples: how much money is on the accounts -> {\"tool\":\"cash_bank_balances\",\"report\":\"\",\"account\":\"\"}; " +
                "who owes us -> {\"tool\":\"analytics\",\"report\":\"debtors\",\"account\":\"\"}; " +
                "balance of account 51 -> {\"tool\":\"get_balance\",\"report\":\"\",\"account\":\"51\"}.";

            // Cold run: first generation after the model load; warm run:
            // a second short prompt. bench_req.json may override the
            // system prompt and both questions.
            string systemQ = systemBase;
            // An override only applies if the system text is longer than 50 characters and each
            // question longer than 2; shorter or missing values keep the defaults.
            Dictionary<string, object> bq = Read(Path.Combine(Dir, "bench_req.json"));
            if (Str(bq, "system").Length > 50) systemQ = Str(bq, "system");
            string workA = "who owes money to suppliers";
            if (Str(bq, "user_a").Length > 2) workA = Str(bq, "user_a");
            string workB = "what is the balance on account 62";
            if (Str(bq, "user_b").Length > 2) workB = Str(bq, "user_b");

            Dictionary<string, object> x = new Dictionary<string, object>();
            x["model"] = Model;
            x["ts"] = Now();
            // ok starts false, so every early return records a failure together with its error.
            x["ok"] = false;
            Stopwatch total = Stopwatch.StartNew();
            double ttftA, tpsA;
            long loadA, promptA;
            string errA;
            // The cold run gets 5 minutes because its time includes loading the model. A failure
            // is stored with a cold: prefix and ends the bench.
            if (!Generate(systemQ, workA, 300000, out ttftA, out tpsA, out loadA, out promptA, out errA))
            {
                x["error"] = "cold: " + errA;
                return x;
            }
            x["cold_ttft_ms"] = (long)ttftA;
            x["load_ms"] = loadA;

            double ttft, tps;
            long load2, prompt;
            string err;
            // The warm run, limited to 2 minutes, provides the tps and ttft that decide ok.
            if (!Generate(systemQ, workB, 120000, out ttft, out tps, out load2, out prompt, out err))
            {
                x["error"] = "warm: " + err;
                return x;
            }
            x["ttft_ms"] = (long)ttft;
            x["tps"] = Math.Round(tps, 1);
            x["prompt_tokens"] = prompt;
            // For example, 14.2 tps with a 900 ms first token passes, while 9.8 tps fails however
            // fast the first token arrives.
            x["ok"] = tps >= MinTps && ttft <= MaxTtftMs;
            x["thresholds"] = "tps>=" + MinTps + " ttft_ms<=" + MaxTtftMs;
            x["total_ms"] = total.ElapsedMilliseconds;
            return x;
        }

        /// <summary>
        /// Streams one generation and reports time to first non-empty token, eval speed, load time
        /// and prompt size from the final done line. Returns false with err set on a server error
        /// line, no tokens, missing counters or any exception.
        /// </summary>
        private static bool Generate(string system, string user, int timeoutMs,
            out double ttftMs, out double tps, out long loadMs, out long promptTokens, out string err)
        {
            ttftMs = 0;
            tps = 0;
            loadMs = 0;
            promptTokens = 0;
            err = "";
            try
            {
                Dictionary<string, object> body = new Dictionary<string, object>();
                body["model"] = Model;
                body["system"] = system;
                body["prompt"] = user;
                // Streaming is what lets the first-token time be measured; num_predict caps the
                // answer at 48 tokens.
                body["stream"] = true;
                body["format"] = "json";
                // keep_alive 30m leaves the model loaded after each call, so the warm run and asks
                // within that window skip loading.
                body["keep_alive"] = "30m";
                Dictionary<string, object> opt = new Dictionary<string, object>();
                opt["num_ctx"] = 4096;
                opt["temperature"] = 0.1;
                opt["top_p"] = 0.1;
                opt["num_predict"] = 48;
                body["options"] = opt;
                byte[] bytes = new UTF8Encoding(false).GetBytes(_js.Serialize(body));

                HttpWebRequest r = (HttpWebRequest)WebRequest.Create(OllamaBase + "/api/generate");
                r.Method = "POST";
                r.ContentType = "application/json";
                r.Timeout = timeoutMs;
                r.ReadWriteTimeout = timeoutMs;
                r.Proxy = null;
                r.ContentLength = bytes.Length;
                // The clock starts before the body is sent, so ttft includes the upload, any
                // queueing and any model load.
                Stopwatch sw = Stopwatch.StartNew();
                using (Stream s = r.GetRequestStream()) s.Write(bytes, 0, bytes.Length);

                bool firstToken = false;
                using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    string line;
                    // Each response line is one JSON object; blank lines and non-object lines are
                    // skipped.
                    while ((line = sr.ReadLine()) != null)
                    {
                        if (line.Length == 0) continue;
                        Dictionary<string, object> d = _js.DeserializeObject(line) as Dictionary<string, object>;
                        if (d == null) continue;
                        if (!firstToken && Str(d, "response").Length > 0)
                        {
                            firstToken = true;
                            ttftMs = sw.ElapsedMilliseconds;
                        }
                        // The final object gives durations in nanoseconds. For example, eval_count
                        // 40 over eval_duration 2,500,000,000 gives 16 tps, and load_duration
                        // 1,200,000,000 gives 1200 ms.
                        if (d.ContainsKey("done") && d["done"] is bool && (bool)d["done"])
                        {
                            double evalCount = Num(d, "eval_count");
                            double evalNs = Num(d, "eval_duration");
                            promptTokens = (long)Num(d, "prompt_eval_count");
                            loadMs = (long)(Num(d, "load_duration") / 1000000.0);
                            if (evalCount >= 8 && evalNs > 0)
                                tps = evalCount / (evalNs / 1.0e9);
                            else if (evalCount > 0 && evalNs > 0)
                                tps = evalCount / (evalNs / 1.0e9);
                        }
                        // An error field on any line ends the run at once. Only the exception type
                        // and at most 80 characters of its message are kept on a throw.
                        string e = Str(d, "error");
                        if (e.Length > 0) { err = e; return false; }
                    }
                }
                if (!firstToken) { err = "no tokens"; return false; }
                if (tps <= 0) { err = "no eval counters"; return false; }
                return true;
            }
            catch (Exception ex) { err = ex.GetType().Name + ":" + (ex.Message.Length > 80 ? ex.Message.Substring(0, 80) : ex.Message); return false; }
        }

        // ------------------------------------------------------------------
        // Setup
        // ------------------------------------------------------------------
        private static void Progress(string stage, int pct, string msg, bool done, bool ok, string error)
        {
            // Replaces only the setup sub-object of the shared status and leaves probe data in
            // place. done true with ok false means setup stopped, with error naming the cause.
            Dictionary<string, object> d = Read(StatusFile);
            Dictionary<string, object> s = new Dictionary<string, object>();
            s["stage"] = stage;
            s["pct"] = pct;
            s["msg"] = msg;
            s["done"] = done;
            s["ok"] = ok;
            s["error"] = error ?? "";
            s["ts"] = Now();
            d["setup"] = s;
            Write(StatusFile, d);
        }

        private static int SetupMode()
        {
            try
            {
                // A cancel flag left over from the previous session
                // must not make the new setup return immediately.
                try { if (File.Exists(CancelFile)) File.Delete(CancelFile); } catch { }

                // The disk check is skipped when free space is unknown (-1). Low space fails setup
                // only when the server is not running or does not have the model.
                Dictionary<string, object> hw = CollectHw();
                if (Num(hw, "disk_free_gb") >= 0 && Num(hw, "disk_free_gb") < MinDiskGb)
                {
                    if (!OllamaRunning() || !ModelPresent())
                    {
                        Progress("check", 0, "not enough disk space", true, false, "disk");
                        return 0;
                    }
                }

                bool running = OllamaRunning();
                if (!running)
                {
                    string exe = OllamaExe();
                    // A server that already answers is used as is. A found executable is only
                    // started, and the installer is downloaded and run only when no executable is
                    // found.
                    if (exe == null)
                    {
                        // Official Windows installer, pinned by size and SHA-256.
                        string dlDir = Path.Combine(Dir, "dl");
                        Directory.CreateDirectory(dlDir);
                        string setupExe = Path.Combine(dlDir, "OllamaSetup.exe");
                        if (Cancelled())
                        {
                            Progress("cancelled", 0, "cancelled", true, false, "cancelled");
                            return 0;
                        }

                        Progress("ollama_download", 0, "downloading Ollama", false, false, "");
                        string dlErr;
                        if (!Download(OllamaSetupUrl, setupExe, OllamaSetupSha,
                                OllamaSetupSize,
                                delegate(long got, long tot)
                                {
                                    // Percent from bytes: 500 MB of 1000 MB gives 50. Math.Max
                                    // keeps the divisor at least 1.
                                    Progress("ollama_download", (int)(got * 100 / Math.Max(1, tot)),
                                        "downloading Ollama", false, false, "");
                                }, out dlErr))
                        {
                            Progress("ollama_download", 0, "download failed", true, false, dlErr);
                            return 0;
                        }

                        Progress("ollama_install", 0, "installing Ollama", false, false, "");
                        // Runs the installer silently with no reboot. It gets 15 minutes before it
                        // is killed and setup fails.
                        using (Process p = Process.Start(new ProcessStartInfo(setupExe,
                            "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP-")
                            { UseShellExecute = false, CreateNoWindow = true }))
                        {
                            if (!p.WaitForExit(15 * 60 * 1000))
                            {
                                try { p.Kill(); } catch { }
                                Progress("ollama_install", 0, "install timeout", true, false, "install_timeout");
                                return 0;
                            }
                        }
                        // The installer and any partial file are deleted after a finished install,
                        // so a later setup downloads again if it needs to.
                        try { File.Delete(setupExe); File.Delete(setupExe + ".part"); } catch { }

                        exe = OllamaExe();
                        // The marker is written only when the executable appears after this code's
                        // own install run, which is what later allows RemoveMode to uninstall it.
                        if (exe != null) Mark("ollama_by_nitro");
                        if (exe == null)
                        {
                            Progress("ollama_install", 0, "Ollama not found after install",
                                true, false, "install_failed");
                            return 0;
                        }
                    }

                    // Polls every 2 s for up to 45 tries, about 90 s in total. serve is launched
                    // only at tries 10 and 25, giving the server about 20 s to come up on its own
                    // first.
                    for (int i = 0; i < 45 && !OllamaRunning(); i++)
                    {
                        if (i == 10 || i == 25)
                        {
                            try { Process.Start(new ProcessStartInfo(exe, "serve")
                                { UseShellExecute = false, CreateNoWindow = true }); }
                            catch { }
                        }
                        Thread.Sleep(2000);
                    }
                    if (!OllamaRunning())
                    {
                        Progress("ollama_start", 0, "Ollama does not respond", true, false,
                            "ollama_not_running");
                        return 0;
                    }
                }

                if (!ModelPresent())
                {
                    string pullErr = "";
                    bool pulled = false;
                    // Up to 6 pull attempts, with pauses of 5, 10, 15, 20 and 25 s between them.
                    // The 30 s pause after the sixth failure also runs before setup gives up.
                    for (int attempt = 1; attempt <= 6 && !pulled; attempt++)
                    {
                        if (Cancelled())
                        {
                            Progress("cancelled", 0, "cancelled", true, false, "cancelled");
                            return 0;
                        }
                        Progress("model_pull", 0, "downloading model (attempt " + attempt + ")",
                            false, false, "");
                        pulled = Pull(out pullErr);
                        // A cancelled result from Pull ends setup as cancelled rather than as a
                        // pull failure.
                        if (!pulled && pullErr == "cancelled")
                        {
                            Progress("cancelled", 0, "cancelled", true, false, "cancelled");
                            return 0;
                        }
                        if (!pulled) Thread.Sleep(5000 * attempt);
                    }
                    if (pulled) Mark("model_by_nitro");
                    if (!pulled)
                    {
                        Progress("model_pull", 0, "model download failed", true, false, pullErr);
                        return 0;
                    }
                }

                // Probe with force always benchmarks when the model is present, and its ready flag
                // picks the final message. Setup reports ok either way, with bench_failed as the
                // error when not ready.
                Progress("bench", 95, "measuring speed", false, false, "");
                Probe(true);
                Dictionary<string, object> d = Read(StatusFile);
                bool ready = d.ContainsKey("ready") && (bool)d["ready"];
                Progress("bench", 100,
                    ready ? "local mode ready" : "hardware too slow, GigaChat stays in use",
                    true, true, ready ? "" : "bench_failed");
                return 0;
            }
            catch (Exception ex)
            {
                Progress("error", 0, "setup error", true, false, ex.GetType().Name);
                return 1;
            }
        }

        private static bool Pull(out string err)
        {
            // Succeeds only if a line with status success arrived before the stream ended.
            // Connecting has 60 s, but each read may wait up to 180 s.
            err = "";
            try
            {
                Dictionary<string, object> body = new Dictionary<string, object>();
                body["name"] = Model;
                body["stream"] = true;
                byte[] bytes = new UTF8Encoding(false).GetBytes(_js.Serialize(body));
                HttpWebRequest r = (HttpWebRequest)WebRequest.Create(OllamaBase + "/api/pull");
                r.Method = "POST";
                r.ContentType = "application/json";
                r.Timeout = 60000;
                r.ReadWriteTimeout = 180000;
                r.Proxy = null;
                r.ContentLength = bytes.Length;
                using (Stream s = r.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
                bool ok = false;
                DateTime lastEmit = DateTime.MinValue;
                using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        // Cancel is checked once per status line, so it takes effect at the next
                        // line the server sends.
                        if (Cancelled()) { err = "cancelled"; return false; }
                        Dictionary<string, object> d = _js.DeserializeObject(line) as Dictionary<string, object>;
                        if (d == null) continue;
                        string e = Str(d, "error");
                        if (e.Length > 0)
                        {
                            // Server errors are trimmed to 100 characters.
                            err = e.Length > 100 ? e.Substring(0, 100) : e;
                            return false;
                        }
                        string st = Str(d, "status");
                        if (st == "success") ok = true;
                        double total = Num(d, "total"), comp = Num(d, "completed");
                        // Progress is written at most every 1.5 s and only for lines that carry a
                        // total. The percent is capped at 94, below the bench stage's 95; 3 GB of
                        // 4 GB gives 75.
                        if ((DateTime.UtcNow - lastEmit).TotalSeconds >= 1.5 && total > 0)
                        {
                            lastEmit = DateTime.UtcNow;
                            Progress("model_pull", (int)Math.Min(94, comp * 100.0 / total),
                                "downloading model", false, false, "");
                        }
                    }
                }
                if (!ok) err = "pull_incomplete";
                return ok;
            }
            catch (Exception ex) { err = ex.GetType().Name; return false; }
        }

        // ------------------------------------------------------------------
        // Downloads: resumable, checked by SHA-256
        // ------------------------------------------------------------------
        private static bool Download(string url, string dest, string sha,
            long expectedSize, Action<long, long> progress, out string err)
        {
            // Up to 8 attempts, resuming into dest.part. An exception retries after 3 s times the
            // attempt number, while a hash mismatch or a cancel fails at once. An expectedSize of
            // 0 or less turns off the size checks, so a partial file then always leads to a new
            // request.
            err = "";
            string part = dest + ".part";
            for (int attempt = 1; attempt <= 8; attempt++)
            {
                try
                {
                    long have = File.Exists(part) ? new FileInfo(part).Length : 0;
                    // A partial file larger than the expected size is discarded, and the download
                    // restarts from zero.
                    if (expectedSize > 0 && have > expectedSize)
                    {
                        File.Delete(part);
                        have = 0;
                    }
                    // With a known size, a partial file of exactly that size skips the request and
                    // goes straight to hashing.
                    if (expectedSize <= 0 || have < expectedSize)
                    {
                        HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
                        r.Timeout = 30000;
                        r.ReadWriteTimeout = 60000;
                        r.Proxy = null;
                        r.AllowAutoRedirect = true;
                        // Requests the bytes from the current length onwards; after 1 MB is saved,
                        // this sends Range: bytes=1048576-.
                        if (have > 0) r.AddRange(have);
                        using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
                        {
                            // A 206 answer means the server resumed. Any other success sends the
                            // whole file, so the partial file is overwritten from the start.
                            bool resuming = resp.StatusCode == HttpStatusCode.PartialContent;
                            if (have > 0 && !resuming) have = 0;
                            // The progress total is the bytes already kept plus this response's
                            // length.
                            long total = have + resp.ContentLength;
                            using (Stream s = resp.GetResponseStream())
                            using (FileStream fs = new FileStream(part,
                                have > 0 ? FileMode.Append : FileMode.Create,
                                FileAccess.Write, FileShare.Read))
                            {
                                byte[] buf = new byte[256 * 1024];
                                int n;
                                long done = have;
                                DateTime last = DateTime.MinValue;
                                while ((n = s.Read(buf, 0, buf.Length)) > 0)
                                {
                                    // Cancel is checked after each read of up to 256 KB, and the
                                    // partial file stays on disk for a later resume.
                                    if (Cancelled()) { err = "cancelled"; return false; }
                                    fs.Write(buf, 0, n);
                                    done += n;
                                    if (progress != null &&
                                        (DateTime.UtcNow - last).TotalSeconds >= 1.5)
                                    {
                                        last = DateTime.UtcNow;
                                        progress(done, total);
                                    }
                                }
                            }
                        }
                    }

                    string got;
                    // The hash always covers the whole partial file, so resumed and fresh
                    // downloads are checked the same way.
                    using (FileStream fs = new FileStream(part, FileMode.Open,
                        FileAccess.Read, FileShare.Read))
                    using (SHA256 h = SHA256.Create())
                    {
                        byte[] d = h.ComputeHash(fs);
                        StringBuilder sb = new StringBuilder();
                        foreach (byte x in d) sb.Append(x.ToString("x2"));
                        got = sb.ToString();
                    }
                    // On a match, the partial file becomes dest and replaces any older file there.
                    if (string.Equals(got, sha, StringComparison.OrdinalIgnoreCase))
                    {
                        if (File.Exists(dest)) File.Delete(dest);
                        File.Move(part, dest);
                        return true;
                    }
                    try { File.Delete(part); } catch { }
                    err = "hash_mismatch";
                    return false;
                }
                catch (Exception ex)
                {
                    err = ex.GetType().Name;
                    Thread.Sleep(3000 * attempt);
                }
            }
            return false;
        }

        // ------------------------------------------------------------------
        // Remove / cancel / ask
        // ------------------------------------------------------------------
        private static int RemoveMode()
        {
            // Collects the report for remove.json, which is written whether removal succeeds or
            // throws; the cancel flag is deleted at the very end.
            Dictionary<string, object> r = new Dictionary<string, object>();
            r["ts"] = Now();
            try
            {
                // The cancel flag asks a running setup to stop before the wait below.
                try { File.WriteAllText(CancelFile, Now()); } catch { }
                bool createdM;
                using (Mutex m = new Mutex(false, "Local\\BaNitroLocalSetup", out createdM))
                {
                    bool got = false;
                    // Taking and releasing the setup mutex waits up to 30 s for setup to end. An
                    // abandoned mutex means setup died, so it counts as taken. A setup still
                    // running after that would write its state over the removal, so nothing is
                    // removed.
                    try { got = m.WaitOne(30000); }
                    catch (AbandonedMutexException) { got = true; }
                    if (got) { try { m.ReleaseMutex(); } catch { } }
                    else throw new TimeoutException();
                }

                // Only the presence of each marker key matters. A missing marker file means
                // nothing counts as installed by this code.
                Dictionary<string, object> mk = Read(MarkerFile);
                bool weInstalledModel = mk.ContainsKey("model_by_nitro");
                bool weInstalledOllama = mk.ContainsKey("ollama_by_nitro");
                r["model_removed"] = false;
                r["ollama_removed"] = false;

                string exe = OllamaExe();
                // keep_alive 0 unloads the model without stopping Ollama.
                if (OllamaRunning())
                {
                    try
                    {
                        PostJson(OllamaBase + "/api/generate",
                            "{\"model\":\"" + Model + "\",\"keep_alive\":0}", 5000);
                    }
                    catch { }
                }
                // The model is deleted through the executable's rm command only if this code
                // pulled it and the server answers. model_removed is true only for exit code 0
                // within 60 s.
                if (weInstalledModel && exe != null && OllamaRunning())
                {
                    ProcessStartInfo psi = new ProcessStartInfo(exe, "rm " + Model);
                    psi.UseShellExecute = false;
                    psi.CreateNoWindow = true;
                    using (Process p = Process.Start(psi))
                    {
                        if (p.WaitForExit(60000)) r["model_removed"] = p.ExitCode == 0;
                        else { try { p.Kill(); } catch { } }
                    }
                }

                if (weInstalledOllama && exe != null)
                {
                    // Runs unins000.exe from the executable's folder silently, only if this code
                    // ran the installer, and waits up to 5 minutes.
                    string unins = Path.Combine(Path.GetDirectoryName(exe), "unins000.exe");
                    if (File.Exists(unins))
                    {
                        ProcessStartInfo psi = new ProcessStartInfo(unins,
                            "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART");
                        psi.UseShellExecute = false;
                        psi.CreateNoWindow = true;
                        using (Process p = Process.Start(psi))
                        {
                            if (p.WaitForExit(300000)) r["ollama_removed"] = p.ExitCode == 0;
                            else { try { p.Kill(); } catch { } }
                        }
                    }
                }

                try
                {
                    // Deletes the installer download folder, along with any partial file in it.
                    string dl = Path.Combine(Dir, "dl");
                    if (Directory.Exists(dl)) Directory.Delete(dl, true);
                }
                catch { }

                // The status keeps hardware and estimate data, while readiness and bench are
                // cleared and the server state is read again after removal.
                Dictionary<string, object> sd = Read(StatusFile);
                sd["ready"] = false;
                sd.Remove("bench");
                Dictionary<string, object> ol = new Dictionary<string, object>();
                ol["installed"] = OllamaExe() != null;
                ol["running"] = OllamaRunning();
                ol["model"] = false;
                sd["ollama"] = ol;
                Dictionary<string, object> setup = new Dictionary<string, object>();
                setup["stage"] = "removed";
                setup["pct"] = 0;
                setup["msg"] = "removed";
                setup["done"] = true;
                setup["ok"] = true;
                setup["error"] = "";
                setup["ts"] = Now();
                sd["setup"] = setup;
                Write(StatusFile, sd);

                // The marker file is deleted whenever it held either flag, whatever model_removed
                // and ollama_removed report.
                if (weInstalledModel || weInstalledOllama) { try { File.Delete(MarkerFile); } catch { } }
                r["model_by_nitro"] = weInstalledModel;
                r["ollama_by_nitro"] = weInstalledOllama;
                r["ok"] = true;
            }
            catch (Exception ex)
            {
                // A timeout while waiting for setup ends up here as TimeoutException, and nothing
                // has been removed at that point.
                r["ok"] = false;
                r["error"] = ex.GetType().Name;
            }
            Write(Path.Combine(Dir, "remove.json"), r);

            try { File.Delete(CancelFile); } catch { }
            return 0;
        }

        // Answers one question: reads local/ask_req.json and writes
        // local/ask_resp.json.
        private static int AskMode()
        {
            // A missing request file gives an empty id, question and system text, which are still
            // sent to the server.
            Dictionary<string, object> req = Read(Path.Combine(Dir, "ask_req.json"));
            string outF = Path.Combine(Dir, "ask_resp.json");
            Dictionary<string, object> r = new Dictionary<string, object>();
            r["id"] = Str(req, "id");
            r["q"] = Str(req, "q");
            r["ok"] = false;
            r["ts"] = Now();
            int timeoutSec = (int)Num(req, "timeout_s");
            // The timeout comes from the request, in seconds. Values below 3, including a missing
            // value, become 20, and values above 100 become 100; so 150 gives 100, and 0 gives 20.
            if (timeoutSec < 3) timeoutSec = 20; if (timeoutSec > 100) timeoutSec = 100;
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                Dictionary<string, object> body = new Dictionary<string, object>();
                body["model"] = Model;
                body["system"] = Str(req, "system");
                body["prompt"] = Str(req, "q");
                // Not streamed, so the whole answer arrives in the response field of one object,
                // limited to 96 tokens.
                body["stream"] = false;
                body["format"] = "json";
                body["keep_alive"] = "30m";
                Dictionary<string, object> opt = new Dictionary<string, object>();
                opt["num_ctx"] = 4096;
                opt["temperature"] = 0.1;
                opt["top_p"] = 0.1;
                opt["num_predict"] = 96;
                body["options"] = opt;
                string resp = PostJson(OllamaBase + "/api/generate", _js.Serialize(body), timeoutSec * 1000);
                Dictionary<string, object> d = _js.DeserializeObject(resp) as Dictionary<string, object>;
                string a = Str(d, "response");
                r["response"] = a;
                // ok is true only for an answer that is not blank. Errors store just the exception
                // type, under err.
                r["ok"] = a.Trim().Length > 0;
            }
            catch (Exception ex) { r["err"] = ex.GetType().Name; }
            // ms covers the whole call, including any model load, and is written on both success
            // and failure.
            r["ms"] = sw.ElapsedMilliseconds;
            Write(outF, r);
            return 0;
        }

        private static string PostJson(string url, string json, int timeoutMs)
        {
            // Unlike HttpGet, this throws on any failure, including non-success statuses, so
            // callers must catch.
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
            r.Method = "POST";
            r.ContentType = "application/json";
            r.Timeout = timeoutMs;
            r.ReadWriteTimeout = timeoutMs;
            r.Proxy = null;
            byte[] bytes = new UTF8Encoding(false).GetBytes(json);
            r.ContentLength = bytes.Length;
            using (Stream s = r.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
            using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return sr.ReadToEnd();
        }

        // Test download: URL, SHA-256 and target path.
        private static int DlTest(string url, string sha, string dest)
        {
            // Size 0 turns off the size checks, so the hash alone decides the result. The outcome
            // goes to dltest.json, and the exit code is 0 or 1.
            string err;
            bool ok = Download(url, dest, sha, 0, null, out err);
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["ok"] = ok;
            d["err"] = err;
            d["ts"] = Now();
            Write(Path.Combine(Dir, "dltest.json"), d);
            return ok ? 0 : 1;
        }
    }
}
