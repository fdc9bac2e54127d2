using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;

/// <summary>مقطعِ مستطیلیِ بتنیِ ستون در کاتالوگِ ارتقا (در واحدِ N، mm)</summary>
public class SizingSection
{
    /// <summary>نامِ مقطع، و مقطعِ مدل که مصالح، میلگرد و اصلاح‌کننده‌هایش به مقطعِ تازه می‌رسد</summary>
    public string Name, From, Material, BarSize;
    /// <summary>عرض (t2، در امتدادِ محور ۳)، عمق (t3)، پوشش، قطر و مساحتِ یک میلگرد</summary>
    public double B, H, Cover, BarDia, BarArea;
    /// <summary>میلگردهای وجهِ موازیِ محور ۳ (روی عرض) و محور ۲ (روی عمق)، با گوشه‌ها</summary>
    public int N3, N2;
    /// <summary>میلگرد را ایتبس طراحی می‌کند (نه کنترلِ میلگردِ داده‌شده)</summary>
    public bool Designed;

    public double Ag { get { return B * H; } }
    public int NBars { get { return 2 * (N3 + N2) - 4; } }
}

/// <summary>
/// قاعده‌های ارتقای مقطعِ ستون برای JointSizing: کاتالوگ، جفتِ ستون‌های روی هم و زنجیرهٔ ستون‌های پایینی.
/// </summary>
public static class ColumnSizing
{
    /// <summary>کلیدِ قابِ خمشیِ ویژه: سقفِ ρ = ۶٪ و hx ≤ 350 mm (ACI 18.7.4.1، 18.7.5.2)؛ خاموش: ρ ≤ ۸٪ بی سقفِ hx</summary>
    public const string SpecialKey = "SpecialMomentFrame";

    /// <summary>پلهٔ ابعاد (mm)</summary>
    const double Step = 50;

    /// <summary>ستون‌هایی که ستونِ بالایشان ۹۰ درجه چرخیده است (از آخرین LowerMap)</summary>
    static readonly HashSet<string> Turned = new HashSet<string>();

    public static double RhoCap(ControlContext ctx) { return ctx.GetBool(SpecialKey, true) ? 0.06 : 0.08; }

    public static double HxCap(ControlContext ctx) { return ctx.GetBool(SpecialKey, true) ? 350 : double.MaxValue; }

    /// <summary>مقطع‌های مستطیلیِ بتنی (با میلگردِ ستون) که ستون‌های خودِ مدل دارند</summary>
    public static Dictionary<string, SizingSection> Catalog(cSapModel sap)
    {
        var cat = new Dictionary<string, SizingSection>();
        int n = 0; string[] fs = null;
        sap.FrameObj.GetNameList(ref n, ref fs);
        foreach (string f in fs ?? new string[0])
        {
            eFrameDesignOrientation o = eFrameDesignOrientation.Null;
            string s = "", sa = "";
            if (sap.FrameObj.GetDesignOrientation(f, ref o) != 0 || o != eFrameDesignOrientation.Column
                || sap.FrameObj.GetSection(f, ref s, ref sa) != 0 || cat.ContainsKey(s)) continue;
            string file = "", mat = "", notes = "", guid = "", ml = "", mc = "", bar = "", tie = "";
            double t3 = 0, t2 = 0, cover = 0, sp = 0, area = 0, dia = 0;
            int color = 0, pat = 0, conf = 0, nc = 0, n3 = 0, n2 = 0, l2 = 0, l3 = 0; bool designed = false;
            if (sap.PropFrame.GetRectangle(s, ref file, ref mat, ref t3, ref t2, ref color, ref notes, ref guid) != 0
                || sap.PropFrame.GetRebarColumn(s, ref ml, ref mc, ref pat, ref conf, ref cover, ref nc, ref n3, ref n2,
                                                ref bar, ref tie, ref sp, ref l2, ref l3, ref designed) != 0) continue;
            sap.PropRebar.GetRebarProp(bar, ref area, ref dia);
            cat[s] = new SizingSection { Name = s, From = s, Material = mat, BarSize = bar, B = t2, H = t3, Cover = cover,
                                         BarDia = dia, BarArea = area, N3 = n3, N2 = n2, Designed = designed };
        }
        return cat;
    }

