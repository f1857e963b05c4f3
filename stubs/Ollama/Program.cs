// Stand-in for Ollama (the server and ollama.exe) for BaDiscover's "-local" modes. No language
// model runs here: a model is a placeholder file, and generate answers with a JSON object that
// echoes the prompt. Only what LocalAi calls is served.
// Usage: ollama serve | ollama rm MODEL
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Js = System.Web.Script.Serialization.JavaScriptSerializer;

namespace OllamaStandIn
{
    /// <summary>
    /// Runs either as the server, which hands each HTTP request to the thread pool, or as the rm
    /// client, which sends DELETE /api/delete to that server and prints the server's error text
    /// when it fails. The held-model list in models.txt and the set of loaded models are shared by
    /// all handlers under one lock. A model must be pulled before generate or delete will find it.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// The address is fixed here, whereas real Ollama also honours OLLAMA_HOST for both serve
        /// and rm.
        /// </summary>
        private const string Base = "http://127.0.0.1:11434/";
        private static readonly Js _js = new Js();
        private static readonly object _lock = new object();
        // Models read into memory; keep_alive 0 drops one.
        private static readonly HashSet<string> _loaded = new HashSet<string>();

        /// <summary>
        /// The held models and their blobs live here, so a restarted serve still has them.
        /// </summary>
        private static string Home
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ollama"); }
        }
        private static string ModelsFile { get { return Path.Combine(Home, "models.txt"); } }

        private static string BlobOf(string model)
        {
            return Path.Combine(Home, "blobs", model.Replace('/', '_').Replace(':', '_'));
        }

        private static int Main(string[] args)
        {
            if (args.Length >= 1 && args[0] == "serve") return Serve();
            if (args.Length >= 2 && args[0] == "rm") return Remove(args[1]);
            Console.Error.WriteLine("usage: ollama serve | ollama rm MODEL");
            return 1;
        }

        private static List<string> Held()
        {
            lock (_lock)
                return File.Exists(ModelsFile)
                    ? File.ReadAllLines(ModelsFile).Where(l => l.Length > 0).ToList()
                    : new List<string>();
        }

        private static void SetHeld(string model, bool held)
        {
            lock (_lock)
            {
                List<string> names = Held();
                names.Remove(model);
                if (held) names.Add(model);
                Directory.CreateDirectory(Home);
                File.WriteAllLines(ModelsFile, names.ToArray());
            }
        }

        // ------------------------------------------------------------------
        // ollama rm
        // ------------------------------------------------------------------
        private static int Remove(string model)
        {
            Dictionary<string, object> body = new Dictionary<string, object>();
            body["model"] = model;
            byte[] bytes = new UTF8Encoding(false).GetBytes(_js.Serialize(body));
            try
            {
                HttpWebRequest r = (HttpWebRequest)WebRequest.Create(Base + "api/delete");
                r.Method = "DELETE";
                r.ContentType = "application/json";
                r.Proxy = null;
                r.ContentLength = bytes.Length;
                using (Stream s = r.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
                using (r.GetResponse()) { }
                Console.WriteLine("deleted '" + model + "'");
                return 0;
            }
            catch (WebException we)
            {
                string why = we.Message;
                if (we.Response != null)
                    using (StreamReader sr = new StreamReader(we.Response.GetResponseStream(), Encoding.UTF8))
                        why = Str(_js.DeserializeObject(sr.ReadToEnd()) as Dictionary<string, object>, "error");
                Console.Error.WriteLine("Error: " + why);
                return 1;
            }
        }

        // ------------------------------------------------------------------
        // ollama serve
        // ------------------------------------------------------------------
        private static int Serve()
        {
            HttpListener l = new HttpListener();
            l.Prefixes.Add(Base);
            try { l.Start(); }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Error: listen " + Base + ": " + ex.Message);
                return 1;
            }
            while (true)
            {
                HttpListenerContext c = l.GetContext();
                ThreadPool.QueueUserWorkItem(delegate { Handle(c); });
            }
        }

        private static void Handle(HttpListenerContext c)
        {
            try
            {
                Dictionary<string, object> req = new Dictionary<string, object>();
                if (c.Request.HasEntityBody)
                    using (StreamReader sr = new StreamReader(c.Request.InputStream, Encoding.UTF8))
                        req = _js.DeserializeObject(sr.ReadToEnd()) as Dictionary<string, object>
                            ?? new Dictionary<string, object>();
                string route = c.Request.HttpMethod + " " + c.Request.Url.AbsolutePath;
                // The version string is fixed, whereas real Ollama reports its own release.
                if (route == "GET /api/version") Reply(c, 200, Obj("version", "0.0.0-standin"));
                else if (route == "GET /api/tags")
                    Reply(c, 200, Obj("models", Held().Select(n => Obj("name", n)).ToList()));
                else if (route == "POST /api/pull") Pull(c, req);
                else if (route == "POST /api/generate") Generate(c, req);
                else if (route == "DELETE /api/delete")
                {
                    string model = Str(req, "model");
                    if (!Held().Contains(model))
                    {
                        Reply(c, 404, Obj("error", "model '" + model + "' not found"));
                        return;
                    }
                    SetHeld(model, false);
                    lock (_lock) _loaded.Remove(model);
                    try { File.Delete(BlobOf(model)); } catch { }
                    Reply(c, 200, null);
                }
                else Reply(c, 404, Obj("error", "not found"));
            }
            catch (Exception ex)
            {
                try { Reply(c, 500, Obj("error", ex.Message)); } catch { }
            }
        }

        private static void Pull(HttpListenerContext c, Dictionary<string, object> req)
        {
            // Only name is read here, whereas real Ollama also accepts model.
            string model = Str(req, "name");
            if (model == "")
            {
                Reply(c, 400, Obj("error", "pull model manifest: name is empty"));
                return;
            }
            bool stream = Streams(req);
            c.Response.SendChunked = true;
            c.Response.ContentType = "application/x-ndjson";
            using (StreamWriter w = new StreamWriter(c.Response.OutputStream, new UTF8Encoding(false)))
            {
                if (stream) Line(w, Obj("status", "pulling manifest"));
                // The placeholder blob is written in steps, so a pull lasts a second or two and
                // reports its progress as it goes.
                const int steps = 10, step = 64 * 1024;
                string blob = BlobOf(model);
                Directory.CreateDirectory(Path.GetDirectoryName(blob));
                byte[] chunk = Encoding.ASCII.GetBytes(new string('0', step));
                using (FileStream fs = new FileStream(blob, FileMode.Create, FileAccess.Write))
                {
                    for (int i = 1; i <= steps; i++)
                    {
                        fs.Write(chunk, 0, chunk.Length);
                        Thread.Sleep(150);
                        Dictionary<string, object> p = Obj("status", "pulling " + model);
                        p["total"] = (long)steps * step;
                        p["completed"] = (long)i * step;
                        if (stream) Line(w, p);
                    }
                }
                SetHeld(model, true);
                Line(w, Obj("status", "success"));
            }
        }

        private static void Generate(HttpListenerContext c, Dictionary<string, object> req)
        {
            string model = Str(req, "model");
            if (!Held().Contains(model))
            {
                Reply(c, 404, Obj("error", "model '" + model + "' not found, try pulling it first"));
                return;
            }
            Stopwatch load = Stopwatch.StartNew();
            bool wasLoaded;
            // A model stays loaded until a keep_alive 0 request or a delete. Real Ollama also
            // unloads once keep_alive expires, which is five minutes by default.
            lock (_lock) wasLoaded = !_loaded.Add(model);
            // Loading reads the model's blob, as a real load reads its weights.
            if (!wasLoaded) File.ReadAllBytes(BlobOf(model));
            long loadNs = wasLoaded ? 0 : load.Elapsed.Ticks * 100;

            string prompt = Str(req, "prompt");
            if (prompt == "")
            {
                if (Str(req, "keep_alive") == "0") lock (_lock) _loaded.Remove(model);
                Dictionary<string, object> r = Obj("model", model);
                r["response"] = "";
                r["done"] = true;
                Reply(c, 200, r);
                return;
            }

            // The answer is a JSON object that echoes the prompt, split into tokens at spaces and
            // cut to num_predict tokens, as a model stops at its limit.
            Stopwatch eval = Stopwatch.StartNew();
            string text = _js.Serialize(Obj("answer", prompt));
            List<string> tokens = text.Split(' ').Select((t, i) => i == 0 ? t : " " + t).ToList();
            int max = (int)Num(Sub(req, "options"), "num_predict");
            if (max > 0 && tokens.Count > max) tokens = tokens.Take(max).ToList();
            bool stream = Streams(req);
            c.Response.ContentType = "application/x-ndjson";
            c.Response.SendChunked = true;
            using (StreamWriter w = new StreamWriter(c.Response.OutputStream, new UTF8Encoding(false)))
            {
                if (stream)
                    foreach (string t in tokens)
                    {
                        Dictionary<string, object> p = Obj("model", model);
                        p["response"] = t;
                        p["done"] = false;
                        Line(w, p);
                    }
                Dictionary<string, object> d = Obj("model", model);
                d["response"] = stream ? "" : string.Concat(tokens);
                d["done"] = true;
                d["eval_count"] = tokens.Count;
                d["eval_duration"] = Math.Max(1, eval.Elapsed.Ticks * 100);
                // Counts the space-separated words of system and prompt, not tokens as real Ollama
                // does.
                d["prompt_eval_count"] = (Str(req, "system") + " " + prompt)
                    .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length;
                d["load_duration"] = loadNs;
                Line(w, d);
            }
        }

        // ------------------------------------------------------------------
        // JSON helpers
        // ------------------------------------------------------------------
        private static Dictionary<string, object> Obj(string key, object value)
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            d[key] = value;
            return d;
        }

        private static string Str(Dictionary<string, object> d, string k)
        {
            object v;
            return d != null && d.TryGetValue(k, out v) && v != null ? Convert.ToString(v) : "";
        }

        private static double Num(Dictionary<string, object> d, string k)
        {
            double r;
            return double.TryParse(Str(d, k), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out r) ? r : 0;
        }

        /// <summary>
        /// Ollama streams unless the request says "stream": false.
        /// </summary>
        private static bool Streams(Dictionary<string, object> req)
        {
            return !req.ContainsKey("stream") || true.Equals(req["stream"]);
        }

        private static Dictionary<string, object> Sub(Dictionary<string, object> d, string k)
        {
            object v;
            return d != null && d.TryGetValue(k, out v) ? v as Dictionary<string, object> : null;
        }

        private static void Line(StreamWriter w, Dictionary<string, object> d)
        {
            w.Write(_js.Serialize(d) + "\n");
            w.Flush();
        }

        private static void Reply(HttpListenerContext c, int status, Dictionary<string, object> d)
        {
            c.Response.StatusCode = status;
            c.Response.ContentType = "application/json; charset=utf-8";
            byte[] b = new UTF8Encoding(false).GetBytes(d == null ? "" : _js.Serialize(d));
            c.Response.ContentLength64 = b.Length;
            c.Response.OutputStream.Write(b, 0, b.Length);
            c.Response.Close();
        }
    }
}
