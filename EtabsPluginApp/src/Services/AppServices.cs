/*
 * Holds the process-wide services and the loaded licence, and decides whether optimisation may
 * run. The services start as offline implementations and are swapped for HTTP ones when Connect
 * gets a non-blank address, which is stored in EpServer first. LicenseInfo stores the synced
 * licence fields and derives the plan state from them, partly through PlanGate.ServerNow, which
 * shifts the clock by the offset recorded at the last sync. PlanGate.CheckOptimizeAsync reads
 * AppServices.CurrentLicense, refuses when it is null, banned, or unpaid outside a running trial,
 * and logs every decision.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace EtabsPlugin.App.Services
{
    public static class AppServices
    {
        public const string Version = "5.9.1.7";

        /// <summary>
        /// These fields are mutable statics: Connect replaces all three together, so callers should
        /// read them at use time rather than caching an instance.
        /// </summary>
        public static ILicenseClient License = new LocalLicenseClient();
        public static IUsageReporter UsageReporter = new LocalUsageQueue();
        public static IAssistantClient Assistant = new OfflineAssistant();
        /// <summary>
        /// PlanGate treats a null value as having no licence and refuses optimisation.
        /// </summary>
        public static LicenseInfo CurrentLicense;
        public static readonly UsageTracker Usage = new UsageTracker();

        /// <param name="baseUrl">نشانی سرور؛ خالی بماند حالت آفلاین می‌ماند.</param>
        public static void Connect(string baseUrl)
        {
            // A blank or whitespace address leaves the offline clients in place and leaves
            // EpServer.BaseUrl unset.
            if (string.IsNullOrWhiteSpace(baseUrl)) return;
            EpServer.Configure(baseUrl);
            License = new HttpLicenseClient();
            UsageReporter = new HttpUsageReporter();
            Assistant = new HttpAssistantClient();
        }
    }

    public class LicenseInfo
    {
        public string InstallId { get; set; }
        public string LicenseKey { get; set; }
        public int Number { get; set; }
        public string FullName { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public LicenseTier Tier { get; set; }
        public DateTime? TierUntilUtc { get; set; }
        public DateTime IssuedAtUtc { get; set; }

        public string Plan { get; set; }
        public int PlanSet { get; set; }
        public double QuotaLimit { get; set; }
        public double QuotaUsed { get; set; }
        public double CostChain { get; set; }
        public double CostPack { get; set; }
        public double CostControl { get; set; }
        public double OfflineUnits { get; set; }
        public int TrialDays { get; set; }
        public DateTime? TrialStartUtc { get; set; }
        public DateTime? TrialEndsUtc { get; set; }

        public bool BasicEnabled { get; set; }

        /// <summary>
        /// Properties marked JsonIgnore are recomputed from stored fields, so only the plain
        /// properties survive a save and reload.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool TrialMode => TrialDays > 0;
        public int ProOfflineDays { get; set; }
        public int ProRemindDays { get; set; }

        public bool DeviceMismatch { get; set; }
        public string DeviceMessage { get; set; }

        public bool AssistantEnabled { get; set; }
        public int AssistantDailyMessages { get; set; }

        public PlanPrices Prices { get; set; }
        public PaymentInfo Payment { get; set; }
        public string TokenPayload { get; set; }
        public string TokenSig { get; set; }
        public string PublicKey { get; set; }
        public DateTime? ServerUtcAtSync { get; set; }
        public DateTime? LocalUtcAtSync { get; set; }

        public bool Banned { get; set; }
        public string BanMessage { get; set; }

        /// <summary>
        /// With Plan "pro", the licence is pro unless its expiry has passed by the server-corrected
        /// clock. Otherwise it falls back to the older Tier field, checked against the local UTC
        /// clock. For example, Plan "basic", Tier Fast and no TierUntilUtc still give true.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool IsPro => Plan == "pro"
            ? !ProUntilUtc.HasValue || ProUntilUtc.Value > PlanGate.ServerNow(this)
            : Tier == LicenseTier.Fast
              && (!TierUntilUtc.HasValue || TierUntilUtc.Value > DateTime.UtcNow);

        /// <summary>
        /// One expiry date, TierUntilUtc, governs both the pro and the paid basic checks.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public DateTime? ProUntilUtc => TierUntilUtc;

        /// <summary>
        /// A basic plan counts as paid only when PlanSet is at least 3 and the shared expiry has
        /// not passed. For example, Plan "basic" with PlanSet 2 is false whatever the date.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool IsBasicPaid => PaidPlan && Plan == "basic"
            && (!ProUntilUtc.HasValue || ProUntilUtc.Value > PlanGate.ServerNow(this));

        [Newtonsoft.Json.JsonIgnore]
        public bool PaidPlan => Plan == "pro" || (Plan == "basic" && PlanSet >= 3);

        /// <summary>
        /// A device mismatch cancels payment status even when the plan itself is valid.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool IsPaid => !DeviceMismatch && (IsPro || IsBasicPaid);
        [Newtonsoft.Json.JsonIgnore]
        public bool FastStartAllowed => !IsBasicPaid || DeviceMismatch;

        [Newtonsoft.Json.JsonIgnore]
        public bool IsFast => IsPro; // همتای سازگاری

        /// <summary>
        /// A device mismatch always falls through to the free-plan title.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public string TierTitle => (IsPro && !DeviceMismatch) ? "پلن حرفه‌ای"
            : (IsBasicPaid && !DeviceMismatch) ? "پلن پایه" : "پلن رایگان";
    }

    /// <summary>سرویسِ مجوز. نسخهٔ محلی و نسخهٔ سرور هیچ‌کدام به‌تنهایی مجوزی نمی‌دهند.</summary>
    public interface ILicenseClient { }

    /// <summary>گزارشِ مصرف.</summary>
    public interface IUsageReporter { }

    /// <summary>دستیارِ گفتگو.</summary>
    public interface IAssistantClient { }

    /// <summary>حالتِ آفلاین: مجوزی از جایی گرفته نمی‌شود.</summary>
    public class LocalLicenseClient : ILicenseClient { }

    /// <summary>حالتِ آفلاین: مصرف همین‌جا می‌ماند.</summary>
    public class LocalUsageQueue : IUsageReporter { }

    /// <summary>حالتِ آفلاین: دستیار در دسترس نیست.</summary>
    public class OfflineAssistant : IAssistantClient { }

    /// <summary>مجوز از سرورِ EpServer.</summary>
    public class HttpLicenseClient : ILicenseClient { }

    /// <summary>گزارشِ مصرف به سرورِ EpServer.</summary>
    public class HttpUsageReporter : IUsageReporter { }

    /// <summary>دستیار از سرورِ EpServer.</summary>
    public class HttpAssistantClient : IAssistantClient { }

    public class UsageTracker { }

    /// <summary>Free comes first so that a licence with no tier set is never Fast.</summary>
    public enum LicenseTier { Free, Fast }

    public class PlanPrices { }

    public class PaymentInfo { }

    /// <summary>نشانیِ سرورِ برنامه؛ کلاینت‌های HTTP و سرورِ دلتا از همین می‌خوانند.</summary>
    public static class EpServer
    {
        /// <summary>Null until Configure is called: the program then runs offline.</summary>
        public static string BaseUrl { get; private set; }

        public static void Configure(string baseUrl)
        {
            // Surrounding spaces and trailing slashes are removed, so "host/api//" is stored as
            // "host/api". A null address is stored as an empty string, not null.
            BaseUrl = (baseUrl ?? "").Trim().TrimEnd('/');
        }
    }

    /// <summary>
    /// دروازهٔ پلن: بهینه‌سازی فقط با مجوزِ پولی یا در دورهٔ آزمایشیِ تمام‌نشده.
    /// </summary>
    public static class PlanGate
    {
        public class Decision
        {
            public bool Allowed;
            public string Message;
        }

        /// <summary>
        /// Now in UTC, corrected by the server-minus-local clock offset recorded at the last sync
        /// when both times are there.
        /// </summary>
        public static DateTime ServerNow(LicenseInfo lic)
        {
            // If the server clock read 30 seconds ahead of the local clock at sync, 30 seconds are
            // added. A missing licence or either missing time leaves plain UtcNow.
            var now = DateTime.UtcNow;
            if (lic != null && lic.ServerUtcAtSync.HasValue && lic.LocalUtcAtSync.HasValue)
                now += lic.ServerUtcAtSync.Value - lic.LocalUtcAtSync.Value;
            return now;
        }

        public static Task<Decision> CheckOptimizeAsync(string siteId, string attemptId)
        {
            var lic = AppServices.CurrentLicense;
            string refusal = null;
            // The order matters: absence, then a ban, then payment. A paid licence that is not
            // banned is allowed even after its trial has ended.
            if (lic == null)
                refusal = "برای بهینه‌سازی مجوزِ برنامه لازم است؛ برنامه را فعال کنید.";
            else if (lic.Banned)
                refusal = string.IsNullOrWhiteSpace(lic.BanMessage) ? "این مجوز مسدود شده است." : lic.BanMessage;
            else if (!lic.IsPaid)
            {
                // A trial ends at TrialEndsUtc, else TrialDays after its start.
                var end = lic.TrialEndsUtc ?? lic.TrialStartUtc?.AddDays(lic.TrialDays);
                // A non-trial unpaid licence is refused outright. A trial is refused when no end
                // can be worked out or the end is not after server time. For example, TrialDays 14
                // with only a start 15 days ago is refused.
                if (!lic.TrialMode)
                    refusal = "بهینه‌سازی در " + lic.TierTitle + " نیست؛ برای آن پلنِ پایه یا حرفه‌ای لازم است.";
                else if (!end.HasValue || end.Value <= ServerNow(lic))
                    refusal = "دورهٔ آزمایشی به پایان رسیده است؛ برای بهینه‌سازی پلنِ پایه یا حرفه‌ای لازم است.";
            }
            // Only the site and attempt ids and the outcome are logged, not the refusal text.
            AppLog.Write("optimize gate: site " + siteId + ", attempt " + attemptId + (refusal == null ? ", allowed" : ", refused"));
            // The task completes at once. Allowed is true exactly when no refusal was set, and
            // Message is then null.
            return Task.FromResult(new Decision { Allowed = refusal == null, Message = refusal });
        }
    }
}
