// Stand-in for the Delta design program and the Delta server (an optimization service that no package provides).
//   deltadesign design <bundle> <out> [--prior <changes.csv>]
//       proposes the bundle's frames at their current sizes (no optimization; an earlier design's sizes carry over):
//       changes.csv (frame lines as deltaexport --changes reads them), predicted.csv, summary.csv (the bundle's
//       concrete and steel quantities, mode, pass), seismic.csv (the spectrum factors as they are), report.html
//   deltadesign verdict <verify bundle> <design out>
//       verify-report.md in the verify bundle: the predicted sizes against the verify bundle's tables, and ETABS's own
//       design there (any ratio above 1 is a member the prediction passed and ETABS fails)
//   deltadesign serve <port>      the Delta server on 127.0.0.1 (DeltaServe.cs)
// The bundle's model is read through the ETABS API stand-in; the verdict reads the verify bundle's tables only.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

public static partial class DeltaDesign
{
    static readonly CultureInfo CI = CultureInfo.InvariantCulture;
    const double Steel = 7.85;   // t/m³

    static string F(double v) { return v.ToString("0.######", CI); }

    public static int Main(string[] args)
    {
        int pi = Array.IndexOf(args, "--prior");
        if (args.Length >= 3 && args[0] == "design")
            return Design(args[1], args[2], pi > 0 && pi + 1 < args.Length ? args[pi + 1] : null, "optimize", 0, 0, Console.Out);
        if (args.Length >= 3 && args[0] == "verdict") return Verdict(args[1], args[2], Console.Out);
        if (args.Length >= 2 && args[0] == "serve") return Serve(int.Parse(args[1], CI));
        Console.WriteLine("deltadesign design <bundle> <out> [--prior <changes.csv>] | verdict <verify bundle> <design out> | serve <port>");
        return 2;
    }

