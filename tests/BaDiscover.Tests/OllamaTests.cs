using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using Xunit;

namespace BaDiscover.Tests
{
    /// <summary>
    /// The "-local" modes against the Ollama stand-in. It listens on the fixed 127.0.0.1:11434,
    /// so these tests run one at a time.
    /// </summary>
    public class OllamaTests
    {
        private const string Model = "t-tech/T-lite-it-2.1:q4_K_M";
        private static readonly HttpClient Http = new HttpClient();

        /// <summary>
        /// Places the stand-in where LocalAi looks for ollama.exe, without starting it.
        /// </summary>
        private static string Place(Sandbox s)
        {
            // The returned path points at ollama.exe inside the copied build folder.
            string dir = Sandbox.CopyDir(Path.GetDirectoryName(Sandbox.Built("stubs/Ollama", "ollama.exe")),
                Path.Combine(s.Home, ".local", "share", "Programs", "Ollama"));
            return Path.Combine(dir, "ollama.exe");
        }

        private static Process Serve(Sandbox s)
        {
            Process p = s.Start(s.Mono(Place(s), "serve"));
            // Polls up to 100 times at 100 ms, about ten seconds, then returns the process even if
            // the server never answered, which leaves the later asserts to fail.
            for (int i = 0; i < 100 && Tags() == null; i++) Thread.Sleep(100);
            return p;
        }

        private static string Tags()
        {
            // Any failure, such as a refused connection, gives null, which Serve reads as not up
            // yet.
            try { return Http.GetStringAsync("http://127.0.0.1:11434/api/tags").Result; }
            catch { return null; }
        }

        private static void Pull()
        {
            Http.PostAsync("http://127.0.0.1:11434/api/pull",
                new StringContent("{\"name\":\"" + Model + "\",\"stream\":true}")).Result.Content.ReadAsStringAsync().Wait();
        }

        private static JsonElement Json(Sandbox s, string name)
        {
            return JsonDocument.Parse(File.ReadAllText(s.Local(name))).RootElement;
        }

        [Fact]
        public void Net_SeesOllamaAndCountsCloudFailures()
        {
            using (Sandbox s = new Sandbox())
            {
                Process serve = Serve(s);
                Assert.Equal(0, s.RunLocal("net"));
                JsonElement net = Json(s, "net.json");
                Assert.True(net.GetProperty("ollama").GetBoolean());
                Assert.False(net.GetProperty("cloud").GetBoolean());
                // The cloud check fails, so the streak starts at 1. The next run raises it to 2,
                // which shows the count carries over between runs.
                Assert.Equal(1, net.GetProperty("fail_streak").GetInt32());

                serve.Kill();
                serve.WaitForExit();
                Assert.Equal(0, s.RunLocal("net"));
                net = Json(s, "net.json");
                Assert.False(net.GetProperty("ollama").GetBoolean());
                Assert.Equal(2, net.GetProperty("fail_streak").GetInt32());
            }
        }

        [Fact]
        public void Probe_BenchesTheModelOnlyWhenHeldAndAllowed()
        {
            using (Sandbox s = new Sandbox())
            {
                Serve(s);
                // Without a held model, a forced probe is not ready and runs no bench.
                Assert.Equal(0, s.RunLocal("probe", "force"));
                JsonElement st = Json(s, "status.json");
                Assert.False(st.GetProperty("ready").GetBoolean());
                Assert.False(st.GetProperty("ollama").GetProperty("model").GetBoolean());
                Assert.False(st.TryGetProperty("bench", out _));

                Pull();
                Assert.Equal(0, s.RunLocal("probe", "force"));
                st = Json(s, "status.json");
                JsonElement bench = st.GetProperty("bench");
                // Once the model is held, the forced bench must pass with at least 10 tokens per
                // second and a first token within 3000 ms.
                Assert.True(bench.GetProperty("ok").GetBoolean(), bench.ToString());
                Assert.True(bench.GetProperty("cold_ttft_ms").GetInt64() >= 0);
                Assert.True(bench.GetProperty("tps").GetDouble() >= 10);
                Assert.True(bench.GetProperty("ttft_ms").GetInt64() <= 3000);
                Assert.True(st.GetProperty("ready").GetBoolean());

                // A plain probe on a fresh status benches only hardware that passes the prefilter.
                File.Delete(s.Local("status.json"));
                Assert.Equal(0, s.RunLocal("probe"));
                st = Json(s, "status.json");
                // The expected reason follows the prefilter order: no AVX2, then under 15000 MiB
                // of RAM, then not rich. Rich means at least 8 cores and an estimate of at least
                // 12 tokens per second. For example, a 16-core AVX2 machine with 32000 MiB and
                // est.tps 20 gets an empty reason.
                bool rich = System.Environment.ProcessorCount >= 8 && st.GetProperty("est").GetProperty("tps").GetDouble() >= 12;
                string reason = !ModeTests.CpuHasAvx2() ? "no_avx2" : ModeTests.MachineRamMb() < 15000 ? "ram_lt_15gb"
                    : !rich ? "gpu_lt_8gb_and_cpu_slow" : "";
                Assert.Equal(reason, st.GetProperty("reason").GetString());
                // Exactly one of bench and bench_skipped appears, chosen by whether the reason is
                // empty.
                Assert.Equal(reason == "", st.TryGetProperty("bench", out _));
                Assert.Equal(reason != "", st.TryGetProperty("bench_skipped", out _));
            }
        }

