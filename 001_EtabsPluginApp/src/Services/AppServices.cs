using System;
using System.Net.Http;

namespace EtabsPlugin.App.Services
{
    public static class AppServices
    {
        public const string Version = "5.9.1.7";

        public static ILicenseClient License = new LocalLicenseClient();
        public static IUsageReporter UsageReporter = new LocalUsageQueue();
        public static IAssistantClient Assistant = new OfflineAssistant();
        public static LicenseInfo CurrentLicense;
        public static readonly UsageTracker Usage = new UsageTracker();

        /// <param name="baseUrl">نشانی سرور؛ خالی بماند حالت آفلاین می‌ماند.</param>
        public static void Connect(string baseUrl)
        {
            // A blank address leaves the local and offline clients in place. A later call with an
            // address replaces all three.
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
        /// Any positive TrialDays puts the license in trial mode.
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

        [Newtonsoft.Json.JsonIgnore]
        public bool IsPro => Plan == "pro"
            ? !ProUntilUtc.HasValue || ProUntilUtc.Value > PlanGate.ServerNow(this)
            : Tier == LicenseTier.Fast
              && (!TierUntilUtc.HasValue || TierUntilUtc.Value > DateTime.UtcNow);

        [Newtonsoft.Json.JsonIgnore]
        public DateTime? ProUntilUtc => TierUntilUtc;

        [Newtonsoft.Json.JsonIgnore]
        public bool IsBasicPaid => PaidPlan && Plan == "basic"
            && (!ProUntilUtc.HasValue || ProUntilUtc.Value > PlanGate.ServerNow(this));

        [Newtonsoft.Json.JsonIgnore]
        public bool PaidPlan => Plan == "pro" || (Plan == "basic" && PlanSet >= 3);

        /// <summary>
        /// A device mismatch cancels paid status whatever the plan.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool IsPaid => !DeviceMismatch && (IsPro || IsBasicPaid);
        [Newtonsoft.Json.JsonIgnore]
        public bool FastStartAllowed => !IsBasicPaid || DeviceMismatch;

        [Newtonsoft.Json.JsonIgnore]
        public bool IsFast => IsPro; // همتای سازگاری

        [Newtonsoft.Json.JsonIgnore]
        public string TierTitle => (IsPro && !DeviceMismatch) ? "پلن حرفه‌ای"
            : (IsBasicPaid && !DeviceMismatch) ? "پلن پایه" : "پلن رایگان";
    }
}
