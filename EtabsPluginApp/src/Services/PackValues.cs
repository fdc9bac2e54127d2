/*
 * Merges an existing pack-values JSON file with the user's form answers and writes the result to a
 * target file as indented UTF-8 without a byte order mark. The file supplies the base values and
 * form entries overwrite matching keys. A read failure is reported through say and the merge
 * carries on with the form alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace EtabsPlugin.App.Services
{
    /// <summary>
    /// مقادیرِ بستهٔ دلتا = _pack_values.json موجود + پاسخ‌های فرمِ کاربر.
    /// </summary>
    public static class PackValues
    {
        /// <param name="beside">فایلِ مقادیرِ موجود (پایه؛ اگر خوانده نشود فقط فرم نوشته می‌شود)</param>
        /// <param name="form">پاسخ‌های کاربر از فرم</param>
        /// <param name="target">مقصد</param>
        public static void Write(string beside, IDictionary<string, object> form,
            string target, Action<string> say)
        {
            // Starting from an empty map means a missing file, an unreadable file or a JSON null
            // still leaves room for the form values.
            var values = new Dictionary<string, object>();
            try
            {
                if (File.Exists(beside))
                    values = JsonConvert.DeserializeObject<Dictionary<string, object>>(
                                 File.ReadAllText(beside, Encoding.UTF8))
                             ?? values;
            }
            catch (Exception ex)
            {
                say?.Invoke("engine: _pack_values خوانده نشد: " + ex.Message);
            }
            if (form != null)
            {
                foreach (var kv in form)
                {
                    var v = kv.Value;
                    // Blank keys and null answers are skipped, so a null form answer never clears
                    // a value taken from the file.
                    if (string.IsNullOrWhiteSpace(kv.Key) || v == null) continue;
                    // Only scalar values are copied; lists and other objects from the form are
                    // dropped without notice.
                    if (v is string || v is bool || v is int || v is long || v is double
                        || v is float || v is decimal)
                        values[kv.Key] = v;
                }
            }
            // The fallback applies only after merging, so an explicit LateralSystem from either
            // source is kept over LateralSystemX.
            if (!values.ContainsKey("LateralSystem")
                && values.TryGetValue("LateralSystemX", out var ls))
                values["LateralSystem"] = ls;
            // The target is overwritten, and write errors are not caught here.
            File.WriteAllText(target, JsonConvert.SerializeObject(values, Formatting.Indented),
                new UTF8Encoding(false));
        }
    }
}
