namespace ETABS.Desktop.Platform
{
    /// <summary>
    /// اجرای کنترل‌ها روی ایتبس و پرچمِ مشترکِ توقف.
    /// </summary>
    public static class PluginRunner
    {
        /// <summary>پرچمِ توقف که صفحهٔ بهینه‌سازی می‌گذارد و اجراها آن را می‌خوانند.</summary>
        public static volatile bool CancelRequested;
    }
}