    internal static int Design(string bundle, string outDir, string prior, string mode, double steelPriceKg, double concretePriceM3, TextWriter log)
    {
        var sap = new ETABSv1.Helper().CreateObject("").SapModel;
        string edb = Path.Combine(bundle, "model", "model.EDB");
        if (sap.File.OpenFile(edb) != 0) { log.WriteLine("model not opened: " + edb); return 1; }
        sap.SetPresentUnits(ETABSv1.eUnits.kN_m_C);
        Directory.CreateDirectory(outDir);

        var carry = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
        if (prior != null && File.Exists(prior))
            foreach (var f in File.ReadAllLines(prior).Select(l => l.Split(',')).Where(f => f.Length >= 4 && f[0] == "frame"))
                carry[f[1]] = new[] { double.Parse(f[2], CI), double.Parse(f[3], CI) };
        Func<string, double[]> xyz = p => { double x = 0, y = 0, z = 0; sap.PointObj.GetCoordCartesian(p, ref x, ref y, ref z); return new[] { x, y, z }; };
        Func<string, double> bar = s => { double a = 0, d = 0; return sap.PropRebar.GetRebarProp(s, ref a, ref d) == 0 ? a : 0; };
        // quantity → before, after: concrete and walls m³, steel, column ties and beam stirrups t
        var q = new[] { "concrete", "walls", "steel", "ties", "beamties" }.ToDictionary(k => k, k => new double[2]);
        Action<string, double, double> add = (k, a, b) => { q[k][0] += a; q[k][1] += b; };

        var changes = new StringBuilder("# Delta design (stand-in): frames at their current sizes\n");
        var predicted = new StringBuilder("frame,b,d\n");
        int nf = 0, sized = 0; string[] frames = null;
        sap.FrameObj.GetNameList(ref nf, ref frames);
        foreach (var fr in frames ?? new string[0])
        {
            string sec = "", sauto = "", file = "", mat = "", notes = "", guid = ""; double d = 0, b = 0; int color = 0;
            sap.FrameObj.GetSection(fr, ref sec, ref sauto);
            if (sap.PropFrame.GetRectangle(sec, ref file, ref mat, ref d, ref b, ref color, ref notes, ref guid) != 0) continue;
            double[] now = carry.TryGetValue(fr, out var c) ? c : new[] { b, d };
            changes.Append("frame," + fr + "," + F(now[0]) + "," + F(now[1]) + "\n");
            predicted.Append(fr + "," + F(now[0]) + "," + F(now[1]) + "\n");
            sized++;
            string pi = "", pj = "";
            sap.FrameObj.GetPoints(fr, ref pi, ref pj);
            double len = Math.Sqrt(xyz(pi).Zip(xyz(pj), (u, v) => (u - v) * (u - v)).Sum());
            add("concrete", b * d * len, now[0] * now[1] * len);
            int type = 0;
            sap.PropFrame.GetTypeRebar(sec, ref type);
            if (type == 1)
            {
                string ml = "", mt = "", size = "", tie = ""; int pat = 0, conf = 0, nc = 0, n3 = 0, n2 = 0, t2 = 0, t3 = 0; double cover = 0, s = 0; bool des = false;
                sap.PropFrame.GetRebarColumn(sec, ref ml, ref mt, ref pat, ref conf, ref cover, ref nc, ref n3, ref n2, ref size, ref tie, ref s, ref t2, ref t3, ref des);
                double bars = (nc > 0 ? nc : 2 * (n3 + n2) - 4) * bar(size) * len * Steel;
                add("steel", bars, bars);
                // one tie set: the legs along 2 span the width, those along 3 the depth, inside the cover
                Func<double, double, double> set = (w, h) => (t2 * (w - 2 * cover) + t3 * (h - 2 * cover)) * bar(tie) * Steel;
                if (s > 0) add("ties", set(b, d) * len / s, set(now[0], now[1]) * len / s);
            }
            else if (type == 2)
            {
                string ml = "", mt = ""; double ct = 0, cb = 0, tl = 0, tr = 0, bl = 0, br = 0;
                sap.PropFrame.GetRebarBeam(sec, ref ml, ref mt, ref ct, ref cb, ref tl, ref tr, ref bl, ref br);
                double bars = ((tl + tr) / 2 + (bl + br) / 2) * len * Steel;
                add("steel", bars, bars);
                // stirrups at the minimum Av/s = 0.35·b/fyt (fyt 420 MPa), one closed hoop of 2(b + d) a set
                add("beamties", 0.35 * b / 420 * (b + d) * len * Steel, 0.35 * now[0] / 420 * (now[0] + now[1]) * len * Steel);
            }
        }

        int na = 0; string[] areas = null;
        sap.AreaObj.GetNameList(ref na, ref areas);
        foreach (var an in areas ?? new string[0])
        {
            var o = ETABSv1.eAreaDesignOrientation.Null; string prop = "", mat = "", notes = "", guid = ""; double th = 0; int color = 0, np = 0; string[] pts = null;
            var pt = ETABSv1.eWallPropType.Specified; var sh = ETABSv1.eShellType.ShellThin;
            sap.AreaObj.GetDesignOrientation(an, ref o);
            sap.AreaObj.GetProperty(an, ref prop);
            if (o != ETABSv1.eAreaDesignOrientation.Wall || sap.PropArea.GetWall(prop, ref pt, ref sh, ref mat, ref th, ref color, ref notes, ref guid) != 0) continue;
            sap.AreaObj.GetPoints(an, ref np, ref pts);
            // the polygon's area: half the length of the summed corner cross products
            var p = pts.Take(np).Select(xyz).ToList(); var n = new double[3];
            for (int i = 0; i < p.Count; i++)
            {
                double[] a = p[i], e = p[(i + 1) % p.Count];
                n[0] += a[1] * e[2] - a[2] * e[1]; n[1] += a[2] * e[0] - a[0] * e[2]; n[2] += a[0] * e[1] - a[1] * e[0];
            }
            double vol = th * Math.Sqrt(n.Sum(x => x * x)) / 2;
            add("walls", vol, vol);
        }

        var seismic = new StringBuilder("# spectrum factors as in the bundle\n");
        int nrs = 0; string[] rs = null;
        sap.LoadCases.GetNameList(ref nrs, ref rs, ETABSv1.eLoadCaseType.ResponseSpectrum);
        foreach (var lc in rs ?? new string[0])
        {
            int nl = 0; string[] ln = null, fn = null, cs = null; double[] sf = null, ang = null;
            if (sap.LoadCases.ResponseSpectrum.GetLoads(lc, ref nl, ref ln, ref fn, ref sf, ref cs, ref ang) == 0 && nl > 0)
                seismic.Append("spectrum," + lc + "," + F(sf[0]) + "\n");
        }

        var summary = new StringBuilder();
        foreach (var kv in q) summary.Append(kv.Key + "0," + F(kv.Value[0]) + "\n" + kv.Key + "1," + F(kv.Value[1]) + "\n");
        if (concretePriceM3 > 0) summary.Append("concretePriceM3," + F(concretePriceM3) + "\n");
        if (steelPriceKg > 0) summary.Append("steelPriceKg," + F(steelPriceKg) + "\n");
        summary.Append("mode," + mode + "\nframes," + sized + "\npass," + (sized > 0 ? 1 : 0) + "\n");
        var html = "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Delta design</title></head><body><h1>Delta design (stand-in)</h1><table>"
            + string.Concat(summary.ToString().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => "<tr><td>" + l.Replace(",", "</td><td>") + "</td></tr>"))
            + "</table></body></html>\n";
        var utf8 = new UTF8Encoding(false);
        File.WriteAllText(Path.Combine(outDir, "changes.csv"), changes.ToString(), utf8);
        File.WriteAllText(Path.Combine(outDir, "predicted.csv"), predicted.ToString(), utf8);
        File.WriteAllText(Path.Combine(outDir, "summary.csv"), summary.ToString(), utf8);
        File.WriteAllText(Path.Combine(outDir, "seismic.csv"), seismic.ToString(), utf8);
        File.WriteAllText(Path.Combine(outDir, "report.html"), html, utf8);
        log.WriteLine("design: " + sized + " frames at their current sizes → " + outDir);
        return 0;
    }

    /// <summary>a CSV table as rows of header → value; null when the file is missing</summary>
    static List<Dictionary<string, string>> Rows(string file)
    {
        if (!File.Exists(file)) return null;
        var lines = File.ReadAllLines(file).Where(l => l.Trim().Length > 0).Select(l => l.Split(',').Select(x => x.Trim().Trim('"')).ToArray()).ToList();
        return lines.Skip(1).Select(r => lines[0].Select((h, i) => new { h, v = i < r.Length ? r[i] : "" })
            .GroupBy(x => x.h).ToDictionary(g => g.Key, g => g.First().v)).ToList();
    }

    internal static int Verdict(string verify, string design, TextWriter log)
    {
        var pred = Rows(Path.Combine(design, "predicted.csv"));
        if (pred == null) { log.WriteLine("no predicted.csv in " + design); return 1; }
        string t = Path.Combine(verify, "tables");
        var sectionOf = (Rows(Path.Combine(t, "Frame_Assignments___Summary.csv")) ?? new List<Dictionary<string, string>>())
            .GroupBy(r => r["UniqueName"]).ToDictionary(g => g.Key, g => g.First()["Section"]);
        var secs = (Rows(Path.Combine(t, "Frame_Section_Property_Definitions___Concrete_Rectangular.csv")) ?? new List<Dictionary<string, string>>())
            .GroupBy(r => r["Name"]).ToDictionary(g => g.Key, g => g.First());
        var bad = new List<string>();
        foreach (var p in pred)
        {
            string fr = p["frame"];
            if (!sectionOf.TryGetValue(fr, out var s) || !secs.TryGetValue(s, out var r))
                bad.Add("- frame " + fr + ": predicted " + p["b"] + " × " + p["d"] + ", no rectangular section in ETABS");
            else if (Math.Abs(double.Parse(p["b"], CI) - double.Parse(r["Width"], CI)) > 0.001 || Math.Abs(double.Parse(p["d"], CI) - double.Parse(r["Depth"], CI)) > 0.001)
                bad.Add("- frame " + fr + ": predicted " + p["b"] + " × " + p["d"] + ", ETABS " + r["Width"] + " × " + r["Depth"]);
        }
        var results = Directory.Exists(t) ? Directory.GetFiles(t, "Concrete_*.csv").Where(f => !f.Contains("Preferences") && !f.Contains("Overwrites")) : new string[0];
        foreach (var f in results)
            foreach (var r in Rows(f))
                foreach (var kv in r.Where(kv => kv.Key.IndexOf("Ratio", StringComparison.OrdinalIgnoreCase) >= 0))
                    if (double.TryParse(kv.Value, NumberStyles.Float, CI, out double v) && v > 1)
                        bad.Add("- ETABS design " + Path.GetFileNameWithoutExtension(f) + ": " + (r.TryGetValue("UniqueName", out var u) ? u : "?") + " " + kv.Key + " " + kv.Value + " > 1");
        File.WriteAllText(Path.Combine(verify, "verify-report.md"), "# Delta verdict (stand-in)\n\nverdict: " + (bad.Count == 0 ? "accepted" : "rejected")
            + "\nframes: " + pred.Count + "\nmismatches: " + bad.Count + "\n\n" + string.Join("\n", bad) + "\n", new UTF8Encoding(false));
        log.WriteLine("verdict: " + (bad.Count == 0 ? "accepted" : "rejected, " + bad.Count + " mismatches"));
        return 0;
    }
}
