using System;
using System.Collections.Generic;

namespace Etabs.Sdk
{
    /// <summary>
    /// زمینهٔ اجرای یک کنترل: پاسخ‌های بستهٔ اجرایی که آن را ساخته و مقصدِ گزارشِ روند.
    /// </summary>
    public class ControlContext
    {
        readonly IDictionary<string, string> _values;
        readonly Action<string> _log;

        /// <param name="values">پاسخ‌های بسته (کلید ← مقدار)؛ null یعنی هیچ</param>
        /// <param name="log">مقصدِ خط‌های روند؛ null یعنی بی‌گزارش</param>
        public ControlContext(IDictionary<string, string> values, Action<string> log)
        {
            _values = values ?? new Dictionary<string, string>();
            _log = log;
        }

        /// <summary>یک خط به گزارشِ روندِ اجراکننده</summary>
        public void Log(string line)
        {
            if (_log != null) _log(line);
        }

        /// <summary>
        /// مقدارِ بولیِ کلید: true/false (بی‌توجه به بزرگی حروف) یا 1/0؛ نبودِ کلید یا مقدارِ دیگر fallback است.
        /// </summary>
        public bool GetBool(string key, bool fallback)
        {
            string v;
            if (key == null || !_values.TryGetValue(key, out v) || v == null) return fallback;
            bool b;
            v = v.Trim();
            if (bool.TryParse(v, out b)) return b;
            return v == "1" ? true : v == "0" ? false : fallback;
        }
    }
}

/// <summary>آیین‌نامهٔ طراحیِ بتنِ مدل، به همان نامی که در نامِ جدول‌های ایتبس می‌آید</summary>
public static class DesignPreferences
{
    /// <summary>مثلاً «ACI 318-14»؛ کنترل آن را از مدل می‌خواند (DesignConcrete.GetCode)</summary>
    public static string ActiveCode = "ACI 318-14";
}

/// <summary>خواندنِ فیلدهای CSV</summary>
public static class CsvField
{
    /// <summary>فیلد بی فاصله‌ها و گیومه‌های دورش</summary>
    public static string Clean(string field)
    {
        return (field ?? "").Trim().Trim('"').Trim();
    }
}
