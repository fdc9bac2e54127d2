using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Windows;
using ETABS.Core.Services;
using ETABS.Desktop.Platform;

namespace EtabsPlugin.App.Services
{
    /// <summary>
    /// میانجیِ افزونهٔ دلتا با ایتبس.
    ///
    /// حلقه (حد بالای ۳ اصلاحِ حکم‌رد):
    ///   ۱. خروجی از ایتبس            → بستهٔ ورودی
    ///   ۲. طرحِ بهینه                → سرور دلتا یا exe محلی
    ///   ۳. اعمالِ طرح روی کپیِ مدل   → خروجیِ تأیید از ایتبس
    ///   ۴. مقایسهٔ پیش‌بینی با واقعیت→ حکم در verify-report.md
    /// </summary>
    public class DeltaVerify
    {
        public const int MaxRounds = 3;

        private readonly DeltaConnector _c;
        private readonly Action<string> _say;
        private readonly string _work;

        /// <summary>
        /// اگر مدل جدول دیوار (PIER) داشته باشد صدا زده می‌شود تا کاربر در ایتبسِ باز شده
        /// روی مدلِ کپی، طراحیِ دیوار را انجام دهد و ذخیره کند.
        /// اگر مقدار false برگرداند حلقه متوقف می‌شود.
        /// </summary>
        public Func<string, bool> WallDesign;

        public double SteelPriceKg;
        public double ConcretePriceM3;

        /// <summary>مسیرِ مدلِ جاری (نامش همراه کار به سرور می‌رود).</summary>
        private string _currentModel;

        /// <summary>PID ایتبسی که برای طراحیِ دیوار باز شده است.</summary>
        private int _etabsPid;
        /// <summary>پوشهٔ بستهٔ آماده برای استفادهٔ چندباره بدون خروجیِ تازه از ایتبس.</summary>
        public string CachedBundle;

        /// <summary>مسیر پوشهٔ بستهٔ آخرین اجرا.</summary>
        public string LastBundleDir;

        /// <summary>شناسهٔ آخرین کار در سرور، تا بتوان پس از قطعِ برنامه دوباره دریافت کرد.</summary>
        public string LastJobId;

        /// <summary>شمارهٔ گام برای نوار پیشرفت.</summary>
        public event Action<int> Phase;

        /// <summary>رویدادی که با شناسهٔ کار همان دم ساخت صدا زده می‌شود، تا پانل پسِ قطعِ ارتباط ادامه دهد.</summary>
        public event Action<string> JobIdReady;

        /// <summary>حالتِ طراحیِ دلتا (optimize یا dominance).</summary>
        public string Mode = "optimize";

        public DeltaVerify(string workFolder, Action<string> say)
        {
            _work = workFolder;
            // A null callback becomes a no-op so every _say call can skip null checks.
            _say = say ?? (s => { });
            _c = new DeltaConnector(workFolder, _say);
            _c.Phase += i => Raise(i);
        }

        public static string MissingMessage => DeltaConnector.MissingMessage;

