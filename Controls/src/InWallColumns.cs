using System;
using System.Collections.Generic;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// ستون‌هایی که داخل حجمِ یک دیوارِ برشی قرار دارند، المانِ مرزیِ دیوار هستند (ACI 318-19 18.10.6).
/// برای این ستون‌ها B/C و برشِ چشمه معنی ندارد و فقط PMM کنترل می‌شود.
/// </summary>
public static class InWallColumns
{
    /// <summary>کلیدِ تنظیمِ فعال بودنِ معافیتِ ستون‌های داخلِ دیوارِ برشی</summary>
    public const string Key = "InWallExempt";

    /// <summary>تشخیص ستونِ لاینرِ داخلِ جان: فاصلهٔ افقی تا خط میانیِ دیوارِ میزبان (m)</summary>
    const double TolLine = 0.1;
    /// <summary>ابتدا/انتهای ستون روی خط دیوار (m)</summary>
    const double TolEnd = 0.01;
    /// <summary>ارتفاع ستون باید در محدودهٔ دیوار باشد (m)</summary>
    const double TolZ = 0.01;

    /// <summary>
    /// متغیر محیطی PACK_INWALL=0 آن را خاموش می‌کند؛ در غیر این صورت مقدار کلید Key (پیش‌فرض روشن).
    /// </summary>
    public static bool On(ControlContext ctx)
    {
        string e = Environment.GetEnvironmentVariable("PACK_INWALL");
        // Only the exact value "0" turns the exemption off, whatever the stored setting says. Any
        // other value, or no variable, falls back to the Key setting, which defaults to on.
        if (e == "0") return false;
        return ctx.GetBool(Key, true);
    }

    /// <summary>یادداشت روایی ستونِ متصل به یک دیوار</summary>
    public static string Note(string wall)
    {
        return "ستونِ داخلِ دیوارِ " + wall + " — المانِ مرزیِ دیوار (ACI 18.10.6)؛ B/C و برشِ چشمه ندارد، PMM کنترل می‌شود";
    }

