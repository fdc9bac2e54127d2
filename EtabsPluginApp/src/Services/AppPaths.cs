using System;
using System.IO;

namespace EtabsPlugin.App.Services
{
    /// <summary>
    /// پوشه‌های برنامه. پوشهٔ داده را می‌توان با متغیر محیطی ETABSPLUGIN_DATA جای دیگری گذاشت
    /// (آزمون‌ها و اجراهای آزمایشی در پوشهٔ کاربر چیزی نمی‌نویسند).
    /// </summary>
    public static class AppPaths
    {
        public static string InstallDir => AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');

        /// <summary>
        /// The user's data folder. The Canadian code profile keeps its own beside it.
        /// </summary>
        public static string Data
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("ETABSPLUGIN_DATA");
                if (string.IsNullOrWhiteSpace(root))
                    root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EtabsPlugin");
                string dir = CodeProfile.Current.IsCanada ? Path.Combine(root, "canada") : root;
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public static string Samples => Path.Combine(InstallDir, "Samples");
        public static string SampleDrawing => Path.Combine(Samples, "etabsplugin-sample-drawing.dxf");
        public static string LayerTemplate => Path.Combine(Samples, "etabsplugin-layer-template.dxf");
        public static string LayerGuide => Path.Combine(Samples, "etabsplugin-layer-guide.txt");
        public static string LayerGuidePdf => Path.Combine(Samples, "etabsplugin-layer-guide.pdf");
        public static string UserDocuments => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    }

    public static class AppLog
    {
        static readonly object Gate = new object();

        /// <summary>یک سطر با زمان به فایل گزارش در پوشهٔ داده افزوده می‌شود.</summary>
        public static void Write(string line)
        {
            try
            {
                lock (Gate)
                    File.AppendAllText(Path.Combine(AppPaths.Data, "app.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + line + Environment.NewLine);
            }
            catch { }
        }
    }
}