        /// <summary>
        /// اجرای کاملِ حلقه.
        /// </summary>
        public async Task<DeltaRunResult> RunAsync(string model,
            IDictionary<string, object> form)
        {
            // The export tool is needed in every mode. The design step needs either the server or
            // the local design exe.
            if (DeltaConnector.ExportExe == null)
            {
                return Fail("deltaexport.exe (خروجی\u200Cگیرِ دلتا) "
                    + "پیدا نشد؛ برای ساختِ بسته لازم است. مسیرش را در تنظیمات بدهید.");
            }
            if (!DeltaServerClient.Configured && DeltaConnector.DesignExe == null)
            {
                return Fail(DeltaConnector.MissingMessage);
            }
            _currentModel = model;
            var res = new DeltaRunResult();

            // ١. بستهٔ ورودی — از بستهٔ آماده اگر باشد، وگرنه خروجیِ تازه از ایتبس
            string bundleDir;
            // A cached bundle is reused only when its manifest.json exists; otherwise ETABS
            // exports a fresh one.
            if (!string.IsNullOrWhiteSpace(CachedBundle)
                && File.Exists(Path.Combine(CachedBundle, "manifest.json")))
            {
                bundleDir = CachedBundle;
                _say("دلتا: استفادهٔ مجدد از بستهٔ آماده "
                    + "(نیاز به بازکردن مجدد ایتبس نیست).");
            }
            else
            {
                var b = await _c.ExportAsync(model, form, prior: null, apply: false,
                    label: "bundle", fulldump: false, sdRows: null);
                if (b.Cancelled) return Stopped(res);
                if (!b.Ok) return Fail(b);
                bundleDir = b.Dir;
            }
            LastBundleDir = bundleDir;
            res.Bundle = bundleDir;

            // ٢. طرحِ بهینه
            var design = await DesignStepAsync(bundleDir, prior: null, name: "design1");
            if (design.Cancelled) return Stopped(res);
            if (!design.Ok) return Fail(design);
            res.Design = design.Dir;

            var prior = Path.Combine(design.Dir, "changes.csv");
            if (!File.Exists(prior)) return Fail("دلتا تغییرها را ننوشت (changes.csv نیست).");

            // Dominance mode applies the first design once with apply false and skips the verdict
            // loop; its verdict only records whether the design pack passed.
            if (string.Equals(Mode, "dominance", StringComparison.OrdinalIgnoreCase))
            {
                res.Rounds = 1;
                Raise(3);
                var ad = await _c.ExportAsync(model, form, prior: prior, apply: false,
                    label: "apply-dom", fulldump: true, sdRows: null);
                if (ad.Cancelled) return Stopped(res);
                if (!ad.Ok) return Fail(ad);
                res.Verify = ad.Dir;
                var admodel = Path.Combine(ad.Dir, "model", "model.EDB");
                if (File.Exists(admodel)) res.FinalModel = admodel;
                res.Verdict = new DeltaVerdict
                {
                    PackPass = DeltaConnector.Passed(design.Dir)
                };
                // Acknowledging the job and dropping its pending entry keeps it from being offered
                // for resume again.
                if (!string.IsNullOrWhiteSpace(LastJobId))
                {
                    // طرح دریافت شد و مدل نوشته شد؛ سرور دیگر لازم ندارد.
                    await DeltaServerClient.AckAsync(LastJobId);
                    DeltaPendingStore.Remove(LastJobId);
                }
                return res;
            }

            // ٣. تأیید: اعمالِ طرح در ایتبس و مقایسهٔ حکم؛ در صورتِ رد، بازطراحی
            for (int round = 1; round <= MaxRounds; round++)
            {
                res.Rounds = round;
                Raise(3); // در حال تحلیلِ طرحِ پیشنهادی در ایتبس

                // This is read from the current design folder, which changes after each redesign.
                var seismic = Path.Combine(design.Dir, "seismic.csv");
                var verify = await _c.ExportAsync(model, form, prior: prior, apply: true,
                    label: "verify" + round, fulldump: true,
                    sdRows: File.Exists(seismic) ? seismic : null);
                if (verify.Cancelled) return Stopped(res);
                if (!verify.Ok) return Fail(verify);
                res.Verify = verify.Dir;

                // مدل دیوار دارد: طراحیِ دیوار با ایتبس است
                if (HasWalls(verify.Dir) && WallDesign != null)
                {
                    Raise(4); // طراحی دیوارهای برشی در ایتبس
                    _say("دلتا: طراحیِ دیوار در ایتبس لازم است (API ندارد).");
                    // An existing changes.csv in the verify folder is kept; the current prior is
                    // copied in only when none is there.
                    var changesCopy = Path.Combine(verify.Dir, "changes.csv");
                    if (!File.Exists(changesCopy))
                    {
                        File.Copy(prior, changesCopy);
                    }

                    // ایتبس خودکار روی نسخهٔ کپیِ مدل باز می‌شود؛ طراحی و ذخیره با کاربر است.
                    var opened = OpenEtabs(_c.LastModel);
                    _say(opened
                        ? "دلتا: ایتبس روی مدلِ کپی باز شد. طراحیِ دیوار را اجرا کنید، Ctrl+S بزنید و ایتبس را ببندید، بعد «اتمام طراحی دیوار»."
                        : "دلتا: باز کردنِ ایتبس ممکن نشد؛ طراحیِ دیوار انجام نمی\u200Cشود.")
                        ;
                    // If ETABS could not be opened, the wall step is skipped and the round goes on
                    // with the first verify export; only a false from the callback stops the run.
                    if (opened && !WallDesign(_c.LastModel))
                    {
                        _say("دلتا: اجرا متوقف شد؛ ایتبسِ بازِ مدلِ کپی را خودتان ببندید.");
                        return Stopped(res);
                    }
                    if (opened)
                    {
                        // پس از طراحی، ایتبس بسته و خروجیِ تازه از مدلِ کپی گرفته می‌شود.
                        CloseEtabs(_c.LastModel);
                        // The copy already carries the design, so no prior is passed. If this
                        // export fails, res.Verify keeps the pre-wall export and the verdict below
                        // is judged on that.
                        var v2 = await _c.ExportAsync(
                            _c.LastModel, form, prior: null, apply: true,
                            label: "verify-walls" + round, fulldump: true, sdRows: null);
                        if (v2.Ok)
                        {
                            res.Verify = v2.Dir;
                        }
                        else
                        {
                            _say("دلتا: خروجیِ پس از طراحیِ دیوار گرفته نشد: "
                                + v2.Reason);
                        }
                    }
                }

                Raise(5); // مقایسهٔ پیش‌بینی با خواسته‌های ایتبس
                // A failed verdict step is only reported; DeltaVerdict.Read still runs on whatever
                // the verify folder holds.
                var verdictStep = await VerdictStepAsync(res.Verify, design.Dir);
                if (verdictStep.Cancelled) return Stopped(res);
                if (!verdictStep.Ok)
                {
                    _say("دلتا: حکمِ ایتبس ساخته نشد (اطلاعاتی): " + verdictStep.Reason);
                }

                res.Verdict = DeltaVerdict.Read(res.Verify, design.Dir);

                // مدلِ نهایی: همان کپیِ کاری با طرحِ بهینه
                var fm = Path.Combine(res.Verify ?? "", "model", "model.EDB");
                if (File.Exists(fm)) res.FinalModel = fm;

                _say("دلتا: " + res.Verdict.Describe());
                if (res.Verdict.Ok) return res;
                // After the last round a rejected verdict ends the loop with no further redesign;
                // the result comes back with a Verdict that is not Ok and no Reason, not as a
                // failure.
                if (round == MaxRounds) break;

                // حکم رد شد: دور بعدی با طرحِ قبل به‌عنوان پایه
                Raise(2); // بازطراحی
                _say($"دلتا: حکم رد داد؛ دورِ {round + 1} اصلاح…");
                // Each redesign starts from the same input bundle, using the rejected round's
                // changes as its base. Design and prior are then replaced, so the next round
                // applies the new changes.
                var next = await DesignStepAsync(bundleDir, prior: prior, name: "design" + (round + 1));
                if (next.Cancelled) return Stopped(res);
                if (!next.Ok) return Fail(next);
                design = next;
                res.Design = next.Dir;
                prior = Path.Combine(next.Dir, "changes.csv");
                if (!File.Exists(prior))
                    return Fail("دلتا در دورِ بعد تغییرها را ننوشت.");
            }
            return res;
        }