    /// <summary>
    /// ستون‌هایی که هر دو سرشان روی خط میانیِ یکی از دیوارهای برشی (پیرهای غیر RW) و در محدودهٔ
    /// ارتفاعیِ آن قرار دارد؛ خروجی: ستون ← برچسب دیوار. ناتوانی در خواندنِ هندسه هشدار می‌دهد
    /// و خالی برمی‌گرداند.
    /// </summary>
    public static Dictionary<string, string> Find(ControlContext ctx, cSapModel sap)
    {
        // Keys are case-insensitive, so frame names that differ only in case share one entry.
        var found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The tolerances are in metres, so geometry is read in kN_m_C. The finally block restores
        // the caller's units. The early returns inside the try also skip the summary log below.
        eUnits units = sap.GetPresentUnits();
        // Any exception clears the partial result, so no column is exempted from a half-read
        // model.
        try
        {
            sap.SetPresentUnits(eUnits.kN_m_C);
            var walls = new List<Tuple<string, double[], double[], double, double>>();
            int n = 0; string[] names = null;
            if (sap.AreaObj.GetNameList(ref n, ref names) != 0 || names == null) return found;
            foreach (string a in names)
            {
                eAreaDesignOrientation o = eAreaDesignOrientation.Null;
                if (sap.AreaObj.GetDesignOrientation(a, ref o) != 0 || o != eAreaDesignOrientation.Wall) continue;
                string prop = ""; sap.AreaObj.GetProperty(a, ref prop);
                if (string.Equals(prop, "None", StringComparison.OrdinalIgnoreCase)) continue;
                string pier = "";
                // Areas whose pier label starts with RW (after trimming, in any case) are never
                // used as host walls.
                if (sap.AreaObj.GetPier(a, ref pier) == 0 && pier != null && pier.Trim().StartsWith("RW", StringComparison.OrdinalIgnoreCase)) continue;
                int np = 0; string[] pn = null;
                if (sap.AreaObj.GetPoints(a, ref np, ref pn) != 0 || pn == null || np < 3) continue;
                var xyz = new List<double[]>();
                foreach (string p in pn)
                {
                    double x = 0, y = 0, z = 0;
                    if (sap.PointObj.GetCoordCartesian(p, ref x, ref y, ref z, "Global") == 0) xyz.Add(new[] { x, y, z });
                }
                if (xyz.Count < 3) continue;
                double[] best1 = null, best2 = null;
                double bestD = -1;
                // This picks the two corners farthest apart in plan as the ends of the wall's
                // centreline. z is ignored, so the top and bottom corners of a vertical panel fall
                // on the same plan points.
                foreach (var u in xyz) foreach (var w in xyz)
                    {
                        double d = (u[0] - w[0]) * (u[0] - w[0]) + (u[1] - w[1]) * (u[1] - w[1]);
                        if (d > bestD)
                        {
                            bestD = d;
                            best1 = u;
                            best2 = w;
                        }
                    }
                // bestD is a squared length. A limit of 0.01 skips walls shorter than 0.1 m in
                // plan. This also keeps len above zero in the test below.
                if (bestD < TolEnd) continue;
                string lab = "", story = "";
                sap.AreaObj.GetLabelFromName(a, ref lab, ref story);
                walls.Add(Tuple.Create(
                    string.IsNullOrEmpty(lab) ? a : lab, best1, best2,
                    xyz.Min(p => p[2]), xyz.Max(p => p[2])));
            }
            if (walls.Count == 0) return found;
            Func<double, double, double, string> belongs = delegate (double x, double y, double z)
            {
                foreach (var w in walls)
                {
                    // The column's height is tested against the wall's lowest and highest corner,
                    // with 0.01 m of slack.
                    if (z < w.Item4 - TolZ || z > w.Item5 + TolZ) continue;
                    double dx = w.Item3[0] - w.Item2[0], dy = w.Item3[1] - w.Item2[1];
                    double len = Math.Sqrt(dx * dx + dy * dy);
                    // This is the perpendicular distance from the point to the centreline. For a
                    // wall from (0,0) to (4,0) and the point (2,0.05): |2·0 − 0.05·4| / 4 = 0.05
                    // m, which is within 0.1 m.
                    double across = Math.Abs((x - w.Item2[0]) * dy - (y - w.Item2[1]) * dx) / len;
                    if (across > TolLine) continue;
                    // This is the projection along the centreline. The point must lie between the
                    // two ends, with 0.01 m of slack on each side.
                    double along = ((x - w.Item2[0]) * dx + (y - w.Item2[1]) * dy) / len;
                    // The first matching wall in area-list order wins.
                    if (along >= -TolEnd && along <= len + TolEnd) return w.Item1;
                }
                return null;
            };
            int m = 0; string[] fs = null;
            if (sap.FrameObj.GetNameList(ref m, ref fs) != 0 || fs == null) return found;
            foreach (string f in fs)
            {
                eFrameDesignOrientation o = eFrameDesignOrientation.Null;
                if (sap.FrameObj.GetDesignOrientation(f, ref o) != 0 || o != eFrameDesignOrientation.Column) continue;
                string p1 = "", p2 = "";
                if (sap.FrameObj.GetPoints(f, ref p1, ref p2) != 0) continue;
                double x1 = 0, y1 = 0, z1 = 0, x2 = 0, y2 = 0, z2 = 0;
                if (sap.PointObj.GetCoordCartesian(p1, ref x1, ref y1, ref z1, "Global") != 0
                    || sap.PointObj.GetCoordCartesian(p2, ref x2, ref y2, ref z2, "Global") != 0) continue;
                // Both ends are tested at the column's mid-height, so only the midpoint has to
                // fall inside a wall's height range. The two ends may match different walls; the
                // label comes from the first end.
                double z = (z1 + z2) / 2;
                string inside = belongs(x1, y1, z);
                if (inside != null && belongs(x2, y2, z) != null) found[f] = inside;
            }
        }
        catch (Exception e) { ctx.Log("⚠ ستون‌های داخلِ دیوار خوانده نشد (" + e.Message + ") — معافیت اعمال نمی‌شود"); found.Clear(); }
        finally { sap.SetPresentUnits(units); }
        ctx.Log("🧱 ستون‌های داخلِ دیوارِ برشی: " + found.Count + " (معاف از B/C و برشِ چشمه؛ PMM کنترل می‌شود)");
        // Results are ordered by wall, then by frame, so the log is stable between runs.
        foreach (var kv in found.OrderBy(k => k.Value).ThenBy(k => k.Key))
        {
            string label = "", story = "";
            // A failed label lookup is ignored, and the label and story are logged as empty.
            try { sap.FrameObj.GetLabelFromName(kv.Key, ref label, ref story); }
            catch { }
            ctx.Log("   inwall," + kv.Key + "," + label + "," + story + "," + kv.Value);
        }
        return found;
    }
}
