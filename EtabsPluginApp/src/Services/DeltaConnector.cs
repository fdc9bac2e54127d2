using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ETABS.Desktop.Platform;

namespace EtabsPlugin.App.Services
{
    /// <summary>
    /// اجرای ابزارهای دلتا به‌صورت پردازهٔ جدا: deltaexport.exe (بسته از ایتبس) و برنامهٔ طراحیِ
    /// محلیِ دلتا (deltadesign.exe). هر ابزار از مسیرِ تنظیمات، وگرنه از کنارِ برنامه پیدا می‌شود.
    /// </summary>
    public class DeltaConnector
    {
        private readonly string _work;
        private readonly Action<string> _say;

        /// <summary>شمارهٔ گام برای نوار پیشرفت: ۱ خروجیِ نخست، ۲ طراحی.</summary>
        public event Action<int> Phase;

        /// <summary>مدلِ آخرین بستهٔ ساخته‌شده (model/model.EDB).</summary>
        public string LastModel { get; private set; }

        public DeltaConnector(string workFolder, Action<string> say)
        {
            _work = workFolder;
            _say = say ?? (s => { });
        }

        public static string ExportExe => Find(AppSettings.Load().DeltaExportPath, "deltaexport.exe");

        public static string DesignExe => Find(AppSettings.Load().DeltaDesignPath, "deltadesign.exe");

        public static string MissingMessage =>
            "نه سرورِ دلتا تنظیم شده و نه برنامهٔ طراحیِ دلتا (deltadesign.exe) پیدا شد؛ "
            + "نشانیِ سرور یا مسیرِ برنامه را در تنظیمات بدهید.";

        /// <summary>
        /// A path set in settings is used alone, so a wrong one reads as absent; without one the
        /// tool is looked for beside the program.
        /// </summary>
        private static string Find(string set, string name)
        {
            var p = string.IsNullOrWhiteSpace(set) ? Path.Combine(AppPaths.InstallDir, name) : set;
            return File.Exists(p) ? p : null;
        }

        /// <summary>طرح در کنترل‌های بسته قبول شد؟ (summary.csv طرح: pass,1)</summary>
        public static bool Passed(string designDir)
        {
            try
            {
                var f = Path.Combine(designDir ?? "", "summary.csv");
                return File.Exists(f) && File.ReadAllLines(f).Any(l => l.Replace(" ", "") == "pass,1");
            }
            catch { return false; }
        }

        /// <summary>
        /// بسته از ایتبس در &lt;work&gt;/&lt;label&gt;، از کپیِ مدل با _pack_values.json کنارش
        /// (پوشهٔ کاربر نوشته نمی‌شود).
        /// </summary>
        public async Task<DeltaStepResult> ExportAsync(string model, IDictionary<string, object> form,
            string prior, bool apply, string label, bool fulldump, string sdRows)
        {
            // Only the first, plain export is the "preparing" step; applying a design is not.
            if (!apply && prior == null) Phase?.Invoke(1);
            var exe = ExportExe;
            if (exe == null) return new DeltaStepResult { Reason = "deltaexport.exe پیدا نشد." };
            var src = Path.Combine(_work, label + "-src");
            var dir = Path.Combine(_work, label);
            string copy;
            try
            {
                model = Path.GetFullPath(model);
                Directory.CreateDirectory(src);
                copy = Path.Combine(src, Path.GetFileName(model));
                File.Copy(model, copy, true);
                var et = Path.ChangeExtension(model, ".$et");
                if (File.Exists(et)) File.Copy(et, Path.ChangeExtension(copy, ".$et"), true);
                PackValues.Write(Path.Combine(Path.GetDirectoryName(model), "_pack_values.json"), form,
                    Path.Combine(src, "_pack_values.json"), _say);
            }
            catch (Exception ex)
            {
                return new DeltaStepResult { Reason = "کپیِ مدل ساخته نشد: " + ex.Message };
            }
            var args = new StringBuilder(Q(copy) + " " + Q(dir));
            if (prior != null) args.Append(" --changes " + Q(prior));
            if (sdRows != null) args.Append(" --seismic " + Q(sdRows));
            if (apply) args.Append(" --design");
            if (!fulldump) args.Append(" --no-fifty --no-wall25");
            var r = await RunAsync(exe, args.ToString(), dir, "خروجی از ایتبس");
            if (r.Ok) LastModel = Path.Combine(dir, "model", "model.EDB");
            return r;
        }

        /// <summary>طرحِ بهینه با برنامهٔ محلی در &lt;work&gt;/&lt;name&gt;.</summary>
        public async Task<DeltaStepResult> DesignAsync(string bundle, string prior, string name)
        {
            Phase?.Invoke(2);
            var exe = DesignExe;
            if (exe == null) return new DeltaStepResult { Reason = MissingMessage };
            var outDir = Path.Combine(_work, name);
            return await RunAsync(exe, "design " + Q(bundle) + " " + Q(outDir)
                + (prior != null ? " --prior " + Q(prior) : ""), outDir, "طراحیِ دلتا");
        }