    /// <summary>
    /// کاتالوگ به‌علاوهٔ اندازه‌های یک پله از هم، از هر مقطع تا بزرگ‌ترین عرض و عمقِ هم‌گروه‌هایش (همان
    /// مصالح و همان طراحی/کنترل). میلگردِ هر وجه آن‌قدر زیاد می‌شود که فاصله از hx نگذرد؛ اگر ρ از سقف
    /// بگذرد، آن اندازه کنار می‌رود. نامی که در مدل هست ساخته نمی‌شود.
    /// </summary>
    public static Dictionary<string, SizingSection> Expand(cSapModel sap, Dictionary<string, SizingSection> catalog,
                                                          double rhoCap, double hxCap)
    {
        var all = new Dictionary<string, SizingSection>(catalog);
        foreach (SizingSection t in catalog.Values)
        {
            var group = catalog.Values.Where(s => s.Material == t.Material && s.Designed == t.Designed).ToList();
            double maxB = group.Max(s => s.B), maxH = group.Max(s => s.H);
            for (double b = t.B; b <= maxB + 0.5; b += Step)
                for (double h = t.H; h <= maxH + 0.5; h += Step)
                {
                    if (group.Any(s => Math.Abs(s.B - b) < 0.5 && Math.Abs(s.H - h) < 0.5)) continue;
                    var s2 = new SizingSection { From = t.Name, Material = t.Material, BarSize = t.BarSize, B = b, H = h, Cover = t.Cover,
                                                 BarDia = t.BarDia, BarArea = t.BarArea, Designed = t.Designed,
                                                 N3 = Math.Max(t.N3, Bars(b, t, hxCap)), N2 = Math.Max(t.N2, Bars(h, t, hxCap)) };
                    if (s2.NBars * s2.BarArea > rhoCap * s2.Ag) continue;
                    s2.Name = "C" + Cm(b) + "X" + Cm(h) + (t.Designed ? "" : "-" + s2.NBars + "T" + t.BarSize);
                    string file = "", mat = "", notes = "", guid = ""; double t3 = 0, t2 = 0; int color = 0;
                    if (all.ContainsKey(s2.Name)
                        || sap.PropFrame.GetRectangle(s2.Name, ref file, ref mat, ref t3, ref t2, ref color, ref notes, ref guid) == 0) continue;
                    all[s2.Name] = s2;
                }
        }
        return all;
    }

    /// <summary>کمترین تعداد میلگرد روی وجهی به طولِ side که فاصلهٔ مرکز به مرکزشان از hx نگذرد</summary>
    static int Bars(double side, SizingSection t, double hx)
    {
        return (int)Math.Ceiling((side - 2 * t.Cover - t.BarDia) / hx - 1e-9) + 1;
    }

    static string Cm(double mm) { return (mm / 10).ToString("0.#", CultureInfo.InvariantCulture); }

    /// <summary>
    /// ستون ← ستونِ زیرش (پایینِ یکی همان نقطهٔ بالای دیگری)؛ چرخشِ ۹۰ درجهٔ ستونِ بالا برای Facing ثبت می‌شود.
    /// </summary>
    public static Dictionary<string, string> LowerMap(cSapModel sap, IEnumerable<string> frames)
    {
        var top = new Dictionary<string, string>();
        var bottom = new Dictionary<string, string>();
        var angle = new Dictionary<string, double>();
        foreach (string f in frames)
        {
            eFrameDesignOrientation o = eFrameDesignOrientation.Null;
            string p1 = "", p2 = ""; double x = 0, y = 0, z1 = 0, z2 = 0, a = 0; bool adv = false;
            if (sap.FrameObj.GetDesignOrientation(f, ref o) != 0 || o != eFrameDesignOrientation.Column
                || sap.FrameObj.GetPoints(f, ref p1, ref p2) != 0) continue;
            sap.PointObj.GetCoordCartesian(p1, ref x, ref y, ref z1, "Global");
            sap.PointObj.GetCoordCartesian(p2, ref x, ref y, ref z2, "Global");
            top[z1 > z2 ? p1 : p2] = f;
            bottom[f] = z1 > z2 ? p2 : p1;
            sap.FrameObj.GetLocalAxes(f, ref a, ref adv);
            angle[f] = a;
        }
        var lower = new Dictionary<string, string>();
        Turned.Clear();
        foreach (var kv in bottom)
        {
            string l;
            if (!top.TryGetValue(kv.Value, out l)) continue;
            lower[kv.Key] = l;
            if (Math.Abs(Math.Abs(angle[kv.Key] - angle[l]) % 180 - 90) < 1) Turned.Add(l);
        }
        return lower;
    }

