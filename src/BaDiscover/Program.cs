/*
 * Inventories installed 1C:Enterprise platforms and the infobases registered in users' ibases.v8i
 * lists, or runs one of four side modes chosen by the first argument: -local, -hwid, -verify or
 * -beat. For discovery, Main fills a StringBuilder with tab-separated rows through
 * DiscoverPlatforms and then DiscoverInfobases. BuildView derives a readable view from that same
 * text, and WriteReport writes both. For each file infobase the edition is taken first from the 1C
 * event log files; only when that gives nothing and fast mode is off does it come from a byte scan
 * of 1Cv8.1CD. The static DiscoverFast flag is the one piece of state shared between Main and the
 * discovery methods, and it must be set before DiscoverInfobases runs.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace BaDiscover
{
    /// <summary>
    /// Every mode is a static method; no instance is created.
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// Main sets this from -fast or --fast before discovery starts, and DiscoverInfobases reads
        /// it to decide whether to skip the 1CD scan.
        /// </summary>
        static bool DiscoverFast;
        /// <summary>
        /// Holds one [section] of an ibases.v8i file: the bracketed title plus the Connect and ID
        /// values, each "" when the section lacks it.
        /// </summary>
        class IbEntry { public string Name; public string Connect; public string Id; }
        /// <summary>
        /// Holds the result of edition detection: Edition stays "не определена" when nothing was
        /// decided, Config is a readable configuration name, and Note is the explanation written
        /// into the report.
        /// </summary>
        class Det { public string Edition; public string Config; public string Note; }

        /// <summary>
        /// Trims and strips one pair of surrounding double quotes, so `  "-o" ` becomes -o. A lone
        /// quote and inner quotes are left alone, and null or empty input is returned as given.
        /// </summary>
        static string Unquote(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            s = s.Trim();
            if (s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"') s = s.Substring(1, s.Length - 2);
            return s;
        }

        /// <summary>
        /// Writes the text as UTF-16 LE and as UTF-8, both with a BOM, first to a fixed file in the
        /// temp folder and then beside outPath. The view file is added only when view is non-null.
        /// Failures on the temp copy are ignored. The result is false only when writing to outPath
        /// fails, so an empty outPath counts as success.
        /// </summary>
        static bool WriteReport(string outPath, string text, string view)
        {
            // UnicodeEncoding(false, true) means little-endian with a byte order mark, and
            // UTF8Encoding(true) also emits a BOM.
            var utf16 = new UnicodeEncoding(false, true);
            var utf8 = new UTF8Encoding(true);
            if (text == null) text = "";
            try
            {
                string tmp = Path.Combine(Path.GetTempPath(), "ba_zd_discover.txt");
                File.WriteAllText(tmp, text, utf16);
                File.WriteAllText(tmp + ".utf8.txt", text, utf8);
            }
            catch { }

            if (string.IsNullOrEmpty(outPath)) return true;
            try
            {
                string dir = Path.GetDirectoryName(outPath);
                // GetDirectoryName gives "" for a bare file name, so the file lands in the current
                // folder and no folder is created.
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(outPath, text, utf16);
                File.WriteAllText(outPath + ".utf8.txt", text, utf8);
                if (view != null) File.WriteAllText(outPath + ".view.txt", view, utf16);
            }
            catch { return false; }
            return true;
        }

        /// <summary>
        /// Mode checks run in order, and each needs a minimum number of arguments: two for -local,
        /// one for -hwid, four for -verify, three for -beat. Anything else, including a known
        /// switch given too few arguments, falls through to discovery, which returns 0 or 1.
        /// </summary>
        static int Main(string[] args)
        {
            // Setting the console encoding can throw when no console is attached; the error is
            // ignored so the mode still runs.
            try { Console.OutputEncoding = new UTF8Encoding(false); } catch { }
            // -local gets the full argument array and the folder that holds the executable.
            if (args.Length >= 2 && Unquote(args[0]) == "-local") return LocalAi.Run(args, AppDomain.CurrentDomain.BaseDirectory);
            if (args.Length >= 1 && Unquote(args[0]) == "-hwid")
            {
                string outFile = null;
                if (args.Length >= 2)
                {
                    string t = Unquote(args[1]);
                    // A second argument that starts with "-" is treated as another switch, not a
                    // file name, so "-hwid -x" only prints.
                    if (!string.IsNullOrEmpty(t) && !t.StartsWith("-", StringComparison.Ordinal)) outFile = t;
                }
                return HwidMode(outFile);
            }
            if (args.Length >= 4 && Unquote(args[0]) == "-verify") return VerifyMode(Unquote(args[1]), Unquote(args[2]), Unquote(args[3]));
            if (args.Length >= 3 && Unquote(args[0]) == "-beat") return BeatMode(Unquote(args[1]), Unquote(args[2]));

            // Discovery mode: out path, args may be quoted by Windows PowerShell.
            string outPath = null;
            bool fast = false;
            int code = 0;
            string raw = "";
            try
            {
                // Every argument is scanned, so -o and -fast may appear in any order. -o takes the
                // next argument; a trailing -o leaves outPath null, and a repeated -o keeps the
                // last value.
                for (int i = 0; i < args.Length; i++)
                {
                    string k = Unquote(args[i]);
                    if (k == "-o" || k == "--out") { if (i + 1 < args.Length) outPath = Unquote(args[++i]); }
                    if (k == "-fast" || k == "--fast") fast = true;
                }
                DiscoverFast = fast;
                var sb = new StringBuilder();
                sb.AppendLine("Nitro1C report");
                // Local time, with no time zone recorded.
                sb.AppendLine("time=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                DiscoverPlatforms(sb);
                DiscoverInfobases(sb);
                // raw is also the input to BuildView, so the row layouts written by the Discover
                // methods must stay in step with its parser.
                raw = sb.ToString();
                // Console write failures, such as a closed stdout, are ignored so the report files
                // are still written.
                try { Console.Write(raw); } catch { }
            }
            catch (Exception)
            {
                code = 1;
                // On any exception the partial builder is discarded. A fixed report with both
                // section headers and "unavailable" lines is used instead, so the view and the
                // files are still produced.
                raw = "Nitro1C report\r\n"
                    + "time=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n"
                    + "==== PLATFORMS ====\r\n"
                    + "Список платформ недоступен.\r\n"
                    + "==== INFOBASES ====\r\n"
                    + "Список баз недоступен.\r\n";
                try { Console.Write(raw); } catch { }
            }

            string view = null;
            try { view = BuildView(raw); } catch { view = null; }
            // The caller reads the -o file, so failing to write it is an error too.
            if (!WriteReport(outPath, raw, view)) code = 1;
            return code;
        }

        // Человекочитаемый вид отчёта — из того же TSV.
        static string BuildView(string raw)
        {
            // Only PLATFORM rows with at least 5 fields and IB rows with at least 8 are used;
            // headers, counts, V8I and V8I_ERROR rows are ignored.
            var platforms = new List<string>();
            var seenP = new HashSet<string>();
            var ibs = new List<string>();
            // CRLF is normalised before splitting so the last field of a row does not keep a
            // trailing '\r'.
            foreach (string line in raw.Replace("\r\n", "\n").Split('\n'))
            {
                string[] f = line.Split('\t');
                // Fields follow the PLATFORM row layout: f[1] is the version, f[2] the bitness,
                // f[3] the kind. Any value other than "x86" is shown as 64-bit.
                if (f[0] == "PLATFORM" && f.Length >= 5)
                {
                    if (f[3].StartsWith("educ")) continue; // educational platforms are skipped
                    string bits = f[2] == "x86" ? "32-разрядная" : "64-разрядная";
                    string name = "1С:Предприятие " + f[1] + ", " + bits;
                    // Rows are de-duplicated by the displayed name, so thick, thin and server
                    // executables of one version and bitness collapse into one line; for example,
                    // 8.3.27.1511 x64 thick and thin give a single entry.
                    if (seenP.Add(name)) platforms.Add(name);
                }
                else if (f[0] == "IB" && f.Length >= 8)
                {
                    // IB fields: f[1] is the name, f[4] the file path, f[5] the edition, f[7]
                    // exists or missing.
                    string edition = f[5];
                    if (string.IsNullOrEmpty(edition) || edition == "не определена")
                        edition = "редакция не определена";
                    string nm = f[1], path = f[4];
                    bool ex = f[7] == "exists";
                    // Rows marked "missing" are left out of the view. DiscoverInfobases writes
                    // that value for server bases and for file bases whose 1Cv8.1CD was not found.
                    if (f[7] != "missing")
                        ibs.Add(nm + " — " + edition + (ex ? "" : " (недоступна)") + "\r\n      " + path);
                }
            }
            StringBuilder v = new StringBuilder();
            v.Append("==== PLATFORMS ====\r\n");
            foreach (string p in platforms) v.Append(p + "\r\n");
            v.Append("==== INFOBASES ====\r\n");
            foreach (string i in ibs) v.Append(i + "\r\n");
            v.Append("====\r\n");
            return v.ToString();
        }

        /// <summary>
        /// Returns the lowercase hex of the SHA-256 of the UTF-8 bytes, always 64 characters.
        /// </summary>
        static string Sha256Hex(string s)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(s));
                var sb = new StringBuilder();
                foreach (byte b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        // HWID: только привязка к железу.
        // Вывод: три строки "m=<sha256>\nb=<sha256>\nd=<sha256>\n" (пусто, если нет данных).
        static bool JunkSerial(string v)
        {
            // Counts as junk: null, blank, fewer than 4 characters after trimming, containing a
            // known placeholder phrase, or one repeated character. For example, "0000000000" and
            // "N/A" are junk, while "WD-ABC123" is not.
            if (string.IsNullOrWhiteSpace(v)) return true;
            string u = v.Trim().ToLowerInvariant();
            if (u.Length < 4) return true;
            string[] junk = { "to be filled", "default string", "none", "not applicable",
                              "n/a", "system serial", "serial number", "o.e.m", "unknown",
                              "0123456789", "123456789" };
            // This is a substring test, so a value that merely contains "none" or "123456789" is
            // rejected as well.
            foreach (string j in junk) if (u.Contains(j)) return true;
            bool same = true;
            for (int i = 1; i < u.Length; i++) if (u[i] != u[0]) { same = false; break; }
            return same;
        }

        /// <summary>
        /// Runs a WQL query built by joining cls, prop and where, and returns the first non-junk
        /// value of prop, trimmed. It returns "" when no row qualifies or the query throws, so
        /// callers test for "".
        /// </summary>
        static string WmiFirst(string cls, string prop, string where)
        {
            try
            {
                string q = "SELECT " + prop + " FROM " + cls
                         + (string.IsNullOrEmpty(where) ? "" : " WHERE " + where);
                using (var s = new ManagementObjectSearcher(q))
                    foreach (ManagementObject o in s.Get())
                    {
                        object v = o[prop];
                        if (v == null) continue;
                        string t = v.ToString().Trim();
                        if (!JunkSerial(t)) return t;
                    }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Gathers three identifiers: MachineGuid from the registry, the first usable baseboard
        /// serial, and the serial of physical disk 0 or, failing that, of any disk. Each is
        /// lowercased, prefixed with a fixed per-field label and hashed. Output goes to stdout and,
        /// optionally, to outFile; the exit code is 1 only when writing that file fails.
        /// </summary>
        static int HwidMode(string outFile)
        {
            string machine = "", board = "", disk = "";
            try
            {
                // Registry64 forces the 64-bit view, so a 32-bit process does not read the
                // redirected WOW6432Node copy.
                using (RegistryKey hk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                                                                RegistryView.Registry64))
                using (RegistryKey k = hk.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography"))
                {
                    if (k != null)
                    {
                        object g = k.GetValue("MachineGuid");
                        if (g != null) machine = g.ToString().Trim();
                    }
                }
            }
            catch { }
            board = WmiFirst("Win32_BaseBoard", "SerialNumber", "");
            disk = WmiFirst("Win32_DiskDrive", "SerialNumber", "Index=0"); // физический диск 0
            // Falls back to any drive when disk 0 reports nothing usable, for example a
            // placeholder serial.
            if (disk == "") disk = WmiFirst("Win32_DiskDrive", "SerialNumber", "");

            // Lowercasing before hashing makes the hash independent of the letter case the source
            // returns. The per-field prefix keeps equal raw values in different fields from
            // producing the same hash.
            string outText =
                "m=" + (machine == "" ? "" : Sha256Hex("briteza-nitro-hw1:machine:" + machine.ToLowerInvariant())) + "\n" +
                "b=" + (board == "" ? "" : Sha256Hex("briteza-nitro-hw1:board:" + board.ToLowerInvariant())) + "\n" +
                "d=" + (disk == "" ? "" : Sha256Hex("briteza-nitro-hw1:disk:" + disk.ToLowerInvariant())) + "\n";

            Console.Out.Write(outText);
            if (!string.IsNullOrEmpty(outFile))
            {
                try
                {
                    string dir = Path.GetDirectoryName(outFile);
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    // Code page 1252 is enough because the text holds only letters, '=', hex
                    // digits and newlines.
                    File.WriteAllText(outFile, outText, Encoding.GetEncoding(1252)); // ASCII
                }
                catch { return 1; }
            }
            return 0;
        }

        // Сеть только здесь: выход через 20с, если сеть зависла.
        static int BeatMode(string reqFile, string outFile)
        {
            // The one-shot timer ends the process with exit code 3 however far the work has got.
            // GC.KeepAlive at the end keeps the timer reachable; without it, the timer object
            // could be collected before it fires.
            var watchdog = new System.Threading.Timer(
                delegate(object o) { Environment.Exit(3); },
                null, 20000, System.Threading.Timeout.Infinite);

            // This default answer is written when the request file cannot be read, or when the
            // request fails without any HTTP response.
            string json = "{\"ok\":false,\"reason\":\"offline\"}";
            try
            {
                // The body is sent byte for byte as read. The request file is deleted straight
                // after reading, and a failed delete is ignored.
                string body = File.ReadAllText(reqFile, new UTF8Encoding(false));
                try { File.Delete(reqFile); } catch { }

                // This sets TLS 1.2 for the whole process before the request object is created.
                System.Net.ServicePointManager.SecurityProtocol =
                    System.Net.SecurityProtocolType.Tls12;
                // BA_BEAT_URL, when set, points the beat at another licence server.
                string url = Environment.GetEnvironmentVariable("BA_BEAT_URL");
                if (string.IsNullOrEmpty(url)) url = "https://license-server.example/api/license/trial/beat";
                var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                req.Method = "POST";
                req.ContentType = "application/json; charset=utf-8";
                // Connect and read/write limits of 8 seconds each stay under the 20-second
                // watchdog, so an ordinary timeout still leaves an answer file.
                req.Timeout = 8000;
                req.ReadWriteTimeout = 8000;
                byte[] data = new UTF8Encoding(false).GetBytes(body);
                req.ContentLength = data.Length;
                using (Stream rs = req.GetRequestStream()) rs.Write(data, 0, data.Length);

                try
                {
                    using (var resp = (System.Net.HttpWebResponse)req.GetResponse())
                    using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                        json = sr.ReadToEnd();
                }
                catch (System.Net.WebException we)
                {
                    // Non-success HTTP statuses arrive as a WebException. When the server did
                    // reply, its body becomes the answer, so the caller sees the server's JSON
                    // rather than "offline".
                    if (we.Response != null)
                        using (var sr = new StreamReader(we.Response.GetResponseStream(),
                                                         Encoding.UTF8))
                            json = sr.ReadToEnd();
                }
            }
            catch { json = "{\"ok\":false,\"reason\":\"offline\"}"; }

            // ответ: .tmp -> целевое имя, UTF-8 без BOM
            try
            {
                // The answer is written under a temporary name and then moved onto outFile, so a
                // reader of outFile never sees a partly written answer. Errors here are ignored,
                // and the exit code stays 0.
                string tmp = outFile + ".tmp";
                File.WriteAllText(tmp, json, new UTF8Encoding(false));
                if (File.Exists(outFile)) File.Delete(outFile);
                File.Move(tmp, outFile);
            }
            catch { }
            GC.KeepAlive(watchdog);
            return 0;
        }

        /// <summary>
        /// Decodes the key and signature from hex, reads the message bytes, and asks
        /// Ed25519V.Verify. It prints OK with exit 0 on true, BAD with exit 2 on false, and ERR
        /// with exit 3 on any exception, such as odd-length hex or a missing file.
        /// </summary>
        static int VerifyMode(string pubHex, string sigHex, string msgFile)
        {
            try
            {
                byte[] pub = FromHex(pubHex);
                byte[] sig = FromHex(sigHex);
                byte[] msg = File.ReadAllBytes(msgFile);
                if (Ed25519V.Verify(pub, msg, sig)) { Console.Out.Write("OK\n"); return 0; }
                Console.Out.Write("BAD\n"); return 2;
            }
            catch { Console.Out.Write("ERR\n"); return 3; }
        }

        /// <summary>
        /// Converts pairs of hex digits after trimming, so "0aFF" becomes {0x0A, 0xFF}. Odd length
        /// throws FormatException, a non-hex pair throws from Convert.ToByte, and empty input gives
        /// an empty array.
        /// </summary>
        static byte[] FromHex(string h)
        {
            h = h.Trim();
            if (h.Length % 2 != 0) throw new FormatException();
            byte[] d = new byte[h.Length / 2];
            for (int i = 0; i < d.Length; i++) d[i] = Convert.ToByte(h.Substring(i * 2, 2), 16);
            return d;
        }

        static void Log(StringBuilder sb, string line) { sb.AppendLine(line); }

        /// <summary>
        /// Builds candidate folders from the standard install locations plus every registry value
        /// under the 1C keys that mentions "1cv8". It then recursively finds the known executables,
        /// classifies each and drops educational ones. It writes one PLATFORM row per executable,
        /// then PLATFORM_COUNT.
        /// </summary>
        static void DiscoverPlatforms(StringBuilder sb)
        {
            Log(sb, "==== PLATFORMS ====");
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<string> roots = new List<string>();

            string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            // ProgramFilesX86 can be empty on a 32-bit system, hence the check below.
            string pfx86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            string lapp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            roots.Add(Path.Combine(pf, "1cv8"));
            roots.Add(Path.Combine(pf, "1cv8_x64"));
            if (!string.IsNullOrEmpty(pfx86))
            {
                roots.Add(Path.Combine(pfx86, "1cv8"));
                roots.Add(Path.Combine(pfx86, "1cv8t"));
            }
            roots.Add(Path.Combine(lapp, "Programs", "1cv8"));
            roots.Add(Path.Combine(lapp, "Programs", "1cv8_x64"));

            string[] regPaths = new string[]
            {
                @"SOFTWARE\1C\1Cv8",
                @"SOFTWARE\WOW6432Node\1C\1Cv8",
                @"SOFTWARE\1C\1Cv8t",
            };
            // Each key is read from both HKLM and HKCU, with failures ignored per hive, so access
            // denial in one hive does not stop the other.
            foreach (string rp in regPaths)
            {
                try
                {
                    using (RegistryKey k = Registry.LocalMachine.OpenSubKey(rp))
                    {
                        if (k != null) CollectRegistryPaths(k, roots);
                    }
                }
                catch { }
                try
                {
                    using (RegistryKey k = Registry.CurrentUser.OpenSubKey(rp))
                    {
                        if (k == null) continue;
                        CollectRegistryPaths(k, roots);
                    }
                }
                catch { }
            }

            List<string> found = new List<string>();
            foreach (string r in roots)
            {
                if (string.IsNullOrEmpty(r)) continue;
                if (!Directory.Exists(r)) continue;
                try
                {
                    // The whole tree under the root is searched. An inaccessible subfolder throws
                    // and abandons that root only; other roots continue. A root reached twice
                    // yields duplicate paths, which the seen set removes later.
                    foreach (string f in Directory.GetFiles(r, "1cv8*.exe", SearchOption.AllDirectories))
                    {
                        string fn = Path.GetFileName(f).ToLowerInvariant();
                        // The wildcard also matches names such as 1cv8cc.exe, so only these six
                        // exact names are kept.
                        if (fn != "1cv8.exe" && fn != "1cv8c.exe" && fn != "1cv8s.exe" && fn != "1cv8t.exe"
                            && fn != "1cv8ct.exe" && fn != "1cv8st.exe") continue;
                        found.Add(f);
                    }
                }
                catch { }
            }

            // Sorting gives a stable report order, and the case-insensitive seen set reports a
            // path found through two roots once.
            found.Sort(StringComparer.OrdinalIgnoreCase);
            int count = 0;
            foreach (string exe in found)
            {
                if (!seen.Add(exe)) continue;
                string ed = ClassifyPlatformExe(exe);
                // Educational platforms (1cv8t / 1cv8ct / 1cv8st) are excluded
                if (ed.StartsWith("educ")) continue;
                // Bitness comes from the path alone: " (x86)" or a \1cv8t\ folder means x86, and
                // any path containing 1cv8_x64 is forced to x64. For example, C:\Program
                // Files\1cv8\8.3.27.1511\bin\1cv8.exe gives x64.
                string bits = exe.IndexOf(" (x86)", StringComparison.OrdinalIgnoreCase) >= 0 || exe.IndexOf("\\1cv8t\\", StringComparison.OrdinalIgnoreCase) >= 0
                    ? "x86" : "x64";
                if (exe.IndexOf("1cv8_x64", StringComparison.OrdinalIgnoreCase) >= 0) bits = "x64";
                string ver = GuessVersionFromPath(exe);
                // TSV: PLATFORM <version> <x86|x64> <thick|thin|server|educ_*|other> <exe-path>
                Log(sb, "PLATFORM\t" + ver + "\t" + bits + "\t" + ed + "\t" + exe);
                count++;
            }
            // The count includes only the non-educational rows written above.
            Log(sb, "PLATFORM_COUNT\t" + count);
        }

        /// <summary>
        /// Walks the key recursively and adds each string value containing "1cv8"
        /// (case-insensitive) as a candidate root. Non-string values fail the as-cast and are
        /// skipped, as are unreadable subkeys. Values that are not folders drop out later at the
        /// Directory.Exists check.
        /// </summary>
        static void CollectRegistryPaths(RegistryKey k, List<string> roots)
        {
            foreach (string valname in k.GetValueNames())
            {
                string v = k.GetValue(valname) as string;
                if (string.IsNullOrEmpty(v)) continue;
                if (v.IndexOf("1cv8", StringComparison.OrdinalIgnoreCase) >= 0) roots.Add(v);
            }
            foreach (string sub in k.GetSubKeyNames())
            {
                try
                {
                    using (RegistryKey subk = k.OpenSubKey(sub)) { if (subk != null) CollectRegistryPaths(subk, roots); }
                }
                catch { }
            }
        }

        /// <summary>
        /// Maps the file name to a kind: 1cv8.exe is thick, 1cv8c/1cv8ct thin, 1cv8s/1cv8st server,
        /// and 1cv8t.exe always educ_thick. The educ_ prefix applies when the full path contains
        /// "1cv8t" or the name ends in "t.exe"; for example, ...\1cv8t\...\1cv8c.exe gives
        /// educ_thin.
        /// </summary>
        static string ClassifyPlatformExe(string exe)
        {
            string name = Path.GetFileName(exe).ToLowerInvariant();
            bool educ = exe.IndexOf("1cv8t", StringComparison.OrdinalIgnoreCase) >= 0 || name.EndsWith("t.exe");
            if (name == "1cv8.exe") return educ ? "educ_thick" : "thick";
            if (name == "1cv8c.exe" || name == "1cv8ct.exe") return educ ? "educ_thin" : "thin";
            if (name == "1cv8s.exe" || name == "1cv8st.exe") return educ ? "educ_server" : "server";
            if (name == "1cv8t.exe") return "educ_thick";
            return "other";
        }

        static string GuessVersionFromPath(string exe)
        {
            // типовые каталоги: \1cv8\8.3.27.1511\bin\1cv8.exe или x64
            Match m = Regex.Match(exe, @"\\(\d+\.\d+\.\d+\.\d+)\\");
            // Takes the first four-part dotted number between backslashes, so
            // ...\1cv8\8.3.27.1511\bin\1cv8.exe gives 8.3.27.1511, or "-" when there is none.
            return m.Success ? m.Groups[1].Value : "-";
        }

        /// <summary>
        /// Collects ibases.v8i lists from every profile folder under the users root and from the
        /// shared application data folder. It writes a V8I row per list and an IB row per new
        /// (Connect, Name) pair, then IB_COUNT.
        /// </summary>
        static void DiscoverInfobases(StringBuilder sb)
        {
            Log(sb, "==== INFOBASES ====");
            List<string> files = new List<string>();
            // The parent of the current profile, for example C:\Users, is taken as the folder
            // holding all profiles. Profiles the process cannot read are skipped through
            // AddIfExists.
            string usersPath = Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            if (!string.IsNullOrEmpty(usersPath) && Directory.Exists(usersPath))
            {
                foreach (string dir in Directory.GetDirectories(usersPath))
                {
                    AddIfExists(files, Path.Combine(dir, "AppData\\Roaming\\1C\\1CEStart\\ibases.v8i"));
                    // Both spellings are tried; where they name the same file, Unique collapses
                    // them after GetFullPath.
                    AddIfExists(files, Path.Combine(dir, "AppData\\Roaming\\1C\\1cestart\\ibases.v8i"));
                }
            }
            string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            AddIfExists(files, Path.Combine(common, "1C\\1CEStart\\ibases.v8i"));
            AddIfExists(files, Path.Combine(common, "1C\\1cestart\\ibases.v8i"));

            HashSet<string> seenV8i = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int count = 0;
            foreach (string v8i in Unique(files))
            {
                Log(sb, "V8I\t" + v8i);
                List<IbEntry> items;
                try { items = ParseV8i(v8i); }
                catch (Exception e) { Log(sb, "V8I_ERROR\t" + v8i + "\t" + e.Message); continue; }

                foreach (IbEntry e in items)
                {
                    // The key is the connect string plus the title. The same base listed by
                    // several users is reported once, but the same connect string under another
                    // title is reported again.
                    if (!seenV8i.Add(e.Connect + "\t" + e.Name)) continue;
                    // Returns "" for connect strings without File=, which sends the entry to the
                    // "no file path" note unless it is a server base.
                    string path = ExtractFilePath(e.Connect);
                    // A drive root keeps its backslash: a bare "C:" is that drive's current folder.
                    if (path.Length == 2 && path[1] == ':') path += "\\";
                    bool exists = false;
                    string ed = "не определена";
                    string cfg = "";
                    string note = "";
                    // Серверные базы (Srvr=) — редакция не по файлу 1CD.
                    if (e.Connect.StartsWith("Srvr=", StringComparison.OrdinalIgnoreCase) ||
                        e.Connect.IndexOf("Srvr=", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        ed = "не определена";
                        note = "серверная ИБ, файловая проверка недоступна";
                    }
                    else if (string.IsNullOrEmpty(path)) note = "нет файлового пути";
                    else if (path.Length >= 2 && path[1] == ':' && !Directory.Exists(path.Substring(0, 3))) note = "диск недоступен";
                    else
                    {
                        // Checks run in order: server connect, no file path, missing drive root,
                        // missing folder, missing database file. Edition detection is attempted
                        // only when 1Cv8.1CD exists, and exists is true only in that case.
                        string cd = Path.Combine(path, "1Cv8.1CD");
                        exists = File.Exists(cd);
                        if (!exists && !Directory.Exists(path)) note = "каталог не найден";
                        else if (!exists) note = "нет 1Cv8.1CD";
                        else if (DiscoverFast)
                        {
                            // Быстрый режим — не сканировать 1CD (файл может быть сотни МБ).
                            var fd = DetectEditionFromLogs(path);
                            // In fast mode the log result is final. Any note it carries is placed
                            // in front of the fast-mode explanation.
                            if (fd.Edition == "не определена")
                            {
                                ed = "не определена";
                                note = "в быстром режиме файл ИБ не сканировался; журнал не дал редакцию";
                                if (!string.IsNullOrEmpty(fd.Note)) note = fd.Note + "; " + note;
                                cfg = fd.Config;
                            }
                            else
                            {
                                ed = fd.Edition;
                                cfg = fd.Config;
                                note = (fd.Note + " (по журналу 1С, быстрый режим)").Trim();
                            }
                        }
                        else
                        {
                            // The log is tried first here as well; the 1CD scan runs only when the
                            // log gives no edition. A failed read of the 1CD becomes a note
                            // instead of aborting the list.
                            var fromLog = DetectEditionFromLogs(path);
                            if (fromLog.Edition == "не определена")
                            {
                                Det d;
                                try { d = DetectEdition(cd, e.Name); }
                                catch (Exception ex) { d = new Det { Edition = "не определена", Config = "", Note = "файл ИБ не прочитан: " + ex.Message }; }
                                ed = d.Edition;
                                cfg = d.Config;
                                note = d.Note;
                            }
                            else
                            {
                                ed = fromLog.Edition;
                                cfg = fromLog.Config;
                                note = (fromLog.Note + " (подтверждено журналом 1С, не только строки 1CD)").Trim();
                            }
                        }
                    }
                    // TSV: IB <name> <id> <connect> <filepath> <edition> <config> <exists> <note> <v8i>
                    Log(sb, "IB\t" + Escape(e.Name) + "\t" + e.Id + "\t" + Escape(e.Connect) + "\t" + Escape(path) + "\t"
                        + ed + "\t" + Escape(cfg) + "\t" + (exists ? "exists" : "missing") + "\t" + Escape(note) + "\t" + Escape(v8i));
                    count++;
                }
            }
            Log(sb, "IB_COUNT\t" + count);
        }

        /// <summary>
        /// Errors from the existence check, such as invalid path characters, are ignored so
        /// discovery continues.
        /// </summary>
        static void AddIfExists(List<string> list, string path) { try { if (File.Exists(path)) list.Add(path); } catch { } }

        /// <summary>
        /// Lazily yields each path in full form, once, comparing case-insensitively.
        /// </summary>
        static IEnumerable<string> Unique(List<string> list)
        {
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string p in list)
            {
                string full = Path.GetFullPath(p);
                if (seen.Add(full)) yield return full;
            }
        }

        /// <summary>
        /// Reads the file as UTF-8 and starts a new entry at each [title] line; "[]" does not count
        /// as a header. Only the Connect and ID keys are kept, matched case-insensitively. Lines
        /// before the first section are ignored.
        /// </summary>
        static List<IbEntry> ParseV8i(string path)
        {
            List<IbEntry> r = new List<IbEntry>();
            string[] lines = File.ReadAllLines(path, Encoding.UTF8);
            IbEntry cur = null;
            foreach (string line in lines)
            {
                string t = line.Trim();
                if (t.StartsWith("[") && t.EndsWith("]") && t.Length > 2)
                {
                    if (cur != null) r.Add(cur);
                    cur = new IbEntry { Name = t.Substring(1, t.Length - 2), Connect = "", Id = "" };
                    continue;
                }
                if (cur == null) continue;
                int eq = t.IndexOf('=');
                // eq <= 0 skips both lines without '=' and lines such as "=x" that have an empty
                // key.
                if (eq <= 0) continue;
                string key = t.Substring(0, eq).Trim();
                // The value is everything after the first '=', so a connect string containing more
                // '=' signs, such as File="C:\Base";Usr=x, is kept whole.
                string val = t.Substring(eq + 1).Trim();
                if (key.Equals("Connect", StringComparison.OrdinalIgnoreCase)) cur.Connect = val;
                else if (key.Equals("ID", StringComparison.OrdinalIgnoreCase)) cur.Id = val;
            }
            if (cur != null) r.Add(cur);
            return r;
        }

        /// <summary>
        /// Extracts the File= value, trying the quoted form first: File="D:\Bases\Acc\"; gives
        /// D:\Bases\Acc. The unquoted form takes the text up to ';'. Trailing backslashes are
        /// removed, turning C:\ into C:, which DiscoverInfobases repairs. Returns "" when no File=
        /// is present.
        /// </summary>
        static string ExtractFilePath(string connect)
        {
            if (string.IsNullOrEmpty(connect)) return "";
            Match m = Regex.Match(connect, "File\\s*=\\s*\"([^\"]+)\"", RegexOptions.IgnoreCase);
            if (m.Success) return m.Groups[1].Value.Trim().TrimEnd('\\');
            m = Regex.Match(connect, "File\\s*=\\s*([^;]+)", RegexOptions.IgnoreCase);
            if (!m.Success) return "";
            string p = m.Groups[1].Value.Trim().Trim('"');
            return p.TrimEnd('\\');
        }

        // Журнал 1С — надёжнее маркеров в 1Cv8.1CD
        static Det DetectEditionFromLogs(string ibPath)
        {
            // Reads at most 12 .lgp and .lgf files from the 1Cv8Log folder. From each it takes the
            // last match of the program name, configuration name and metadata line, and stops at
            // the first file that yields a program or configuration name. The combined text is
            // then tested against the CORP, base, educational and PROF patterns, in that order.
            Det r = new Det { Edition = "не определена", Config = "", Note = "" };
            string root = Path.Combine(ibPath, "1Cv8Log");
            if (!Directory.Exists(root)) return r;
            string found = "";
            string cfgName = "";
            string configInfo = "";
            List<string> files = new List<string>();
            try
            {
                files.AddRange(Directory.GetFiles(root, "*.lgp"));
                files.AddRange(Directory.GetFiles(root, "*.lgf"));
            }
            catch { return r; }
            // Sorting then reversing gives descending ordinal order of full paths, so names that
            // sort later as text are read first.
            files.Sort();
            files.Reverse();
            int scanned = 0;
            foreach (string f in files)
            {
                // The count includes unreadable files, so at most 12 files are attempted.
                if (scanned >= 12) break;
                scanned++;
                string txt;
                try { txt = File.ReadAllText(f, Encoding.UTF8); } catch { continue; }
                MatchCollection mm = Regex.Matches(txt, @"Имя текущей программы:\s*([A-Za-z0-9_]+)");
                // A later file without a match does not clear a value found in an earlier file.
                if (mm.Count > 0) found = mm[mm.Count - 1].Groups[1].Value;
                mm = Regex.Matches(txt, @"ConfigName:\s*([A-Za-zА-Яа-я0-9_]+)");
                if (mm.Count > 0) cfgName = mm[mm.Count - 1].Groups[1].Value;
                mm = Regex.Matches(txt, @"Конфигурация\(Метаданные\):\s*([^,\r\n]+)");
                if (mm.Count > 0) configInfo = mm[mm.Count - 1].Groups[1].Value.Trim();
                if (!string.IsNullOrEmpty(found) || !string.IsNullOrEmpty(cfgName)) break;
            }
            string all = found + " " + cfgName + " " + configInfo;
            // Order matters: CORP is tested before base and PROF, so text containing both
            // AccountingCorp and Accounting gives CORP. \bAccounting\b matches only the bare word,
            // so AccountingCorp alone never reaches PROF. The educational branch also needs
            // "Бухгалтерия" somewhere in the text.
            if (Regex.IsMatch(all, @"AccountingCorp|БухгалтерияПредприятияКОРП", RegexOptions.IgnoreCase))
            { r.Edition = "КОРП"; r.Config = "Бухгалтерия предприятия КОРП"; }
            else if (Regex.IsMatch(all, @"AccountingBase|БухгалтерияПредприятияБазовая", RegexOptions.IgnoreCase))
            { r.Edition = "Базовая"; r.Config = "Бухгалтерия предприятия (базовая)"; }
            else if (Regex.IsMatch(all, @"\bAccountingEduc\b|учебная", RegexOptions.IgnoreCase) && Regex.IsMatch(all, "Бухгалтерия"))
            { r.Edition = "Базовая (учебная)"; r.Config = cfgName; }
            else if (Regex.IsMatch(all, @"\bAccounting\b") || cfgName == "БухгалтерияПредприятия")
            { r.Edition = "ПРОФ"; r.Config = "Бухгалтерия предприятия"; }
            // The raw values are joined with "/", and an empty value at either end loses its slash
            // through Trim.
            if (r.Edition != "не определена") r.Note = "журнал: " + (found + "/" + cfgName + "/" + configInfo).Trim('/');
            return r;
        }

        /// <summary>
        /// Decides from the markers ScanFile finds. If more than one of corp, base and prof is
        /// present, no edition is decided; otherwise the first of corp, base, educ, prof, trade
        /// wins. educ is not counted among the families, so {educ, prof} gives "Базовая (учебная)".
        /// With no marker, the v8i title only shapes the note. Found tags are appended to the note.
        /// </summary>
        static Det DetectEdition(string cdPath, string v8iName)
        {
            Det r = new Det { Edition = "не определена", Config = "", Note = "" };
            HashSet<string> found = ScanFile(cdPath);
            int fam = 0;
            if (found.Contains("corp")) fam++;
            if (found.Contains("base")) fam++;
            if (found.Contains("prof")) fam++;
            if (fam > 1)
            {
                r.Edition = "не определена";
                r.Note = "в файле ИБ смешаны маркеры нескольких редакций, без записи журнала не подтверждаем";
            }
            else if (found.Contains("corp")) { r.Edition = "КОРП"; r.Config = "Бухгалтерия предприятия КОРП"; }
            else if (found.Contains("base")) { r.Edition = "Базовая"; r.Config = "Бухгалтерия предприятия (базовая)"; }
            else if (found.Contains("educ")) { r.Edition = "Базовая (учебная)"; r.Config = "Бухгалтерия предприятия учебная"; }
            else if (found.Contains("prof")) { r.Edition = "ПРОФ"; r.Config = "Бухгалтерия предприятия"; }
            else if (found.Contains("trade"))
            {
                r.Edition = "не БП";
                r.Config = "Управление торговлей / другая";
                r.Note = "это не Бухгалтерия предприятия, редакция БП не применяется";
            }
            else
            {
                // A null title is treated as "".
                string n = (v8iName ?? "").ToLowerInvariant();
                if (n.Contains("корп"))
                {
                    r.Edition = "не определена";
                    r.Note = "в имени списка есть «корп», в файле ИБ маркер не подтверждён";
                }
                else if (n.Contains("базов") || n.Contains("учебн") || n.Contains("демо"))
                    r.Note = "маркер конфигурации в 1CD не найден";
                else
                    r.Note = "маркер конфигурации в 1CD не найден";
            }
            if (found.Count > 0)
                r.Note = (r.Note + " маркеры:" + string.Join(",", found)).Trim();
            return r;
        }

        /// <summary>
        /// Streams the file in 8 MiB chunks and searches each chunk for every marker in both UTF-16
        /// LE and UTF-8 bytes, recording the tag of each hit. Before the next read, the last
        /// overlap bytes are moved to the front of the buffer, so a marker split across chunks is
        /// still found. Scanning stops after a corp or base hit, or after a short read.
        /// </summary>
        static HashSet<string> ScanFile(string path)
        {
            HashSet<string> found = new HashSet<string>();
            // Only Accounting / Trade identifying strings.
            var patterns = new List<Tuple<string, byte[]>>();
            Action<string, string> add = delegate (string tag, string s)
            {
                patterns.Add(Tuple.Create(tag, Encoding.Unicode.GetBytes(s)));
                patterns.Add(Tuple.Create(tag, Encoding.UTF8.GetBytes(s)));
            };
            add("corp", "AccountingCorp");
            add("corp", "Бухгалтерия предприятия КОРП");
            add("corp", "БухгалтерияПредприятияКОРП");
            add("base", "AccountingBase");
            add("base", "Бухгалтерия предприятия (базовая)");
            add("base", "БухгалтерияПредприятияБазовая");
            add("educ", "AccountingEduc");
            add("educ", "DemoAccountingEduc");
            add("educ", "Бухгалтерия предприятия учебная");
            add("prof", "Бухгалтерия предприятия, редакция");
            add("trade", "Управление торговлей");
            add("trade", "TradeManagement");
            add("trade", "УправлениеТорговлей");

            int overlap = 0;
            // overlap is the longest pattern in bytes, which is enough to cover any pattern
            // straddling a boundary. The buffer holds bufSize plus overlap, so a full read after
            // the carry always fits.
            foreach (var pp in patterns) if (pp.Item2.Length > overlap) overlap = pp.Item2.Length;
            int bufSize = 8 * 1024 * 1024;
            byte[] buf = new byte[bufSize + overlap];
            int carry = 0;
            // FileShare.ReadWrite allows the open to succeed while another process has the file
            // open for writing.
            FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, bufSize);
            try
            {
                int read;
                // Each read fills from offset carry, so total = read + carry is the count of valid
                // bytes from the start of the buffer.
                while ((read = fs.Read(buf, carry, bufSize)) > 0)
                {
                    int total = read + carry;
                    foreach (var pp in patterns)
                        if (IndexOf(buf, total, pp.Item2) >= 0) found.Add(pp.Item1);
                    if (found.Contains("corp") || found.Contains("base")) break;
                    // A read shorter than the requested size is treated as end of file.
                    if (read < bufSize) break;
                    // Here read equals bufSize, so total is at least overlap and the copy takes
                    // the tail of the valid data.
                    Buffer.BlockCopy(buf, total - overlap, buf, 0, overlap);
                    carry = overlap;
                }
            }
            finally { fs.Close(); fs.Dispose(); }
            return found;
        }

        /// <summary>
        /// Plain byte search within hay[0..hayLen), returning the first index or -1. An empty
        /// needle, or a hay shorter than the needle, gives -1. A 3-byte needle in 10 valid bytes is
        /// tried at starts 0 to 7.
        /// </summary>
        static int IndexOf(byte[] hay, int hayLen, byte[] needle)
        {
            if (needle.Length == 0 || hayLen < needle.Length) return -1;
            int last = hayLen - needle.Length;
            byte f = needle[0];
            for (int i = 0; i <= last; i++)
            {
                if (hay[i] != f) continue;
                int j = 1;
                for (; j < needle.Length; j++) if (hay[i + j] != needle[j]) break;
                if (j == needle.Length) return i;
            }
            return -1;
        }

        /// <summary>
        /// Tabs, CR and LF become spaces, so a value cannot split a TSV row or line that BuildView
        /// relies on. Null becomes "".
        /// </summary>
        static string Escape(string s)
        {
            if (s == null) return "";
            return s.Replace("\t", " ").Replace("\r", " ").Replace("\n", " ");
        }
    }
}