        [Fact]
        public void Ask_AnswersFromTheModel()
        {
            using (Sandbox s = new Sandbox())
            {
                Serve(s);
                string req = "{\"id\":\"q1\",\"q\":\"who owes us\",\"system\":\"Return JSON.\",\"timeout_s\":10}";
                s.Write("app/local/ask_req.json", req);
                Assert.Equal(0, s.RunLocal("ask"));
                JsonElement a = Json(s, "ask_resp.json");
                Assert.False(a.GetProperty("ok").GetBoolean());
                Assert.NotEqual("", a.GetProperty("err").GetString());

                Pull();
                Assert.Equal(0, s.RunLocal("ask"));
                a = Json(s, "ask_resp.json");
                Assert.True(a.GetProperty("ok").GetBoolean());
                Assert.Equal(("q1", "who owes us"), (a.GetProperty("id").GetString(), a.GetProperty("q").GetString()));
                Assert.Equal("who owes us", JsonDocument.Parse(a.GetProperty("response").GetString()).RootElement.GetProperty("answer").GetString());
            }
        }

        [Fact]
        public void Setup_StartsPullsAndBenches_ThenRemoveUndoesIt()
        {
            using (Sandbox s = new Sandbox())
            {
                Place(s);
                Assert.Equal(0, s.RunLocal("setup"));
                JsonElement st = Json(s, "status.json");
                JsonElement setup = st.GetProperty("setup");
                Assert.Equal(("bench", 100, true, true), (setup.GetProperty("stage").GetString(), setup.GetProperty("pct").GetInt32(),
                    setup.GetProperty("done").GetBoolean(), setup.GetProperty("ok").GetBoolean()));
                Assert.True(st.GetProperty("ready").GetBoolean());
                Assert.True(Json(s, "installed.json").GetProperty("model_by_nitro").GetBoolean());
                Assert.Contains(Model, Tags());

                // Remove deletes the model through the still-running server, clears ready and
                // deletes installed.json.
                Assert.Equal(0, s.RunLocal("remove"));
                JsonElement rm = Json(s, "remove.json");
                Assert.True(rm.GetProperty("ok").GetBoolean());
                Assert.True(rm.GetProperty("model_removed").GetBoolean());
                Assert.DoesNotContain(Model, Tags());
                st = Json(s, "status.json");
                Assert.False(st.GetProperty("ready").GetBoolean());
                Assert.Equal("removed", st.GetProperty("setup").GetProperty("stage").GetString());
                Assert.False(File.Exists(s.Local("installed.json")));
            }
        }

        [Fact]
        public void Cancel_StopsAWaitingSetup()
        {
            using (Sandbox s = new Sandbox())
            {
                Place(s);
                using (Process setup = s.StartLocal("setup"))
                {
                    // Setup clears an old flag first, then waits about 20 s before it starts serve.
                    Thread.Sleep(3000);
                    // Three seconds in puts cancel inside that wait, and the two-minute limit
                    // fails the test if setup goes on regardless.
                    Assert.Equal(0, s.RunLocal("cancel"));
                    Assert.True(setup.WaitForExit(120000));
                }
                Assert.Equal("cancelled", Json(s, "status.json").GetProperty("setup").GetProperty("stage").GetString());
            }
        }
    }
}
