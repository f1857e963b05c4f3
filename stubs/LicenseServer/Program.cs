// Stand-in for the licence server that "-beat" posts to. It prints the body of each request and
// always refuses: HTTP 403 with {"ok":false,"reason":"trial_refused"}.
// Usage: LicenseServer.exe http://127.0.0.1:PORT/
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Js = System.Web.Script.Serialization.JavaScriptSerializer;

namespace LicenseServer
{
    /// <summary>
    /// Serializes the refusal once as BOM-less UTF-8, then handles requests one at a time forever,
    /// printing each body before replying; no argument exits with 2.
    /// </summary>
    internal static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: LicenseServer.exe http://127.0.0.1:PORT/");
                return 2;
            }
            Dictionary<string, object> refusal = new Dictionary<string, object>();
            refusal["ok"] = false;
            refusal["reason"] = "trial_refused";
            byte[] reply = new UTF8Encoding(false).GetBytes(new Js().Serialize(refusal));

            HttpListener l = new HttpListener();
            l.Prefixes.Add(args[0]);
            l.Start();
            Console.WriteLine("listening " + args[0]);
            while (true)
            {
                HttpListenerContext c = l.GetContext();
                using (StreamReader sr = new StreamReader(c.Request.InputStream, Encoding.UTF8))
                    Console.WriteLine(sr.ReadToEnd());
                c.Response.StatusCode = 403;
                c.Response.ContentType = "application/json; charset=utf-8";
                c.Response.ContentLength64 = reply.Length;
                c.Response.OutputStream.Write(reply, 0, reply.Length);
                c.Response.Close();
            }
        }
    }
}