        /// <summary>یک گامِ طرحِ بهینه: اگر سرور تنظیم شده باشد روی سرور، وگرنه محلی.</summary>
        private async Task<DeltaStepResult> DesignStepAsync(string bundle, string prior, string name)
        {
            if (!DeltaServerClient.Configured)
                return await _c.DesignAsync(bundle, prior, name);

            var outDir = Path.Combine(_work, name);
            // The output folder is emptied for each step so files from an earlier run with the
            // same name never mix in; a failed delete is ignored.
            try { if (Directory.Exists(outDir)) Directory.Delete(outDir, true); } catch { }
            Directory.CreateDirectory(outDir);

            var zip = Path.Combine(_work, name + "-send.zip");
            // The previous design goes into the bundle itself as prior.csv, overwriting any older
            // one, so it travels in the upload; a step without one removes an older one.
            if (!string.IsNullOrWhiteSpace(prior) && File.Exists(prior))
                File.Copy(prior, Path.Combine(bundle, "prior.csv"), true);
            else File.Delete(Path.Combine(bundle, "prior.csv"));
            DeltaServerClient.ZipForUpload(bundle, zip);

            var lic = AppServices.CurrentLicense;
            Raise(2); // طراحی طرح بهینه
            // Size is shown in whole megabytes by integer division, so a 5,000,000-byte zip shows
            // as 4 MB.
            _say("دلتا: فرستادنِ بسته به سرور (" + new FileInfo(zip).Length / 1048576 + " MB)…");
            string id;
            try
            {
                id = await DeltaServerClient.SubmitAsync(zip, Mode ?? "optimize",
                    lic == null ? null : lic.InstallId,
                    lic == null ? null : lic.LicenseKey,
                    DeviceId.Value,
                    null,
                    Path.GetFileName(_currentModel ?? ""),
                    SteelPriceKg, ConcretePriceM3);
            }
            catch (Exception ex)
            {
                return new DeltaStepResult { Reason = "خطای ارسال به سرور دلتا: " + ex.Message };
            }
            // The id is recorded, announced and stored as pending before the wait, so a run cut
            // off during the wait can be picked up by ResumeJobAsync.
            LastJobId = id;
            JobIdReady?.Invoke(id);
            DeltaPendingStore.Add(new DeltaPendingJob
            {
                JobId = id,
                ModelPath = _currentModel ?? "",
                WorkDir = _work,
                Kind = Mode ?? "optimize",
                CreatedUtc = DateTime.UtcNow.ToString("o"),
            });
            try { File.Delete(zip); } catch { }

            DeltaJobStatus st;
            try
            {
                // The wait lasts up to 90 minutes. A cancel request surfaces as
                // OperationCanceledException and becomes a cancelled step.
                st = await DeltaServerClient.WaitAsync(
                    id, _say,
                    () => PluginRunner.CancelRequested,
                    timeoutMinutes: 90);
            }
            catch (OperationCanceledException)
            {
                return new DeltaStepResult { Cancelled = true, Reason = "متوقف شد" };
            }
            catch (Exception ex)
            {
                return new DeltaStepResult
                {
                    Reason = "خطا در ارتباط با سرور (کد پیگیری: "
                        + TrackCodeOf(id) + "): " + ex.Message,
                };
            }
            // The server's error text is preferred; the tracking code is only added to the generic
            // message.
            if (st.Status != "done")
            {
                return new DeltaStepResult
                {
                    Reason = st.Error ?? ("خطا در پردازش سرور"
                        + " (کد پیگیری: " + TrackCodeOf(id) + ")"),
                };
            }

            // Only changes.csv is required; the seismic, report and predicted downloads are best
            // effort.
            var okChanges = await DeltaServerClient.DownloadAsync(id, "changes",
                Path.Combine(outDir, "changes.csv"));
            if (!okChanges)
                return new DeltaStepResult
                {
                    Reason = "دریافت نتیجه از سرور کامل نشد (کد پیگیری: "
                        + TrackCodeOf(id) + ").",
                };
            await DeltaServerClient.DownloadAsync(id, "seismic",
                Path.Combine(outDir, "seismic.csv"));
            await DeltaServerClient.DownloadAsync(id, "report",
                Path.Combine(outDir, "report.html"));
            await DeltaServerClient.DownloadAsync(id, "predicted",
                Path.Combine(outDir, "predicted.csv"));
            var okSummary = await DeltaServerClient.DownloadAsync(id, "summary",
                Path.Combine(outDir, "summary.csv"));
            // If summary.csv did not arrive, a two-line summary is written in its place. Pass is 1
            // only when the server reported Pass as true (null gives 0), followed by the job id.
            if (!okSummary)
            {
                var pathSummary = Path.Combine(outDir, "summary.csv");
                File.WriteAllText(pathSummary,
                    "pass," + (st.Pass == true ? "1" : "0")
                    + Environment.NewLine
                    + "server," + id + Environment.NewLine
                ,
                    new System.Text.UTF8Encoding(false));
            }

            // The job is acknowledged only after every download, so a failure before this point
            // leaves it pending both on the server and in the local store.
            await DeltaServerClient.AckAsync(id);
            DeltaPendingStore.Remove(id);
            _say("دلتا: طرح بهینه با موفقیت از سرور دریافت شد ("
                + st.Seconds.ToString("0") + " ثانیه).");

            return new DeltaStepResult { Dir = outDir, Code = 0 };
        }

