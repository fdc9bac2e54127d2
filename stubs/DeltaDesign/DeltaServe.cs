// Stand-in for the Delta server: `deltadesign serve <port>` on 127.0.0.1, plain JSON over HTTP, running the same
// design and verdict (DeltaDesign.cs) on uploaded bundles; jobs live in memory, their files in a temp folder.
//   POST /delta/jobs                 body: the bundle zip; header X-Delta-Job: {"kind","installId","modelName",
//                                    "steelPriceKg","concretePriceM3",...} → {"id"}
//                                    kind "verdict": the zip holds verify/ and design/
//   GET  /delta/jobs/{id}            → {"id","status":"queued|running|done|failed","error","pass","seconds","kind","modelName"}
//   GET  /delta/jobs/{id}/files/{f}  f: changes, seismic, report, predicted, summary, verdict, log; 404 when absent
//   POST /delta/jobs/{id}/ack        the results are no longer needed: their files are dropped
//   GET  /delta/pending?install=ID   that install's design jobs not yet acknowledged
// An unknown job is 404.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

public static partial class DeltaDesign
{
    class Job
    {
        public string Id, Status = "queued", Error, Kind, ModelName, Install, Dir; public bool? Pass; public double Seconds, Steel, Concrete; public bool Acked;
        public JObject Json()
        {
            return new JObject { ["id"] = Id, ["status"] = Status, ["error"] = Error, ["pass"] = Pass, ["seconds"] = Seconds, ["kind"] = Kind, ["modelName"] = ModelName };
        }
    }

    static readonly Dictionary<string, Job> Jobs = new Dictionary<string, Job>();
    static readonly Dictionary<string, string> Files = new Dictionary<string, string> { ["changes"] = "changes.csv", ["seismic"] = "seismic.csv",
        ["report"] = "report.html", ["predicted"] = "predicted.csv", ["summary"] = "summary.csv", ["verdict"] = "verify-report.md", ["log"] = "log.txt" };

    static int Serve(int port)
    {
        string root = Path.Combine(Path.GetTempPath(), "deltadesign-" + Guid.NewGuid().ToString("N"));
        var http = new HttpListener();
        http.Prefixes.Add("http://127.0.0.1:" + port + "/");
        http.Start();
        Console.WriteLine("Delta server stand-in on http://127.0.0.1:" + port + "/, jobs in " + root);
        while (true)
        {
            var ctx = http.GetContext();
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try { Handle(ctx, root); }
                catch (Exception ex) { Console.WriteLine(ex.Message); try { ctx.Response.Abort(); } catch { } }
            });
        }
    }

    static void Reply(HttpListenerContext ctx, int code, JToken body)
    {
        var bytes = Encoding.UTF8.GetBytes(body.ToString());
        ctx.Response.StatusCode = code;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        ctx.Response.Close();
    }

    static void Handle(HttpListenerContext ctx, string root)
    {
        var req = ctx.Request;
        string[] p = req.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
        Job job = null;
        if (p.Length >= 3 && p[0] == "delta" && p[1] == "jobs") lock (Jobs) Jobs.TryGetValue(p[2], out job);
        if (req.HttpMethod == "POST" && p.Length == 2 && p[0] == "delta" && p[1] == "jobs")
        {
            var meta = JObject.Parse(req.Headers["X-Delta-Job"] ?? "{}");
            job = new Job { Id = "job-" + Guid.NewGuid().ToString("N").Substring(0, 8), Kind = (string)meta["kind"] ?? "optimize", ModelName = (string)meta["modelName"],
                Install = (string)meta["installId"], Steel = (double?)meta["steelPriceKg"] ?? 0, Concrete = (double?)meta["concretePriceM3"] ?? 0 };
            job.Dir = Path.Combine(root, job.Id);
            Directory.CreateDirectory(job.Dir);
            using (var f = File.Create(Path.Combine(job.Dir, "in.zip"))) req.InputStream.CopyTo(f);
            lock (Jobs) Jobs[job.Id] = job;
            ThreadPool.QueueUserWorkItem(_ => Run(job));
            Reply(ctx, 200, new JObject { ["id"] = job.Id });
        }
        else if (req.HttpMethod == "GET" && p.Length == 2 && p[0] == "delta" && p[1] == "pending")
        {
            lock (Jobs)
                Reply(ctx, 200, new JArray(Jobs.Values.Where(j => !j.Acked && j.Kind != "verdict" && j.Install == req.QueryString["install"]).Select(j => j.Json())));
        }
        else if (job == null) Reply(ctx, 404, new JObject { ["error"] = "no such job" });
        else if (req.HttpMethod == "GET" && p.Length == 3) lock (Jobs) Reply(ctx, 200, job.Json());
        else if (req.HttpMethod == "GET" && p.Length == 5 && p[3] == "files")
        {
            string file = Files.TryGetValue(p[4], out var name) ? Path.Combine(job.Dir, "out", name) : "";
            if (!File.Exists(file)) { Reply(ctx, 404, new JObject { ["error"] = "no such file" }); return; }
            var bytes = File.ReadAllBytes(file);
            ctx.Response.ContentType = "application/octet-stream";
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
        else if (req.HttpMethod == "POST" && p.Length == 4 && p[3] == "ack")
        {
            lock (Jobs) job.Acked = true;
            if (Directory.Exists(Path.Combine(job.Dir, "out"))) Directory.Delete(Path.Combine(job.Dir, "out"), true);
            Reply(ctx, 200, new JObject());
        }
        else Reply(ctx, 404, new JObject { ["error"] = "unknown request" });
    }

    static void Run(Job job)
    {
        lock (Jobs) job.Status = "running";
        var sw = Stopwatch.StartNew();
        string inDir = Path.Combine(job.Dir, "in"), outDir = Path.Combine(job.Dir, "out");
        Directory.CreateDirectory(outDir);
        int rc;
        using (var log = new StreamWriter(Path.Combine(outDir, "log.txt")))
        {
            try
            {
                ZipFile.ExtractToDirectory(Path.Combine(job.Dir, "in.zip"), inDir);
                if (job.Kind == "verdict")
                {
                    rc = Verdict(Path.Combine(inDir, "verify"), Path.Combine(inDir, "design"), log);
                    if (rc == 0) File.Copy(Path.Combine(inDir, "verify", "verify-report.md"), Path.Combine(outDir, "verify-report.md"));
                }
                else
                {
                    string prior = Path.Combine(inDir, "prior.csv");
                    rc = Design(inDir, outDir, File.Exists(prior) ? prior : null, job.Kind, job.Steel, job.Concrete, log);
                }
            }
            catch (Exception ex) { log.WriteLine(ex.ToString()); rc = 1; }
        }
        bool? pass = job.Kind == "verdict" || rc != 0 ? (bool?)null : File.ReadAllLines(Path.Combine(outDir, "summary.csv")).Contains("pass,1");
        lock (Jobs)
        {
            job.Seconds = sw.Elapsed.TotalSeconds;
            job.Pass = pass;
            job.Error = rc == 0 ? null : "پردازش روی سرور ناموفق بود (کد " + rc + ").";
            job.Status = rc == 0 ? "done" : "failed";
        }
    }
}
