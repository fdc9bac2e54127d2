using System;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// همهٔ الگوها، همهٔ حالت‌ها و همهٔ ترکیب‌ها را برای Analysis Results Setup و خروجی جدول‌های
/// ETABS select می‌کند. این یک تنظیم نمایش/خروجی است؛ مدل و ضریب‌های بار تغییر نمی‌کنند.
/// پس از تحلیل و پیش از استخراج جدول‌ها به کار می‌رود تا جدول‌ها همهٔ بارها را داشته باشند.
/// </summary>
public static class LoadCaseSelection
{
    /// <summary>همهٔ الگوها/حالت‌ها/ترکیب‌های مدل را برای خروجی جدول‌ها select می‌کند</summary>
    public static bool SelectAllForOutput(ControlContext ctx, cSapModel sap)
    {
        // A null model returns false without logging.
        if (sap == null) return false;
        bool full = true;
        try
        {
            ctx.Log("انتخاب همهٔ Load Pattern / Load Case / Combo برای خروجی و جدول‌ها");
            int np = 0; int nc = 0; int nco = 0;
            string[] pat = null; string[] cases = null; string[] combos = null;
            sap.LoadPatterns.GetNameList(ref np, ref pat);
            sap.LoadCases.GetNameList(ref nc, ref cases);
            sap.RespCombo.GetNameList(ref nco, ref combos);
            // Null lists are treated as empty, so the loops and length checks below hold.
            pat = pat ?? new string[0]; cases = cases ?? new string[0]; combos = combos ?? new string[0];
            // Clearing first leaves selected only the cases and combos that exist now.
            sap.Results.Setup.DeselectAllCasesAndCombosForOutput();
            foreach (string c in cases) sap.Results.Setup.SetCaseSelectedForOutput(c, true);
            foreach (string k in combos) sap.Results.Setup.SetComboSelectedForOutput(k, true);
            // Empty arrays are never passed to the display setters.
            if (pat.Length != 0) sap.DatabaseTables.SetLoadPatternsSelectedForDisplay(ref pat);
            if (cases.Length != 0) sap.DatabaseTables.SetLoadCasesSelectedForDisplay(ref cases);
            if (combos.Length != 0) sap.DatabaseTables.SetLoadCombinationsSelectedForDisplay(ref combos);
            AllModes(sap);
            // تأیید بعدی از نتیجهٔ واقعیِ انتخاب برای نمایش
            int np2 = 0, nc2 = 0, nco2 = 0;
            string[] dummy = null;
            // dummy is reset before each call, so each count comes from its own call. Only the
            // counts are used.
            sap.DatabaseTables.GetLoadPatternsSelectedForDisplay(ref np2, ref dummy);
            dummy = null;
            sap.DatabaseTables.GetLoadCasesSelectedForDisplay(ref nc2, ref dummy);
            dummy = null;
            sap.DatabaseTables.GetLoadCombinationsSelectedForDisplay(ref nco2, ref dummy);
            int realCases = 0;
            // Cases starting with "~" are left out of the expected count.
            foreach (string c in cases) if (!c.StartsWith("~")) realCases++; // حالت‌های داخلی (~LLRF) جدول ندارند و شمارشی نیستند
            ctx.Log("   الگو " + np2 + "/" + pat.Length + " · حالت " + nc2 + "/" + realCases +
                    (realCases < cases.Length ? " (+" + (cases.Length - realCases) + " حالتِ داخلیِ ~)" : "") +
                    " · ترکیب " + nco2 + "/" + combos.Length);
            // Any shortfall returns false, but the selections made so far stay in place.
            if (np2 < pat.Length || nc2 < realCases || nco2 < combos.Length)
            {
                full = false;
                ctx.Log("⚠⚠ همهٔ بارها برای جدول‌ها انتخاب نشد — خروجی ممکن است ناقص باشد.");
            }
        }
        catch (Exception ex)
        {
            // An exception also returns false, leaving whatever was selected before it.
            full = false;
            ctx.Log("⚠ خطا در انتخاب بارها برای خروجی: " + ex.Message);
        }
        return full;
    }

    /// <summary>دو گزینهٔ خروجیِ نمایشِ جدول‌ها را، اگر هر دو روشن نباشند، روشن می‌کند</summary>
    static void AllModes(cSapModel sap)
    {
        bool a = false, b = false, c = false;
        double x = 0, y = 0, z = 0;
        int m = 0, md = 0, mp = 0, mu = 0, mf = 0, mj = 0, ms = 0;
        int mm = 0, mb = 0;
        if (sap.DatabaseTables.GetOutputOptionsForDisplay(ref a, ref x, ref y, ref z, ref b,
                ref m, ref md, ref c, ref mp, ref mu, ref mf, ref mj, ref ms,
                ref mm, ref mb) != 0) return;
        // Only the two flags at argument positions five and eight are forced on. If reading the
        // options fails, nothing is written.
        if (b && c) return;
        // بقیهٔ گزینه‌ها همان مقدار قبلی را نگه می‌دارند.
        sap.DatabaseTables.SetOutputOptionsForDisplay(a, x, y, z, true, m, md, true,
            mp, mu, mf, mj, ms, mm, mb);
    }
}