        /// <summary>کد پیگیری: بخشِ پس از آخرین خط تیره، یا شش کاراکترِ آخرِ شناسه.</summary>
        public static string TrackCodeOf(string id)
        {
            if (string.IsNullOrEmpty(id)) return "";
            // Examples: "job-7f3a" gives "7f3a" and "abcdefgh" gives "cdefgh". With a trailing
            // dash, as in "ab-", the id falls through to the length rule and "ab-" is returned
            // whole.
            int i = id.LastIndexOf('-');
            if (i >= 0 && i + 1 < id.Length) return id.Substring(i + 1);
            return id.Length <= 6 ? id : id.Substring(id.Length - 6);
        }

        /// <summary>
        /// ادامهٔ یک کارِ قطع‌شده: نتیجه را از سرور می‌گیرد و طرح را روی مدل اعمال می‌کند
        /// (نیازی به اجرای مجدد نیست).
        /// </summary>
        public async Task<DeltaRunResult> ResumeJobAsync(string jobId, string model,
            IDictionary<string, object> form, string mode)
        {
            if (DeltaConnector.ExportExe == null)
                return Fail("deltaexport.exe پیدا نشد.");
            var res = new DeltaRunResult();
            var outDir = Path.Combine(_work, "resumed-" + jobId);
            Directory.CreateDirectory(outDir);

            Raise(2); // دریافت پاسخ سرور (ادامهٔ کار قبلی)
            DeltaJobStatus st;
            try
            {
                st = await DeltaServerClient.WaitAsync(jobId, _say,
                    () => PluginRunner.CancelRequested,
                    timeoutMinutes: 90);
            }
            catch (OperationCanceledException) { return Stopped(res); }
            catch (Exception ex) { return Fail("خطا در دریافت وضعیت از سرور: " + ex.Message); }

            if (st.Status != "done")
            {
                // A job that ended on the server without success is dropped from the pending list.
                // A failed download below keeps it there for another try.
                DeltaPendingStore.Remove(jobId);
                return Fail("کار روی سرور ناموفق بود: " + (st.Error ?? st.Status));
            }
            var chPath = Path.Combine(outDir, "changes.csv");
            var ok = await DeltaServerClient.DownloadAsync(jobId, "changes", chPath);
            if (!ok)
                return Fail("فایل changes.csv روی سرور پیدا نشد (ممکن است "
                    + "بیش از ۴ روز گذشته باشد).");
            await DeltaServerClient.DownloadAsync(jobId, "seismic",
                Path.Combine(outDir, "seismic.csv"));
            await DeltaServerClient.DownloadAsync(jobId, "report",
                Path.Combine(outDir, "report.html"));
            await DeltaServerClient.DownloadAsync(jobId, "summary",
                Path.Combine(outDir, "summary.csv"));

            res.Design = outDir;

            Raise(3); // در حال تحلیلِ طرحِ پیشنهادی در ایتبس
            var sd = Path.Combine(outDir, "seismic.csv");
            // This applies with apply false, as in dominance mode, and no verdict loop follows;
            // Rounds is fixed at 1.
            var verify = await _c.ExportAsync(model, form,
                prior: chPath, apply: false,
                label: "apply-resumed", fulldump: true,
                sdRows: File.Exists(sd) ? sd : null);
            if (verify.Cancelled) return Stopped(res);
            if (!verify.Ok) return Fail(verify);
            res.Verify = verify.Dir;
            res.Rounds = 1;
            var finalModel = Path.Combine(verify.Dir, "model", "model.EDB");
            if (File.Exists(finalModel)) res.FinalModel = finalModel;
            res.Verdict = new DeltaVerdict
            {
                PackPass = DeltaConnector.Passed(outDir)
            };

            await DeltaServerClient.AckAsync(jobId);
            DeltaPendingStore.Remove(jobId);
            return res;
        }