    /// <summary>ستون ← ستونِ رویش</summary>
    public static Dictionary<string, string> UpperMap(Dictionary<string, string> lower)
    {
        var upper = new Dictionary<string, string>();
        foreach (var kv in lower) upper[kv.Value] = kv.Key;
        return upper;
    }

    /// <summary>کوچک‌تر اول: مساحت، سپس ضلعِ بزرگ‌تر (مربعی‌تر اول)، سپس نام</summary>
    public static int Smaller(SizingSection a, SizingSection b)
    {
        int c = a.Ag.CompareTo(b.Ag);
        if (c == 0) c = Math.Max(a.B, a.H).CompareTo(Math.Max(b.B, b.H));
        return c != 0 ? c : string.CompareOrdinal(a.Name, b.Name);
    }

    /// <summary>مقطعِ ستونِ بالا در جهتِ محورهای ستونِ column (جابه‌جاییِ عرض و عمق اگر ۹۰ درجه چرخیده باشد)</summary>
    public static SizingSection Facing(SizingSection above, string column)
    {
        if (above == null || !Turned.Contains(column)) return above;
        return new SizingSection { Name = above.Name, From = above.From, Material = above.Material, BarSize = above.BarSize,
                                   B = above.H, H = above.B, Cover = above.Cover, BarDia = above.BarDia, BarArea = above.BarArea,
                                   N3 = above.N2, N2 = above.N3, Designed = above.Designed };
    }

    /// <summary>مقطعِ تازه در هیچ ضلع از مقطعِ فعلی کوچک‌تر نیست</summary>
    public static bool NoShrink(SizingSection s, SizingSection cur)
    {
        return s.B >= cur.B - 0.5 && s.H >= cur.H - 0.5;
    }

    /// <summary>مقطعِ تازه ستونِ بالا (در جهتِ همین ستون) را در هر دو ضلع در بر می‌گیرد؛ بی ستونِ بالا همیشه</summary>
    public static bool Supports(SizingSection s, SizingSection above)
    {
        return above == null || NoShrink(s, above);
    }

    /// <summary>کوچک‌ترین مقطعی که ستونِ پایینی با مقطعِ cur برای پشتیبانی از up می‌گیرد (null: نیست)</summary>
    static SizingSection Follow(SizingSection cur, SizingSection up, Dictionary<string, SizingSection> catalog)
    {
        return catalog.Values.Where(s => s.Designed == cur.Designed && NoShrink(s, cur) && Supports(s, up)
                                         && (cur.Designed || (s.NBars >= cur.NBars && s.BarDia >= cur.BarDia - 0.01)))
                             .OrderBy(s => s, Comparer<SizingSection>.Create(Smaller)).FirstOrDefault();
    }

    /// <summary>نخستین ستونِ زیرِ column که نمی‌تواند همراهِ مقطعِ s شود؛ null اگر همهٔ زنجیره می‌تواند</summary>
    public static string ChainBlocker(string column, SizingSection s, Dictionary<string, string> secOf,
                                      Dictionary<string, string> lower, Dictionary<string, SizingSection> catalog)
    {
        string l;
        while (lower.TryGetValue(column, out l) && secOf.ContainsKey(l))
        {
            SizingSection cur = catalog[secOf[l]], up = Facing(s, l);
            if (Supports(cur, up)) return null;
            s = Follow(cur, up, catalog);
            if (s == null) return l;
            column = l;
        }
        return null;
    }

