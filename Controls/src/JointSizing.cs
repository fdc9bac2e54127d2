/*
 * Enlarges, one step at a time, the columns whose joint-shear ratios fail, choosing only from
 * sections found in the model's own columns. Columns are handled from the highest top elevation
 * downward. Each new section must support the section of the column above, and the columns below
 * must be able to follow it. secOf is updated after each assignment, so columns handled later see
 * the new sections above them. Units are set to N-mm for the whole run and restored in finally.
 * Columns that cannot be changed are counted and given a reason in the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// ارتقای مقطع ستون‌هایی که برش چشمه را رد کرده‌اند: یک پله بزرگ‌تر روی مقطع‌هایی که
/// در ستون‌های خودِ مدل به کار رفته‌اند (کاتالوگ از مدل استخراج می‌شود).
/// ستون‌ها از بالا به پایین بررسی می‌شوند؛ مقطع جدید باید از ستونِ بالایی پشتیبانی کند و
/// زنجیرهٔ ستون‌های پایینی با آن سازگار شود (CascadeDown). اگر زنجیره مانع شود،
/// ستون دست نمی‌خورد و دلیل گزارش می‌شود.
/// </summary>
public static class JointSizing
{
    /// <summary>تعداد تحلیل انجام‌شده از طرف روال ارتقاء در همین جلسه</summary>
    public static int Analyses;

    public static OptimizationResult Upgrade(ControlContext ctx, cSapModel sap, BorosheCheshmeState state,
                                      BorosheCheshmeSettings settings, List<ColumnInfo> columns)
    {
        OptimizationResult result = new OptimizationResult();
        eUnits originalUnits = sap.GetPresentUnits();
        try
        {
            // Sections can only be reassigned once the model is unlocked.
            sap.SetModelIsLocked(false);
            // The catalog is built after this switch, so section areas are in mm². That makes the
            // +1.0 at the candidate filter mean 1 mm².
            sap.SetPresentUnits(eUnits.N_mm_C);
            Dictionary<string, SizingSection> catalog = ColumnSizing.Expand(sap, ColumnSizing.Catalog(sap),
                                                                            ColumnSizing.RhoCap(ctx), ColumnSizing.HxCap(ctx));
            Dictionary<string, string> secOf = new Dictionary<string, string>();
            Dictionary<string, double> z = new Dictionary<string, double>();
            int count = 0; string[] frames = null;
            sap.FrameObj.GetNameList(ref count, ref frames);
            // Only frames whose section is in the catalog are tracked. z keeps the higher end
            // elevation, which is used for ordering. The x and y values are overwritten and not
            // used.
            foreach (string f in frames ?? new string[0])
            {
                string s = "", sa = "";
                if (sap.FrameObj.GetSection(f, ref s, ref sa) != 0 || !catalog.ContainsKey(s)) continue;
                secOf[f] = s;
                string p1 = "", p2 = ""; double x = 0, y = 0, z1 = 0, z2 = 0;
                sap.FrameObj.GetPoints(f, ref p1, ref p2);
                sap.PointObj.GetCoordCartesian(p1, ref x, ref y, ref z1, "Global");
                sap.PointObj.GetCoordCartesian(p2, ref x, ref y, ref z2, "Global");
                z[f] = Math.Max(z1, z2);
            }
            Dictionary<string, string> lower = ColumnSizing.LowerMap(sap, secOf.Keys);
            // upper is derived from lower, so the two maps always describe the same stacking.
            Dictionary<string, string> upper = ColumnSizing.UpperMap(lower);
            Comparer<SizingSection> smaller = Comparer<SizingSection>.Create(ColumnSizing.Smaller);
            // Duplicate UniqueNames keep their first entry. Sorting by top elevation descending
            // means a column at 9000 mm is upgraded before the one at 6000 mm below it, so the
            // lower one's support check uses the new section.
            foreach (ColumnInfo col in columns.Where(c => c.UniqueName != null && secOf.ContainsKey(c.UniqueName))
                                              .GroupBy(c => c.UniqueName).Select(g => g.First()).OrderByDescending(c => z[c.UniqueName]))
            {
                SizingSection cur = catalog[secOf[col.UniqueName]];
                string above;
                // aboveSec is null when there is no upper frame or its section is not tracked.
                SizingSection aboveSec = ColumnSizing.Facing(upper.TryGetValue(col.UniqueName, out above) && secOf.ContainsKey(above)
                                                                 ? catalog[secOf[above]] : null, col.UniqueName);
                // The governing ratio is the worse ratio-to-limit pair, with limits floored at
                // 1e-6 to avoid dividing by zero. For example, 1.2/1.0 against 0.8/0.8 gives 1.2.
                double curRatio = Math.Max(col.JsMajorRatio / Math.Max(0.000001, settings.MajorRatioLimit),
                                            col.JsMinorRatio / Math.Max(0.000001, settings.MinorRatioLimit));
                // Candidates share the Designed flag and are more than 1 mm² larger. For sections
                // that are not designed, they also need no fewer bars and a bar diameter no more
                // than 0.01 smaller. The Smaller ordering puts the smallest step first.
                List<SizingSection> bigger = catalog.Values.Where(s => s.Designed == cur.Designed && s.Ag > cur.Ag + 1.0
                                                         && ColumnSizing.NoShrink(s, cur) && ColumnSizing.Supports(s, aboveSec)
                                                         && (cur.Designed || (s.NBars >= cur.NBars && s.BarDia >= cur.BarDia - 0.01)))
                                                  .OrderBy(s => s, smaller).ToList();
                if (bigger.Count == 0)
                {
                    result.FailedColumns++;
                    result.FailedReasons.Add("ستون " + col.Label + " در " + col.Story + ": مقطعِ بزرگ‌تری نیست");
                    continue;
                }
                // The smallest candidate whose downward chain has no blocker is taken.
                SizingSection next = bigger.FirstOrDefault(s => ColumnSizing.ChainBlocker(col.UniqueName, s,
                                                                   secOf, lower, catalog) == null);
                if (next == null)
                {
                    // The reason reported is the blocker for the smallest candidate only.
                    string why = ColumnSizing.ChainFailure(sap, ColumnSizing.ChainBlocker(col.UniqueName, bigger[0],
                                                           secOf, lower, catalog), secOf);
                    result.FailedColumns++;
                    result.FailedReasons.Add("ستون " + col.Label + " در " + col.Story + ": " + why);
                    ctx.Log("   ✖ " + col.Label + "/" + col.Story + ": " + why + " — ستون دست نخورد");
                    state.Report.Line("    ✖ " + col.Label + "/" + col.Story + ": " + why + " — ستون دست نخورد");
                    continue;
                }
                // A nonzero return leaves secOf unchanged, so lower columns still see the old
                // section.
                if (ColumnSizing.Assign(sap, col.UniqueName, next) != 0)
                {
                    result.FailedColumns++;
                    result.FailedReasons.Add("ستون " + col.Label + " در " + col.Story + ": SetSection " + next.Name);
                }
                else
                {
                    // Registering the name keeps later catalog[secOf[...]] lookups valid.
                    if (!catalog.ContainsKey(next.Name)) catalog[next.Name] = next;
                    secOf[col.UniqueName] = next.Name;
                    result.UpgradedColumns++;
                    // This is only an area-scaled estimate, not a new analysis. For example, 1.2 ×
                    // 250000/302500 ≈ 0.99 for 500×500 → 550×550.
                    double roughRatio = curRatio * cur.Ag / next.Ag; // تخمینِ نسبت از نسبتِ مساحتِ مقاطع
                    string step = "↗ پله: " + col.Label + "/" + col.Story + " " + cur.Name + " → " + next.Name +
                                  " (JS " + curRatio.ToString("0.00") + " ← ≈ " + roughRatio.ToString("0.00") + ")";
                    ctx.Log(step);
                    state.Report.Line("    " + step);
                    // The first callback logs each lower frame changed from section a to b. The
                    // second counts chain failures, so FailedColumns can exceed the number of
                    // input columns.
                    ColumnSizing.CascadeDown(sap, col.UniqueName, secOf, lower, catalog, null,
                        delegate(string f, string a, string b) {
                            string label2 = "", story2 = "";
                            sap.FrameObj.GetLabelFromName(f, ref label2, ref story2);
                            ctx.Log("   ↓ سلسله‌مراتب: " + label2 + "/" + story2 + " " + a + " → " + b);
                            state.Report.Line("      ↓ سلسله‌مراتب: " + label2 + "/" + story2 + " " + a + " → " + b);
                        }, delegate(string f, string why) {
                            result.FailedColumns++;
                            result.FailedReasons.Add(why);
                            ctx.Log("   ✖ سلسله‌مراتب: " + why);
                            state.Report.Line("      ✖ سلسله‌مراتب: " + why);
                        });
                }
            }
        }
        catch (Exception e)
        {
            // An exception stops the loop. Sections already assigned stay in the model, and the
            // partial result is still returned.
            ctx.Log("خطا در ارتقای ستون‌ها: " + e.Message);
            result.FailedReasons.Add("خطا: " + e.Message);
        }
        finally { sap.SetPresentUnits(originalUnits); }
        return result;
    }
}
