using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EtabsPlugin.App.Services
{
    /// <summary>
    /// سرورِ دلتا: JSON ساده روی HTTP به نشانیِ EpServer.
    ///   POST jobs (بدنه: zip بسته، سرآیندِ X-Delta-Job: مشخصاتِ کار) → {"id"}
    ///   GET jobs/{id} → وضعیت؛ GET jobs/{id}/files/{name} → فایل؛ POST jobs/{id}/ack
    ///   GET pending?install={id} → کارهای تأییدنشدهٔ این نصب
    /// </summary>
    public static class DeltaServerClient
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };

        /// <summary>فاصلهٔ پرسشِ وضعیت (میلی‌ثانیه).</summary>
        private const int PollMs = 1000;

        public static bool Configured => !string.IsNullOrWhiteSpace(EpServer.BaseUrl);

        private static string Url(string path) => EpServer.BaseUrl + "/delta/" + path;

        public static void ZipForUpload(string bundle, string zip)
        {
            if (File.Exists(zip)) File.Delete(zip);
            ZipFile.CreateFromDirectory(bundle, zip, CompressionLevel.Optimal, false);
        }

        /// <returns>شناسهٔ کار در سرور.</returns>
        public static async Task<string> SubmitAsync(string zip, string kind, string installId, string licenseKey,
            string deviceId, string siteId, string modelName, double steelPriceKg, double concretePriceM3)
        {
            var meta = new JObject
            {
                ["kind"] = kind, ["installId"] = installId, ["licenseKey"] = licenseKey, ["deviceId"] = deviceId,
                ["siteId"] = siteId, ["modelName"] = modelName, ["steelPriceKg"] = steelPriceKg, ["concretePriceM3"] = concretePriceM3,
            };
            using (var body = new StreamContent(File.OpenRead(zip)))
            using (var req = new HttpRequestMessage(HttpMethod.Post, Url("jobs")) { Content = body })
            {
                body.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
                // Header values are ASCII, so the model's (Persian) name travels escaped.
                req.Headers.Add("X-Delta-Job", JsonConvert.SerializeObject(meta,
                    new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeNonAscii }));
                using (var r = await Http.SendAsync(req))
                {
                    var text = await r.Content.ReadAsStringAsync();
                    if (!r.IsSuccessStatusCode) throw new HttpRequestException((int)r.StatusCode + " " + text);
                    return JObject.Parse(text).Value<string>("id");
                }
            }
        }

        /// <summary>A job the server does not know comes back as status "missing".</summary>
        public static async Task<DeltaJobStatus> StatusAsync(string id)
        {
            using (var r = await Http.GetAsync(Url("jobs/" + Uri.EscapeDataString(id))))
            {
                if (r.StatusCode == HttpStatusCode.NotFound)
                    return new DeltaJobStatus { Id = id, Status = "missing", Error = "کار روی سرور پیدا نشد." };
                r.EnsureSuccessStatusCode();
                return JsonConvert.DeserializeObject<DeltaJobStatus>(await r.Content.ReadAsStringAsync());
            }
        }

        /// <summary>
        /// تا پایانِ کار (هر وضعیتی جز queued و running) وضعیت را می‌پرسد و هر تغییرش را با «سرور:» می‌گوید.
        /// </summary>
        public static async Task<DeltaJobStatus> WaitAsync(string id, Action<string> say, Func<bool> cancel, int timeoutMinutes)
        {
            var end = DateTime.UtcNow.AddMinutes(timeoutMinutes);
            string last = null;
            while (true)
            {
                if (cancel != null && cancel()) throw new OperationCanceledException();
                var st = await StatusAsync(id);
                if (st.Status != last)
                {
                    last = st.Status;
                    say?.Invoke("سرور: " + (st.Status == "queued" ? "کار در صفِ سرور است…"
                        : st.Status == "running" ? "در حال بهینه\u200Cسازی روی سرور…"
                        : st.Status == "done" ? "پردازش روی سرور تمام شد." : "پردازش روی سرور ناموفق بود."));
                }
                if (st.Status != "queued" && st.Status != "running") return st;
                if (DateTime.UtcNow > end)
                    throw new TimeoutException("سرور پس از " + ChainRunner.Num(timeoutMinutes) + " دقیقه پاسخ نداد.");
                await Task.Delay(PollMs);
            }
        }

        /// <returns>false وقتی سرور چنین فایلی ندارد یا دریافت نشد.</returns>
        public static async Task<bool> DownloadAsync(string id, string name, string path)
        {
            try
            {
                using (var r = await Http.GetAsync(Url("jobs/" + Uri.EscapeDataString(id) + "/files/" + name)))
                {
                    if (!r.IsSuccessStatusCode) return false;
                    File.WriteAllBytes(path, await r.Content.ReadAsByteArrayAsync());
                    return true;
                }
            }
            catch { return false; }
        }

        /// <summary>A failed acknowledgement is left: the server drops the job on its own later.</summary>
        public static async Task AckAsync(string id)
        {
            try { (await Http.PostAsync(Url("jobs/" + Uri.EscapeDataString(id) + "/ack"), new StringContent(""))).Dispose(); }
            catch (Exception ex) { AppLog.Write("delta ack " + id + ": " + ex.Message); }
        }

        /// <summary>کارهای تأییدنشدهٔ این نصب؛ بی‌ارتباط با سرور فهرستِ خالی.</summary>
        public static async Task<List<DeltaJobStatus>> PendingAsync(string installId)
        {
            try
            {
                var text = await Http.GetStringAsync(Url("pending?install=" + Uri.EscapeDataString(installId ?? "")));
                return JsonConvert.DeserializeObject<List<DeltaJobStatus>>(text) ?? new List<DeltaJobStatus>();
            }
            catch { return new List<DeltaJobStatus>(); }
        }
    }

    /// <summary>وضعیتِ یک کار در سرورِ دلتا: queued، running، done، failed یا missing.</summary>
    public class DeltaJobStatus
    {
        public string Id { get; set; }
        public string Status { get; set; }
        public string Error { get; set; }
        public bool? Pass { get; set; }
        public double Seconds { get; set; }
        public string Kind { get; set; }
        public string ModelName { get; set; }
    }

    /// <summary>کاری که فرستاده شده و هنوز تأیید نشده است.</summary>
    public class DeltaPendingJob
    {
        public string JobId { get; set; }
        public string ModelPath { get; set; }
        public string WorkDir { get; set; }
        public string Kind { get; set; }
        public string CreatedUtc { get; set; }
    }

    /// <summary>
    /// کارهای تأییدنشده در delta-pending.json زیر پوشهٔ داده، تا اجرای قطع‌شده ادامه یابد.
    /// </summary>
    public static class DeltaPendingStore
    {
        private static readonly object Gate = new object();

        private static string FilePath => Path.Combine(AppPaths.Data, "delta-pending.json");

        public static List<DeltaPendingJob> Load()
        {
            try
            {
                if (File.Exists(FilePath))
                    return JsonConvert.DeserializeObject<List<DeltaPendingJob>>(File.ReadAllText(FilePath)) ?? new List<DeltaPendingJob>();
            }
            catch (Exception ex) { AppLog.Write("delta pending: " + ex.Message); }
            return new List<DeltaPendingJob>();
        }

        public static void Add(DeltaPendingJob job)
        {
            lock (Gate)
            {
                var list = Load();
                list.RemoveAll(j => string.Equals(j.JobId, job.JobId, StringComparison.OrdinalIgnoreCase));
                list.Add(job);
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(list, Formatting.Indented));
            }
        }

        public static void Remove(string jobId)
        {
            lock (Gate)
            {
                var list = Load();
                if (list.RemoveAll(j => string.Equals(j.JobId, jobId, StringComparison.OrdinalIgnoreCase)) > 0)
                    File.WriteAllText(FilePath, JsonConvert.SerializeObject(list, Formatting.Indented));
            }
        }
    }

    /// <summary>شناسهٔ پایدارِ این رایانه و کاربر (درهم‌سازیِ نام‌ها، نه خودِ نام‌ها).</summary>
    public static class DeviceId
    {
        public static string Value
        {
            get
            {
                using (var sha = SHA256.Create())
                {
                    var h = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.UserName));
                    return BitConverter.ToString(h, 0, 8).Replace("-", "").ToLowerInvariant();
                }
            }
        }
    }
}
