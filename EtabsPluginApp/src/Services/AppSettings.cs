using System;
using System.IO;
using Newtonsoft.Json;

namespace EtabsPlugin.App.Services
{
    /// <summary>
    /// تنظیمات برنامه در settings.json زیر پوشهٔ داده: نشانی سرور و مسیر برنامه‌های بیرونی.
    /// مسیرِ خالی یعنی جای معمولِ آن برنامه.
    /// </summary>
    public class AppSettings
    {
        public string ServerUrl { get; set; }
        public string EtabsPath { get; set; }
        public string DeltaExportPath { get; set; }
        public string DeltaDesignPath { get; set; }
        public string AcadConsolePath { get; set; }
        public string LastOwnModel { get; set; }

        static string FilePath => Path.Combine(AppPaths.Data, "settings.json");

        public static AppSettings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                    return JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
            }
            catch (Exception exc) { AppLog.Write("settings: " + exc.Message); }
            return new AppSettings();
        }

        public void Save()
        {
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(this, Formatting.Indented));
        }
    }
}
