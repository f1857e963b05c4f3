using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using Xunit;

namespace BaDiscover.Tests
{
    public class ModeTests
    {
        [Fact]
        public void Hwid_HashesMachineGuid()
        {
            using (Sandbox s = new Sandbox())
            {
                // With no MachineGuid value all three fields are empty, yet the mode still exits
                // 0.
                Assert.Equal((0, "m=\nb=\nd=\n"), s.Run("-hwid"));

                s.Reg(false, @"SOFTWARE\Microsoft\Cryptography", new[] { "MachineGuid", "string", " ABC-123 " });
                // The expected m is the lowercase hex SHA-256 of a fixed prefix plus the value
                // trimmed and lowercased, so " ABC-123 " becomes abc-123.
                string m = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("briteza-nitro-hw1:machine:abc-123")));
                string file = Path.Combine(s.Root, "out", "hwid.txt");
                Assert.Equal((0, "m=" + m + "\nb=\nd=\n"), s.Run("-hwid", file));
                // The file gets the same text as plain ASCII bytes, with no byte-order mark.
                Assert.Equal(Encoding.ASCII.GetBytes("m=" + m + "\nb=\nd=\n"), File.ReadAllBytes(file));
            }
        }

        [Fact]
        public void Verify_ChecksEd25519Signature()
        {
            // RFC 8032, section 7.1, test 1: the empty message.
            const string pub = "d75a980182b10ab7d54bfed3c964073a0ee172f3daa62325af021a68f707511a";
            const string sig = "e5564300c360ac729086e2cc806e828a84877f1eb8e5d974d873e065224901555fb8821590a33bacc61e39701cf9b46bd25bf5f0595bbe24655141438e7a100b";
            using (Sandbox s = new Sandbox())
            {
                string msg = s.Write("msg.bin", "");
                // A valid signature gives exit 0 and OK. A changed message gives 2 and BAD. A key
                // with an extra hex digit or a missing message file gives 3 and ERR.
                Assert.Equal((0, "OK\n"), s.Run("-verify", pub, sig, msg));
                Assert.Equal((2, "BAD\n"), s.Run("-verify", pub, sig, s.Write("changed.bin", "x")));
                Assert.Equal((3, "ERR\n"), s.Run("-verify", pub + "0", sig, msg));
                Assert.Equal((3, "ERR\n"), s.Run("-verify", pub, sig, Path.Combine(s.Root, "none.bin")));
            }
        }

        [Fact]
        public void Beat_WritesTheServersRefusal()
        {
            using (Sandbox s = new Sandbox())
            {
                int port = FreePort();
                var lpsi = s.Mono(Sandbox.Built("stubs/LicenseServer", "LicenseServer.exe"), "http://127.0.0.1:" + port + "/");
                lpsi.RedirectStandardOutput = true;
                var server = s.Start(lpsi);
                Assert.StartsWith("listening", server.StandardOutput.ReadLine());

                string req = s.Write("beat_req.json", "{\"trial\":\"t-1\"}");
                string outFile = Path.Combine(s.Root, "beat_resp.json");
                var psi = s.Mono(Path.Combine(s.ExeDir, "BaDiscover.exe"), "-beat", req, outFile);
                psi.Environment["BA_BEAT_URL"] = "http://127.0.0.1:" + port + "/api/license/trial/beat";
                using (var p = System.Diagnostics.Process.Start(psi)) { p.WaitForExit(); Assert.Equal(0, p.ExitCode); }
                // After the beat the request file is gone, and the server's 403 body is stored
                // byte for byte without a BOM, even though the server refused.
                Assert.False(File.Exists(req));
                Assert.Equal(Encoding.UTF8.GetBytes("{\"ok\":false,\"reason\":\"trial_refused\"}"), File.ReadAllBytes(outFile));
                Assert.Equal("{\"trial\":\"t-1\"}", server.StandardOutput.ReadLine());

                // Nothing listens there now.
                server.Kill();
                server.WaitForExit();
                // With the server gone, the same run still writes a response, now carrying the
                // reason offline.
                using (var p = System.Diagnostics.Process.Start(psi)) p.WaitForExit();
                Assert.Equal("{\"ok\":false,\"reason\":\"offline\"}", File.ReadAllText(outFile));
            }
        }

        /// <summary>
        /// Binds port 0 so the system picks a free loopback port, reads that number and releases
        /// the port for the caller.
        /// </summary>
        private static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        [Fact]
        public void DlTest_ChecksHashAndResumes()
        {
            // Each byte is i*7 truncated to 8 bits, so the pattern repeats every 256 bytes, and
            // sha is the lowercase hex SHA-256 of all 300000.
            byte[] data = Enumerable.Range(0, 300000).Select(i => (byte)(i * 7)).ToArray();
            string sha = Convert.ToHexStringLower(SHA256.HashData(data));
            List<string> ranges = new List<string>();
            int port = FreePort();
            HttpListener http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            http.Start();
            new Thread(() =>
            {
                // Serves data, from the requested offset with 206 when a Range is asked for.
                while (http.IsListening)
                {
                    HttpListenerContext c;
                    try { c = http.GetContext(); } catch { return; }
                    string range = c.Request.Headers["Range"];
                    lock (ranges) ranges.Add(range);
                    // For Range "bytes=100000-", Substring(6) drops "bytes=" and TrimEnd removes
                    // the dash, giving 100000. With no Range the whole body goes out with status
                    // 200.
                    int from = range == null ? 0 : int.Parse(range.Substring(6).TrimEnd('-'));
                    if (range != null)
                    {
                        c.Response.StatusCode = 206;
                        c.Response.Headers["Content-Range"] = "bytes " + from + "-" + (data.Length - 1) + "/" + data.Length;
                    }
                    // The body is the rest of data from that offset, so the example above sends
                    // 200000 bytes.
                    c.Response.ContentLength64 = data.Length - from;
                    c.Response.OutputStream.Write(data, from, data.Length - from);
                    c.Response.Close();
                }
            }) { IsBackground = true }.Start();

            // Closing the listener in finally makes GetContext throw, which ends the serving
            // thread.
            try
            {
                using (Sandbox s = new Sandbox())
                {
                    string url = "http://127.0.0.1:" + port + "/OllamaSetup.exe";
                    string dest = Path.Combine(s.Root, "dl", "setup.exe");
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    // A fresh download must match sha, exit 0 and report ok in dltest.json.
                    Assert.Equal(0, s.RunLocal("dltest", url, sha, dest));
                    Assert.Equal(data, File.ReadAllBytes(dest));
                    using (JsonDocument j = JsonDocument.Parse(File.ReadAllText(s.Local("dltest.json"))))
                        Assert.True(j.RootElement.GetProperty("ok").GetBoolean());

                    // A wrong hash exits 1 with hash_mismatch and leaves no .part file behind.
                    Assert.Equal(1, s.RunLocal("dltest", url, new string('0', 64), dest + "2"));
                    using (JsonDocument j = JsonDocument.Parse(File.ReadAllText(s.Local("dltest.json"))))
                        Assert.Equal("hash_mismatch", j.RootElement.GetProperty("err").GetString());
                    Assert.False(File.Exists(dest + "2.part"));

                    // A .part file holding the first 100000 bytes makes the mode resume. Its last
                    // request asks for bytes=100000-, and the joined file still equals data.
                    File.WriteAllBytes(dest + "3.part", data.Take(100000).ToArray());
                    Assert.Equal(0, s.RunLocal("dltest", url, sha, dest + "3"));
                    Assert.Equal(data, File.ReadAllBytes(dest + "3"));
                    Assert.Equal("bytes=100000-", ranges.Last());
                }
            }
            finally { http.Close(); }
        }

        [Fact]
        public void Local_UnknownModeExits2()
        {
            using (Sandbox s = new Sandbox())
                Assert.Equal(2, s.RunLocal("nosuchmode"));
        }

        [Fact]
        public void Hw_ReadsMemoryCpuAndGpus()
        {
            using (Sandbox s = new Sandbox())
            {
                s.Reg(false, @"HARDWARE\DESCRIPTION\System\CentralProcessor\0", new[] { "ProcessorNameString", "string", " Test CPU 3000 " });
                string cls = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}\";
                // 12884901888 bytes is 12 GiB, so the card and nvidia_vram_mb must both show 12288
                // MiB, and the vendor comes out as nvidia.
                s.Reg(false, cls + "0000", new[] { "DriverDesc", "string", "NVIDIA GeForce RTX 4070" },
                    new[] { "HardwareInformation.qwMemorySize", "qword", "12884901888" });
                // Not a device instance: skipped.
                s.Reg(false, cls + "Properties", new[] { "DriverDesc", "string", "NVIDIA Other" });

                Assert.Equal(0, s.RunLocal("hw"));
                using (JsonDocument j = JsonDocument.Parse(File.ReadAllText(s.Local("status.json.hw.json"))))
                {
                    JsonElement hw = j.RootElement.GetProperty("hw");
                    Assert.Equal(MachineRamMb(), hw.GetProperty("ram_mb").GetInt64());
                    Assert.Equal(Environment.ProcessorCount, hw.GetProperty("cores").GetInt32());
                    Assert.Equal(CpuHasAvx2(), hw.GetProperty("avx2").GetBoolean());
                    Assert.True(hw.GetProperty("disk_free_gb").GetInt64() >= 0);
                    // The CPU name is trimmed of the spaces stored in the registry.
                    Assert.Equal("Test CPU 3000", hw.GetProperty("cpu").GetString());
                    JsonElement gpu = hw.GetProperty("gpus").EnumerateArray().Single();
                    Assert.Equal(("NVIDIA GeForce RTX 4070", "nvidia", 12288L),
                        (gpu.GetProperty("name").GetString(), gpu.GetProperty("vendor").GetString(), gpu.GetProperty("vram_mb").GetInt64()));
                    Assert.Equal(12288L, hw.GetProperty("nvidia_vram_mb").GetInt64());
                }
            }
        }

        /// <summary>
        /// The machine's total memory in whole MiB, from /proc/meminfo.
        /// </summary>
        internal static long MachineRamMb()
        {
            // MemTotal is given in kB, so integer division by 1024 gives whole MiB: 16318248 kB
            // becomes 15935.
            string mem = File.ReadAllLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:"));
            return long.Parse(mem.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]) / 1024;
        }

        /// <summary>
        /// The CPU's own flags; an Arm CPU lists no avx2.
        /// </summary>
        internal static bool CpuHasAvx2()
        {
            // A line counts only if it starts with flags and holds avx2 as a whole space-separated
            // word.
            return File.ReadAllLines("/proc/cpuinfo").Any(l => l.StartsWith("flags") && l.Split(' ').Contains("avx2"));
        }
    }
}
