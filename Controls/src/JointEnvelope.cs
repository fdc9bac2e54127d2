/*
 * Writes the joint-shear envelope table for the active design code to a CSV file, then reads that
 * file back to find the joints whose shear ratios exceed the given limits. Export must run first,
 * and AnalyzeJSRatios must be given the same path. AnalyzeJSRatios returns each failing joint as
 * one pipe-joined string. A missing or empty file yields an empty list. Missing header columns and
 * every other error are thrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;

public static class JointEnvelope
{
    /// <summary>نام جدول نسبت‌های برشِ موضعیِ اتصال بنا بر آیین‌نامهٔ فعال</summary>
    public static string TableName { get { return "Concrete Joint Envelope - " + DesignPreferences.ActiveCode; } }

    public static void Export(ControlContext ctx, cSapModel sap, BorosheCheshmeState state, string csvFilePath)
    {
        try
        {
            ctx.Log("استخراج نتایج Concrete Joint Envelope...");

            string[] fieldsKeysIncluded = null;
            int numberRecords = 0;

            // The empty filter key exports every row. The comma separator here must match the
            // Split(',') used when the file is read back.
            int ret = sap.DatabaseTables.GetTableForDisplayCSVFile(
                TableName,
                ref fieldsKeysIncluded,
                "", // FilterFieldKey - فیلتر خاصی نیست
                ref numberRecords,
                csvFilePath,
                ","
            );

            // A return code of 0 is success. Any other code is turned into an exception.
            if (ret == 0)
            {
                state.Report.Line("نتایج استخراج شد: " + Path.GetFileName(csvFilePath));
                ctx.Log("نتایج استخراج شد: " + csvFilePath);
            }
            else
            {
                throw new Exception("خطا در استخراج نتایج - کد: " + ret);
            }
        }
        catch (Exception ex)
        {
            // This catch also wraps the exception thrown for a nonzero code, so the caller always
            // gets one exception type with the cause kept as the inner exception.
            throw new Exception("خطا در استخراج نتایج: " + ex.Message, ex);
        }
    }

    public static List<string> AnalyzeJSRatios(ControlContext ctx, string csvFilePath,
                                             double majorRatioLimit, double minorRatioLimit)
    {
        List<string> overstressedConnections = new List<string>();

        try
        {
            // A missing file gives an empty list, which the caller cannot tell apart from "no
            // overstressed joints".
            if (!File.Exists(csvFilePath))
            {
                ctx.Log("فایل CSV یافت نشد: " + csvFilePath);
                return overstressedConnections;
            }

            string[] lines = File.ReadAllLines(csvFilePath);
            if (lines.Length < 2) return overstressedConnections;

            string[] headers = lines[0].Split(',');
            int idxMaj = -1, idxMin = -1, idxUn = -1, idxSt = -1, idxLabel = -1;

            // Each ratio column takes the first header that matches one of its spellings, compared
            // exactly or with spaces removed and case ignored. Story, Label and UniqueName need an
            // exact match, and the last match wins.
            for (int h = 0; h < headers.Length; h++)
            {
                string f = CsvField.Clean(headers[h]);
                if (idxMaj == -1 && (f == "JS Major Ratio" || f == "JtShrRatioMajor" || f == "JointShearMajor"
                    || f.Replace(" ", "").Equals("JSMajorRatio", StringComparison.OrdinalIgnoreCase)
                    || f.Replace(" ", "").Equals("JtShrRatioMajor", StringComparison.OrdinalIgnoreCase)))
                    idxMaj = h;
                else if (idxMin == -1 && (f == "JS Minor Ratio" || f == "JtShrRatioMinor" || f == "JointShearMinor"
                    || f.Replace(" ", "").Equals("JSMinorRatio", StringComparison.OrdinalIgnoreCase)
                    || f.Replace(" ", "").Equals("JtShrRatioMinor", StringComparison.OrdinalIgnoreCase)))
                    idxMin = h;
                else if (f == "UniqueName") idxUn = h;
                else if (f == "Story") idxSt = h;
                else if (f == "Label") idxLabel = h;
            }

            // All five columns are required. If any is absent the whole check fails instead of
            // skipping rows.
            if (idxMaj == -1 || idxMin == -1 || idxUn == -1 || idxSt == -1 || idxLabel == -1)
                throw new Exception("ستون\u200Cهای لازم (Story، Label، UniqueName، نسبت\u200Cهای JS) در جدول «" + TableName + "» پیدا نشد — ستون\u200Cهای موجود: " + lines[0]);

            for (int i = 1; i < lines.Length; i++)
            {
                if (string.IsNullOrWhiteSpace(lines[i])) continue;
                string[] p = lines[i].Split(',');
                // Rows too short to hold both ratio fields are skipped.
                if (p.Length <= Math.Max(idxMaj, idxMin)) continue;

                string story = CsvField.Clean(p[idxSt]);
                string un = CsvField.Clean(p[idxUn]);
                string label = CsvField.Clean(p[idxLabel]);
                string majS = CsvField.Clean(p[idxMaj]);
                string minS = CsvField.Clean(p[idxMin]);

                double maj, min;
                // Both ratios must parse with invariant culture. A row with either one blank or
                // non-numeric is skipped silently.
                if (double.TryParse(majS, NumberStyles.Float, CultureInfo.InvariantCulture, out maj) &&
                    double.TryParse(minS, NumberStyles.Float, CultureInfo.InvariantCulture, out min))
                {
                    // The test is strictly greater than the limit. With limit 1.0, a major ratio
                    // of 1.0 passes, while 1.02 is reported even if the minor ratio is fine.
                    if (maj > majorRatioLimit || min > minorRatioLimit)
                    {
                        // Output is Story|Label|UniqueName|major|minor. The "R" format keeps the
                        // doubles exact when they are parsed back.
                        string data = story + "|" + label + "|" + un + "|" +
                                      maj.ToString("R", CultureInfo.InvariantCulture) + "|" +
                                      min.ToString("R", CultureInfo.InvariantCulture);
                        overstressedConnections.Add(data);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            ctx.Log("خطا در تحلیل JS Ratios: " + ex.Message);
            throw new Exception("برش چشمه کنترل نشد: " + ex.Message, ex);
        }

        return overstressedConnections;
    }
}
