using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ETABS.Core.Services;
using Etabs.Sdk;

namespace ETABS.Desktop.Platform
{
    /// <summary>
    /// اجرای کنترل‌ها روی ایتبس و پرچمِ مشترکِ توقف.
    /// </summary>
    public static class PluginRunner
    {
        /// <summary>پرچمِ توقف که صفحهٔ بهینه‌سازی می‌گذارد و اجراها آن را می‌خوانند.</summary>
        public static volatile bool CancelRequested;

        /// <summary>
        /// کنترلِ برش چشمه روی کپیِ مدل در پوشهٔ work: ایتبس با API (مسیرِ CsiInstall) باز می‌شود،
        /// کنترل با پاسخ‌های بسته اجرا و کپی ذخیره می‌شود و ایتبس بسته می‌شود. فایلِ کاربر نوشته نمی‌شود.
        /// </summary>
        public static PluginRunResult RunJointShear(string edb, string work, IDictionary<string, object> values, Action<string> log)
        {
            var res = new PluginRunResult();
            string etabs = CsiInstall.ResolveEtabs().Path;
            if (etabs == null)
            {
                res.Error = "ایتبس روی این دستگاه پیدا نشد؛ مسیرش را در تنظیمات بدهید.";
                return res;
            }
            ETABSv1.cOAPI eapi = null;
            try
            {
                Directory.CreateDirectory(work);
                res.Copy = Path.Combine(work, Path.GetFileName(edb));
                File.Copy(edb, res.Copy, true);
                var et = Path.ChangeExtension(edb, ".$et");
                if (File.Exists(et)) File.Copy(et, Path.ChangeExtension(res.Copy, ".$et"), true);

                eapi = new ETABSv1.Helper().CreateObject(etabs);
                eapi.ApplicationStart();
                eapi.Hide();
                var sap = eapi.SapModel;
                if (sap.File.OpenFile(res.Copy) != 0)
                {
                    res.Error = "ایتبس کپیِ مدل را باز نکرد: " + Path.GetFileName(edb);
                    return res;
                }
                var answers = values?.ToDictionary(kv => kv.Key, kv => Convert.ToString(kv.Value, CultureInfo.InvariantCulture));
                var state = BorosheCheshme.Run(new ControlContext(answers, log), sap, new BorosheCheshmeSettings());
                if (sap.File.Save(res.Copy) != 0) res.Error = "کپیِ کنترل‌شدهٔ مدل ذخیره نشد.";
                res.Report = state.Report.Lines.ToArray();
                res.Passed = state.Passed;
            }
            catch (Exception e) { res.Error = "کنترل ناتمام ماند: " + e.Message; }
            finally
            {
                if (eapi != null) { try { eapi.ApplicationExit(false); } catch { } }
            }
            return res;
        }
    }

    /// <summary>نتیجهٔ یک اجرا: کپیِ کنترل‌شده، سطرهای گزارش و قبولی، یا خطا.</summary>
    public class PluginRunResult
    {
        public string Copy;
        public string[] Report = new string[0];
        public bool Passed;
        public string Error;
    }
}
