using ETABS.Core.Services;

namespace EtabsPlugin.App.Services
{
    /// <summary>
    /// آیین‌نامهٔ فعال: ایران (پیش‌فرض) یا کانادا. حالتِ کانادا پوشهٔ دادهٔ خودش را دارد.
    /// </summary>
    public class CodeProfile
    {
        public static CodeProfile Current = new CodeProfile();

        /// <summary>The Canadian rule set is not here yet, so its checks stay off.</summary>
        public static bool ControlsReady => false;

        public bool IsCanada { get; set; }

        /// <summary>نسخهٔ اصلیِ ایتبسی که CsiInstall پیدا می‌کند؛ ۰ یعنی پیدا نشد.</summary>
        public int EtabsMajor => CsiInstall.MajorOf(CsiInstall.ResolveEtabs().Path);
    }
}