        /// <summary>
        /// حکمِ تأیید: اگر سرور تنظیم نشده باشد محلی، وگرنه جدول‌های لازمِ بستهٔ تأیید و
        /// خروجیِ طراحی به سرور می‌رود و verify-report.md برمی‌گردد.
        /// </summary>
        private async Task<DeltaStepResult> VerdictStepAsync(string verifyBundle, string designOut)
        {
            if (!DeltaServerClient.Configured)
                return await _c.VerdictAsync(verifyBundle, designOut);

            // بستهٔ کاملِ تأیید لازم نیست؛ جدول‌های سنگینِ المان‌ها فرستاده نمی‌شوند.
            var stage = Path.Combine(_work, "verdict-" + DateTime.Now.ToString("HHmmss"));
            if (Directory.Exists(stage)) Directory.Delete(stage, true);
            var sv = Path.Combine(stage, "verify");
            var svt = Path.Combine(sv, "tables");
            Directory.CreateDirectory(svt);
            var srct = Path.Combine(verifyBundle, "tables");
            if (Directory.Exists(srct))
                foreach (var f in Directory.GetFiles(srct))
                {
                    var n = Path.GetFileName(f);
                    // Files whose names start with Element_ or Element followed by Forces,
                    // Stresses, Strains or Joint are left out to keep the upload small.
                    if (!System.Text.RegularExpressions.Regex.IsMatch(
                            n, @"^Element[_ ](Forces|Stresses|Strains|Joint)"))
                        File.Copy(f, Path.Combine(svt, n), true);
                }
            foreach (var f in new[] { "design-spec.txt", "_pack_values.json", "manifest.json" })
            {
                var p = Path.Combine(verifyBundle, f);
                if (File.Exists(p)) File.Copy(p, Path.Combine(sv, f), true);
            }
            var sd = Path.Combine(stage, "design");
            Directory.CreateDirectory(sd);
            foreach (var f in new[] { "predicted.csv", "summary.csv", "sections.csv", "changes.csv" })
            {
                var p = Path.Combine(designOut, f);
                if (File.Exists(p)) File.Copy(p, Path.Combine(sd, f), true);
            }
            var zip = Path.Combine(_work, "verdict-send.zip");
            if (File.Exists(zip)) File.Delete(zip);
            // With includeBaseDirectory false, verify/ and design/ sit at the zip root.
            ZipFile.CreateFromDirectory(stage, zip, CompressionLevel.Optimal, false);

            var lic = AppServices.CurrentLicense;
            Raise(5); // مقایسهٔ پیش‌بینی با خواسته‌های ایتبس
            _say("دلتا: فرستادنِ بستهٔ تأیید به سرور…");
            string id;
            try
            {
                // Verdict jobs carry no model name or prices, and they are neither stored as
                // pending nor acknowledged.
                id = await DeltaServerClient.SubmitAsync(zip, "verdict",
                    lic == null ? null : lic.InstallId,
                    lic == null ? null : lic.LicenseKey,
                    DeviceId.Value,
                    null, "", 0d, 0d);
            }
            catch (Exception ex)
            {
                return new DeltaStepResult { Reason = "سرورِ دلتا: " + ex.Message };
            }
            try { File.Delete(zip); } catch { }
            try { Directory.Delete(stage, true); } catch { }

            DeltaJobStatus st;
            try
            {
                st = await DeltaServerClient.WaitAsync(
                    id, _say,
                    () => PluginRunner.CancelRequested,
                    timeoutMinutes: 90);
            }
            catch (OperationCanceledException) { return new DeltaStepResult { Cancelled = true, Reason = "متوقف شد" }; }
            catch (Exception ex) { return new DeltaStepResult { Reason = "سرورِ دلتا: " + ex.Message }; }
            if (st.Status != "done")
                return new DeltaStepResult { Reason = "سرورِ دلتا: " + (st.Error ?? st.Status) };

            // گزارش در همان پوشهٔ تأیید می‌نشیند، مثل خروجی محلی
            var pathVerdict = Path.Combine(verifyBundle, "verify-report.md");
            var ok = await DeltaServerClient.DownloadAsync(id, "verdict", pathVerdict);
            if (!ok) return new DeltaStepResult { Reason = "گزارشِ حکم از سرور نرسید." };
            await DeltaServerClient.DownloadAsync(id, "log",
                Path.Combine(verifyBundle, "server-log.txt"));
            _say("دلتا: حکم از سرور آمد.");
            return new DeltaStepResult { Dir = verifyBundle, Code = 0 };
        }