    /// <summary>جمله‌ای که می‌گوید چرا ستونِ پایینیِ blocker همراه نمی‌شود</summary>
    public static string ChainFailure(cSapModel sap, string blocker, Dictionary<string, string> secOf)
    {
        string sec;
        return Where(sap, blocker) + " با مقطعِ " + (secOf.TryGetValue(blocker ?? "", out sec) ? sec : "?") +
               " مقطعِ هم‌خوانی برای همراهی با ستونِ بالا ندارد";
    }

    static string Where(cSapModel sap, string frame)
    {
        string label = "", story = "";
        sap.FrameObj.GetLabelFromName(frame, ref label, ref story);
        return "ستونِ زیرینِ " + label + " در " + story;
    }

    /// <summary>مقطعِ s را به قاب می‌دهد (اگر در مدل نیست، از مقطعِ From ساخته می‌شود)؛ کدِ ایتبس</summary>
    public static int Assign(cSapModel sap, string frame, SizingSection s)
    {
        string file = "", mat = "", notes = "", guid = ""; double t3 = 0, t2 = 0; int color = 0;
        if (sap.PropFrame.GetRectangle(s.Name, ref file, ref mat, ref t3, ref t2, ref color, ref notes, ref guid) != 0)
        {
            string ml = "", mc = "", bar = "", tie = ""; double cover = 0, sp = 0;
            int pat = 0, conf = 0, nc = 0, n3 = 0, n2 = 0, l2 = 0, l3 = 0; bool designed = false;
            double[] mods = null;
            sap.PropFrame.GetRebarColumn(s.From, ref ml, ref mc, ref pat, ref conf, ref cover, ref nc, ref n3, ref n2,
                                         ref bar, ref tie, ref sp, ref l2, ref l3, ref designed);
            sap.PropFrame.GetModifiers(s.From, ref mods);
            int r = sap.PropFrame.SetRectangle(s.Name, s.Material, s.H, s.B, -1, "", "");
            if (r == 0) r = sap.PropFrame.SetRebarColumn(s.Name, ml, mc, pat, conf, cover, nc, s.N3, s.N2, bar, tie, sp, l2, l3, designed);
            if (r == 0 && mods != null) r = sap.PropFrame.SetModifiers(s.Name, ref mods);
            if (r != 0) return r;
        }
        return sap.FrameObj.SetSection(frame, s.Name, eItemType.Objects, 0, 0);
    }

    /// <summary>
    /// ستون‌های زیرِ column را تا جایی که لازم است به کوچک‌ترین مقطعِ پشتیبانِ مقطعِ تازهٔ بالایشان می‌برد؛
    /// هر تغییر به changed (قاب، مقطعِ قبلی، مقطعِ تازه) و هر شکست به failed (قاب، دلیل) می‌رود و زنجیره را می‌بندد.
    /// say (اختیاری) جایی را که زنجیره بی‌تغییر تمام می‌شود می‌گوید.
    /// </summary>
    public static void CascadeDown(cSapModel sap, string column, Dictionary<string, string> secOf, Dictionary<string, string> lower,
                                   Dictionary<string, SizingSection> catalog, Action<string> say,
                                   Action<string, string, string> changed, Action<string, string> failed)
    {
        SizingSection s = catalog[secOf[column]];
        string l;
        while (lower.TryGetValue(column, out l) && secOf.ContainsKey(l))
        {
            SizingSection cur = catalog[secOf[l]], up = Facing(s, l);
            if (Supports(cur, up))
            {
                if (say != null) say(Where(sap, l) + " مقطعِ بالا را در بر دارد");
                return;
            }
            s = Follow(cur, up, catalog);
            if (s == null) { failed(l, ChainFailure(sap, l, secOf)); return; }
            if (Assign(sap, l, s) != 0) { failed(l, Where(sap, l) + ": SetSection " + s.Name); return; }
            secOf[l] = s.Name;
            changed(l, cur.Name, s.Name);
            column = l;
        }
    }
}
