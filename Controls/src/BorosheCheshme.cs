using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Etabs.Sdk;
using ETABSv1;

/// <summary>حدهای نسبتِ برشِ چشمه</summary>
public class BorosheCheshmeSettings
{
    public double MajorRatioLimit = 1.0;
    public double MinorRatioLimit = 1.0;
}

/// <summary>گزارشِ یک کنترل، خط به خط</summary>
public class ControlReport
{
    public readonly List<string> Lines = new List<string>();

    public void Line(string line) { Lines.Add(line); }

    public override string ToString() { return string.Join(Environment.NewLine, Lines); }
}

/// <summary>نتیجهٔ کنترلِ برش چشمه</summary>
public class BorosheCheshmeState
{
    public readonly ControlReport Report = new ControlReport();
    /// <summary>همهٔ اتصال‌ها (جز ستون‌های معافِ داخلِ دیوار) در دورِ آخر قبول شدند</summary>
    public bool Passed;
}

/// <summary>ستونی که اتصالش از حدِ نسبت گذشته است</summary>
public class ColumnInfo
{
    public string UniqueName, Label, Story;
    public double JsMajorRatio, JsMinorRatio;
}

/// <summary>نتیجهٔ یک دورِ ارتقای ستون‌ها</summary>
public class OptimizationResult
{
    public int UpgradedColumns, FailedColumns;
    public readonly List<string> FailedReasons = new List<string>();
}

/// <summary>
/// کنترلِ برش چشمه: تحلیل و طراحیِ بتن، همهٔ بارها برای خروجی، جدولِ Joint Envelope، اتصال‌های بیش از حد،
/// کنار گذاشتنِ ستون‌های داخلِ دیوارِ برشی و ارتقای یک پله‌ای بقیه؛ سپس دوباره تحلیل، طراحی و خواندن تا
/// وقتی ستونی ارتقا یافته و اتصالی هنوز رد است (حداکثر Rounds دور).
/// </summary>
public static class BorosheCheshme
{
    /// <summary>بیشترین تعدادِ دورِ تحلیل و خواندن</summary>
    const int Rounds = 4;

    public static BorosheCheshmeState Run(ControlContext ctx, cSapModel sap, BorosheCheshmeSettings settings)
    {
        var state = new BorosheCheshmeState();
        CultureInfo ci = CultureInfo.InvariantCulture;
        state.Report.Line("کنترلِ برش چشمه — حدِ نسبت: اصلی " + settings.MajorRatioLimit.ToString(ci) + "، فرعی " + settings.MinorRatioLimit.ToString(ci));
        int upgraded = 0;
        try
        {
            string code = "";
            if (sap.DesignConcrete.GetCode(ref code) == 0 && !string.IsNullOrEmpty(code)) DesignPreferences.ActiveCode = code;
            string model = sap.GetModelFilename(true);
            string csv = Path.Combine(string.IsNullOrEmpty(model) ? Path.GetTempPath() : Path.GetDirectoryName(model),
                                      Path.GetFileNameWithoutExtension(model ?? "") + "_JointEnvelope.csv");
            Dictionary<string, string> inWall = InWallColumns.On(ctx) ? InWallColumns.Find(ctx, sap) : new Dictionary<string, string>();
            for (int round = 1; ; round++)
            {
                // Only the analyses after an upgrade are counted for JointSizing.
                if (round > 1) JointSizing.Analyses++;
                int ret = sap.Analyze.RunAnalysis();
                if (ret == 0) ret = sap.DesignConcrete.StartDesign();
                if (ret != 0) throw new Exception("تحلیل یا طراحی انجام نشد — کد: " + ret);
                if (!LoadCaseSelection.SelectAllForOutput(ctx, sap)) state.Report.Line("⚠ همهٔ بارها برای خروجی انتخاب نشد");
                JointEnvelope.Export(ctx, sap, state, csv);
                var failing = new List<ColumnInfo>();
                foreach (string row in JointEnvelope.AnalyzeJSRatios(ctx, csv, settings.MajorRatioLimit, settings.MinorRatioLimit))
                {
                    string[] p = row.Split('|');
                    string wall;
                    if (inWall.TryGetValue(p[2], out wall))
                    {
                        if (round == 1) state.Report.Line("  ستونِ " + p[1] + " در " + p[0] + ": " + InWallColumns.Note(wall));
                        continue;
                    }
                    failing.Add(new ColumnInfo { Story = p[0], Label = p[1], UniqueName = p[2],
                                                 JsMajorRatio = double.Parse(p[3], ci), JsMinorRatio = double.Parse(p[4], ci) });
                }
                if (failing.Count == 0)
                {
                    state.Passed = true;
                    state.Report.Line("✔ برش چشمه در همهٔ اتصال‌ها قبول شد" + (upgraded > 0 ? " (پس از ارتقای " + upgraded + " ستون)" : ""));
                    break;
                }
                state.Report.Line("دورِ " + round + ": " + failing.Count + " اتصال رد شد");
                foreach (ColumnInfo c in failing)
                    state.Report.Line("  ✖ " + c.Label + "/" + c.Story + ": JS " + c.JsMajorRatio.ToString("0.00", ci) + " / " + c.JsMinorRatio.ToString("0.00", ci));
                if (round == Rounds)
                {
                    state.Report.Line("✖ پس از " + Rounds + " دور، اتصال‌های بالا رد ماندند");
                    break;
                }
                OptimizationResult r = JointSizing.Upgrade(ctx, sap, state, settings, failing);
                upgraded += r.UpgradedColumns;
                foreach (string why in r.FailedReasons) state.Report.Line("  ارتقا نشد: " + why);
                if (r.UpgradedColumns == 0)
                {
                    state.Report.Line("✖ ستونی ارتقا نیافت؛ اتصال‌های بالا رد ماندند");
                    break;
                }
            }
            if (upgraded > 0 && sap.File.Save() == 0) state.Report.Line("مدل با " + upgraded + " ستونِ ارتقایافته ذخیره شد");
        }
        catch (Exception e)
        {
            ctx.Log("✖ " + e.Message);
            state.Report.Line("✖ " + e.Message);
        }
        return state;
    }
}