        /// <summary>حکمِ محلی: verify-report.md در بستهٔ تأیید.</summary>
        public async Task<DeltaStepResult> VerdictAsync(string verify, string design)
        {
            var exe = DesignExe;
            if (exe == null) return new DeltaStepResult { Reason = MissingMessage };
            return await RunAsync(exe, "verdict " + Q(verify) + " " + Q(design), verify, "حکمِ دلتا");
        }

        private static string Q(string path) => "\"" + path + "\"";

        /// <summary>
        /// Runs the tool, passing its output lines to say; the shared stop flag kills it and makes
        /// a cancelled step.
        /// </summary>
        private async Task<DeltaStepResult> RunAsync(string exe, string args, string dir, string what)
        {
            var stopped = new DeltaStepResult { Cancelled = true, Reason = "متوقف شد" };
            if (PluginRunner.CancelRequested) return stopped;
            var psi = new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
            };
            try
            {
                using (var p = new Process { StartInfo = psi })
                {
                    DataReceivedEventHandler line = (s, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) _say(e.Data); };
                    p.OutputDataReceived += line;
                    p.ErrorDataReceived += line;
                    p.Start();
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();
                    while (!p.HasExited)
                    {
                        if (PluginRunner.CancelRequested)
                        {
                            try { p.Kill(); } catch { }
                            return stopped;
                        }
                        await Task.Delay(200);
                    }
                    p.WaitForExit();
                    if (p.ExitCode != 0)
                        return new DeltaStepResult { Dir = dir, Code = p.ExitCode, Reason = what + " ناموفق بود (کد " + p.ExitCode + ")." };
                    return new DeltaStepResult { Dir = dir, Code = 0 };
                }
            }
            catch (Exception ex)
            {
                return new DeltaStepResult { Reason = what + " اجرا نشد: " + ex.Message };
            }
        }
    }

    /// <summary>نتیجهٔ یک گامِ دلتا (خروجی، طراحی یا حکم).</summary>
    public class DeltaStepResult
    {
        /// <summary>پوشهٔ خروجیِ گام.</summary>
        public string Dir { get; set; }
        /// <summary>کدِ خروجِ ابزار؛ ۰ یعنی موفق.</summary>
        public int Code { get; set; }
        public string Reason { get; set; }
        public bool Cancelled { get; set; }
        public bool Ok => !Cancelled && Code == 0 && Dir != null;
    }

    /// <summary>نتیجهٔ اجرای کاملِ دلتا.</summary>
    public class DeltaRunResult
    {
        public string Bundle { get; set; }
        public string Design { get; set; }
        public string Verify { get; set; }
        public string FinalModel { get; set; }
        public DeltaVerdict Verdict { get; set; }
        public int Rounds { get; set; }
        /// <summary>علتِ شکست؛ null یعنی اجرا به پایان رسید.</summary>
        public string Reason { get; set; }
        public bool Cancelled { get; set; }
    }

    /// <summary>
    /// حکمِ تأیید: verify-report.md در بستهٔ تأیید (پیش‌بینی با ایتبس می‌خواند؟) و قبولیِ طرح
    /// در summary.csv.
    /// </summary>
    public class DeltaVerdict
    {
        /// <summary>طرح در کنترل‌های بسته قبول شد (summary.csv: pass,1).</summary>
        public bool PackPass { get; set; }
        /// <summary>حکمِ گزارش؛ null وقتی گزارشی در کار نیست (حالت غلبه، ادامهٔ کار).</summary>
        private bool? _accepted;
        /// <summary>موردهای ناهمخوانِ پیش‌بینی با ایتبس.</summary>
        private int _mismatches;
        private bool _missing;

        /// <summary>Without a report the pack pass alone decides.</summary>
        public bool Ok => PackPass && _accepted != false;

        /// <summary>A missing report is a rejection: nothing confirmed the prediction.</summary>
        public static DeltaVerdict Read(string verifyDir, string designDir)
        {
            var v = new DeltaVerdict { PackPass = DeltaConnector.Passed(designDir), _accepted = false };
            var f = Path.Combine(verifyDir ?? "", "verify-report.md");
            if (!File.Exists(f)) { v._missing = true; return v; }
            // "verdict: accepted|rejected" and "mismatches: <n>" lines; the rest is for reading.
            foreach (var l in File.ReadAllLines(f))
            {
                var kv = l.Split(new[] { ':' }, 2);
                if (kv.Length < 2) continue;
                var k = kv[0].Trim().ToLowerInvariant();
                if (k == "verdict") v._accepted = kv[1].Trim() == "accepted";
                else if (k == "mismatches" && int.TryParse(kv[1].Trim(), out int n)) v._mismatches = n;
            }
            return v;
        }

        public string Describe()
        {
            if (_missing) return "گزارشِ حکم (verify-report.md) پیدا نشد؛ طرح تأیید نشد.";
            var pack = PackPass ? "" : " طرح در کنترل‌های بسته قبول نشد؛ بررسیِ مهندس لازم است.";
            if (_accepted == null) return PackPass ? "طرح در کنترل‌های بسته قبول شد." : pack.Trim();
            return (_accepted.Value ? "حکم: قبول؛ پیش‌بینی با ایتبس می‌خواند."
                : "حکم: رد؛ " + ChainRunner.Num(_mismatches) + " مورد با ایتبس نمی‌خواند.") + pack;
        }
    }
}