        // ───────── ایتبسِ کپیِ مدلِ طرح برای طراحیِ دیوار ─────────
        /// <summary>
        /// ایتبس را روی نسخهٔ کپیِ مدل باز می‌کند و PID آن را نگه می‌دارد.
        /// </summary>
        /// <returns>true اگر ایتبس اجرا شد.</returns>
        private bool OpenEtabs(string model)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(model) || !File.Exists(model)) return false;
                var etabs = EtabsPath.Resolve();
                if (string.IsNullOrWhiteSpace(etabs) || !File.Exists(etabs)) return false;
                var p = Process.Start(etabs, "\"" + model + "\"");
                // A null process leaves the PID at 0, so CloseEtabs will not wait for it; the
                // method still reports success.
                _etabsPid = p != null ? p.Id : 0;
                p?.Dispose();
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// تا یک دقیقه منتظر بسته شدنِ ایتبس می‌ماند؛ اگر بسته نشد همان پردازه بسته می‌شود.
        /// </summary>
        private void CloseEtabs(string model)
        {
            if (_etabsPid == 0) return;
            Process etabsProc = null;
            for (int i = 0; i < 40; i++)     // تا یک دقیقه، هر ۱٫۵ ثانیه
            {
                // GetProcessById throws once no process has this id, which is taken to mean the
                // user closed ETABS.
                try { etabsProc?.Dispose(); etabsProc = Process.GetProcessById(_etabsPid); }
                catch { _etabsPid = 0; return; }      // کاربر بست
                if (etabsProc.HasExited) { etabsProc.Dispose(); _etabsPid = 0; return; }
                System.Threading.Thread.Sleep(1500);
            }
            _say("دلتا: ایتبس بسته نشد؛ همان نسخه\u200Cای که برنامه باز کرده "
                + "بود بسته می\u200Cشود.");
            // Only the process started by OpenEtabs is killed. Errors are ignored and the PID is
            // cleared either way.
            try { etabsProc.Kill(); } catch { }
            etabsProc.Dispose();
            _etabsPid = 0;
        }

        /// <summary>مدل جدول دیوار (PIER) دارد؟</summary>
        public static bool HasWalls(string bundle)
        {
            try
            {
                var t = Path.Combine(bundle ?? "", "tables");
                // Any file under tables whose name contains Pier counts. A missing folder or any
                // error means no walls.
                return Directory.Exists(t) && Directory.GetFiles(t, "*Pier*").Length > 0;
            }
            catch { return false; }
        }

        // ───────── کمک‌ها ─────────

        private void Raise(int i) => Phase?.Invoke(i);

        private DeltaRunResult Fail(string reason)
        {
            _say("دلتا: " + reason);
            return new DeltaRunResult { Reason = reason };
        }

        private DeltaRunResult Fail(DeltaStepResult step)
            => Fail(step.Reason ?? "گامِ دلتا انجام نشد.");

        private DeltaRunResult Stopped(DeltaRunResult res)
        {
            res.Cancelled = true;
            // An earlier reason is kept; only a missing one becomes the default stop text.
            if (res.Reason == null) res.Reason = "متوقف شد";
            return res;
        }
    }
}
