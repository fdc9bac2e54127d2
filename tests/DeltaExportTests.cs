using System;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>The bundle exporter run through DeltaExport.Main on small stand-in models made here.</summary>
public class DeltaExportTests : IDisposable
{
    // one story: four columns, four beams at z 3, a wall on y 0 (pier P1) and an RW wall on x 0
    const string Model = @"ETABS 21.0.0 stand-in model
units,N_mm_C
story,Story1,3
material,C30,30000
point,1,0,0,0
point,2,6,0,0
point,3,6,5,0
point,4,0,5,0
point,5,0,0,3
point,6,6,0,3
point,7,6,5,3
point,8,0,5,3
spring,3,0,0,50000,0,0,0
framesec,C40,C30,0.4,0.4
colrebar,C40,A615,A615,1,1,0.04,0,3,3,20,10,0.15,2,2,0
framesec,B30,C30,0.5,0.3
beamrebar,B30,A615,A615,0.05,0.06,0,0,0,0
wall,W25,C30,0.25
frame,C1,1,5,C40,Column,C1,Story1
frame,C2,2,6,C40,Column,C2,Story1
frame,C3,3,7,C40,Column,C3,Story1
frame,C4,4,8,C40,Column,C4,Story1
frame,B1,5,6,B30,Beam,B1,Story1
frame,B2,6,7,B30,Beam,B2,Story1
frame,B3,7,8,B30,Beam,B3,Story1
frame,B4,8,5,B30,Beam,B4,Story1
area,W1,W25,Wall,P1,W1,Story1,1,2,6,5
area,W3,W25,Wall,RW1,W3,Story1,4,1,5,8
pattern,Dead,Dead
pattern,EQX,Seismic
case,Dead,LinearStatic
case,EQX,LinearStatic
case,Modal,Modal
periods,Modal,0.6,0.3
case,SpecX,ResponseSpectrum
rsload,SpecX,U1,Spec,9.81,Global,0
rsload,SpecX,U2,Spec,2.943,Global,0
rsecc,SpecX,0.05
combo,DE,LoadCase,Dead,1.2
table,Load Pattern Definitions - Auto Seismic - User Coefficient,Name,Dir,EccRatio,TopStory,BottomStory,C,K
row,EQX,X,0.05,Story1,Base,0.1,1
table,Concrete Frame Design Preferences - ACI 318-14,Design System Rho
row,1
table,Shear Wall Design Preferences - ACI 318-14,Rho
row,1
";

    readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    public void Dispose() { try { Directory.Delete(dir, true); } catch (IOException) { } }

    /// <summary>writes the model (with extra records, a pack values file and named side files) and returns its path</summary>
    string Make(string extra = "", string pack = null, params string[] files)
    {
        Directory.CreateDirectory(Path.Combine(dir, "m"));
        string edb = Path.Combine(dir, "m", "model.EDB");
        File.WriteAllText(edb, Model + extra);
        if (pack != null) File.WriteAllText(Path.Combine(dir, "m", "_pack_values.json"), pack);
        for (int i = 0; i + 1 < files.Length; i += 2) File.WriteAllText(Path.Combine(dir, files[i]), files[i + 1]);
        return edb;
    }

    string B(params string[] p) { return Path.Combine(new[] { dir, "b" }.Concat(p).ToArray()); }
    string[] Saved(params string[] sub) { return File.ReadAllLines(B(sub.Concat(new[] { "model", "model.EDB" }).ToArray())); }

    [Fact]
    public void ExportWritesTheWholeBundle()
    {
        // point 4 has a coupled spring: only its diagonal (U1U1, U2U2, … R3R3) is written
        string edb = Make("springc,4,1000,1,2000,2,3,3000,4,5,6,4000,7,8,9,10,5000,11,12,13,14,15,6000\n");
        File.WriteAllText(Path.ChangeExtension(edb, ".$et"), "companion");
        Assert.Equal(0, DeltaExport.Main(new[] { edb, B(), "--no-fifty", "--no-wall25" }));
        foreach (var f in new[] { "model/model.EDB", "model/model.$et", "export.log", "manifest.json", "tables/_index-model.txt", "tables/_index-piers.txt",
                                  "tables/Joint_Springs_API.csv", "tables/Story_Definitions.csv", "tables/Pier_Forces.csv" }
                         .Concat(new[] { "joints", "disp", "react", "forces", "offsets", "periods" }.Select(r => "results/" + r + ".csv")))
            Assert.True(File.Exists(B(f)), f);
        Assert.Equal(new[] { "0.6", "0.3" }, File.ReadAllLines(B("results", "periods.csv")));
        Assert.Contains("3,0,0,50000,0,0,0,No", File.ReadAllLines(B("tables", "Joint_Springs_API.csv")));
        Assert.Contains("4,1000,2000,3000,4000,5000,6000,Yes", File.ReadAllLines(B("tables", "Joint_Springs_API.csv")));
        Assert.Contains("\"cases\": [\"Dead\", \"EQX\", \"SpecX\"]", File.ReadAllText(B("manifest.json")));
        Assert.Contains("\"databaseUnits\": \"N_mm_C\"", File.ReadAllText(B("manifest.json")));
        Assert.Contains("solver,0,0,0,0,0,Dead", Saved());
        // 4 columns + 4 beams, two stations each, per case
        Assert.Equal(1 + 3 * 16, File.ReadAllLines(B("results", "forces.csv")).Length);
        Assert.DoesNotContain(File.ReadAllLines(B("tables", "_index-model.txt")), l => l.Contains("Shear Wall Design"));

        Assert.Equal(2, DeltaExport.Main(new[] { edb }));
        File.WriteAllText(edb, "not a model");
        Assert.Equal(1, DeltaExport.Main(new[] { edb, B() }));
    }

    [Fact]
    public void ChangeLinesEditTheSavedModel()
    {
        string edb = Make("", null, "c.csv", "# all kinds\nwallprop,W30,W25,0.3\narea,W1,W30\nrelease,B2\nareamod,W3,0.7\njmod,C4,0.01\n"
            + "frame,B3,0.35,0.6\nframe,C1,0.5,0.5,col,4,4,25,10,0.1,3,3,1\nframe,C2,0.5,0.5,col,4,4,25,10,0.1,3,3,1\nframe,C3,0.5,0.5\nnothing,B1\n");
        Assert.Equal(0, DeltaExport.Main(new[] { edb, B(), "--changes", Path.Combine(dir, "c.csv"), "--no-fifty", "--no-wall25", "--keep-inwall-beams" }));
        var m = Saved();
        Assert.Contains("changes applied: 9", File.ReadAllText(B("export.log")));
        Assert.Contains("wall,W30,C30,0.3,Specified,ShellThin", m);
        Assert.Contains("area,W1,W30,Wall,P1,W1,Story1,1,2,6,5", m);
        Assert.Contains("release,B2,000011,000011", m);
        Assert.Contains("areamod,W3,0.7,0.7,0.7,0.7,0.7,0.7,0.7,0.7,1,1", m);
        Assert.Contains("framemod,C4,1,1,1,0.01,1,1,1,1", m);
        // width 0.35, depth 0.6 in a new section with the beam rebar copied
        Assert.Contains("frame,B3,7,8,D35X60_0,Beam,B3,Story1", m);
        Assert.Contains("beamrebar,D35X60_0,A615,A615,0.05,0.06,0,0,0,0", m);
        // the same overrides share one section; the column without overrides copies its source's rebar
        Assert.Contains("frame,C1,1,5,D50X50_1,Column,C1,Story1", m);
        Assert.Contains("frame,C2,2,6,D50X50_1,Column,C2,Story1", m);
        Assert.Contains("colrebar,D50X50_1,A615,A615,1,1,0.04,0,4,4,25,10,0.1,3,3,1", m);
        Assert.Contains("colrebar,D50X50_2,A615,A615,1,1,0.04,0,3,3,20,10,0.15,2,2,0", m);
        Assert.Contains("frame,B1,5,6,B30,Beam,B1,Story1", m);
    }

    [Fact]
    public void SeismicFactorAndSeismicFile()
    {
        string edb = Make("", null, "s.csv", "# seismic\nrhopref,1.3\npattern,EQX,0.12,1.1\nspectrum,SpecX,10\necc,EQX,0.07\necc,SpecX,0.06\ntop,EQX,Base\ncombo,DE,EQX,1.3\n");
        Assert.Equal(0, DeltaExport.Main(new[] { edb, B("f"), "--seismic-factor", "1.5", "--no-fifty", "--no-wall25" }));
        var f = Saved("f");
        Assert.Contains("row,EQX,X,0.05,Story1,Base,0.15000000000000002,1", f);
        Assert.Contains("rsload,SpecX,U1,Spec,14.715,Global,0", f);
        Assert.Contains("rsload,SpecX,U2,Spec,4.4145,Global,0", f);

        Assert.Equal(0, DeltaExport.Main(new[] { edb, B("s"), "--seismic", Path.Combine(dir, "s.csv"), "--no-fifty", "--no-wall25" }));
        var s = Saved("s");
        Assert.Contains("row,EQX,X,0.07,Base,Base,0.12,1.1", s);
        // the first factor becomes the target, the others keep their ratio to it
        Assert.Contains("rsload,SpecX,U1,Spec,10,Global,0", s);
        Assert.Contains("rsload,SpecX,U2,Spec,3,Global,0", s);
        Assert.Contains("rsecc,SpecX,0.06", s);
        Assert.Contains("combo,DE,LoadCase,EQX,1.3", s);
        // both preference tables, the second through its "Rho" field
        Assert.Equal(2, s.Count(l => l == "row,1.3"));

        // a pattern table without an eccentricity field: the spectrum case still gets its eccentricity
        File.AppendAllText(edb, "table,Load Pattern Definitions - Auto Seismic - User Coefficient,Name,C,K\nrow,EQX,0.1,1\n");
        Assert.Equal(0, DeltaExport.Main(new[] { edb, B("e"), "--seismic", Path.Combine(dir, "s.csv"), "--no-fifty", "--no-wall25" }));
        Assert.Contains("rsecc,SpecX,0.06", Saved("e"));
    }

    [Fact]
    public void BeamsInsideWallsBecomeNone()
    {
        // B1 lies along W1's top edge (inside), B4 along the RW wall; a beam 0.5 m beside W1, one at W1's bottom edge,
        // one crossing it, and one on W1's line for only a third of its length stay
        string edb = Make("point,9,0,0.5,3\npoint,10,6,0.5,3\npoint,11,3,-2,3\npoint,12,3,2,3\npoint,13,4,0,3\npoint,14,10,0,3\n"
            + "frame,Bside,9,10,B30,Beam,Bs,Story1\nframe,Bbot,1,2,B30,Beam,Bb,Story1\nframe,Bcross,11,12,B30,Beam,Bc,Story1\nframe,Bpart,13,14,B30,Beam,Bp,Story1\n");
        Assert.Equal(0, DeltaExport.Main(new[] { edb, B(), "--no-fifty", "--no-wall25" }));
        Assert.Contains("beams inside walls → None: 1 beams: B1/Story1", File.ReadAllText(B("export.log")));
        Assert.Contains("frame,B1,5,6,None,Beam,B1,Story1", Saved());
    }

    [Theory]
    // no pack values: the 50 % bundle only
    [InlineData(null, "", true, false)]
    // a dual system with walls in X: both; the flags leave each out
    [InlineData("{\"LateralSystemX\": \"دوگانه قاب و دیوار برشی\"}", "", true, true)]
    [InlineData("{\"LateralSystemX\": \"دوگانه قاب و دیوار برشی\"}", "--no-fifty", false, true)]
    [InlineData("{\"LateralSystemX\": \"دوگانه قاب و دیوار برشی\"}", "--no-wall25", true, false)]
    // dual without the word wall: the 25 % bundle only; the plain LateralSystem key counts for the 50 % bundle only
    [InlineData("{\"LateralSystemY\": \"سیستم دوگانه\"}", "", false, true)]
    [InlineData("{\"LateralSystem\": \"دوگانه با دیوار\"}", "", true, false)]
    // a model without walls: neither
    [InlineData("{\"LateralSystemX\": \"دوگانه قاب و دیوار برشی\"}", "nowalls", false, false)]
    public void SubBundlesFollowThePackValues(string pack, string flag, bool fifty, bool wall25)
    {
        string edb = Make("", pack);
        if (flag == "nowalls") File.WriteAllLines(edb, File.ReadAllLines(edb).Where(l => !l.StartsWith("area,")));
        var args = new[] { edb, B() }.Concat(flag.StartsWith("--") ? new[] { flag } : new string[0]).ToArray();
        Assert.Equal(0, DeltaExport.Main(args));
        Assert.Equal(fifty, Directory.Exists(B("fifty")));
        Assert.Equal(wall25, Directory.Exists(B("wall25")));
        if (fifty)
        {
            // every beam released at both ends; the main bundle's model is left as it was
            Assert.Equal(4, Saved("fifty").Count(l => l.StartsWith("release,B") && l.EndsWith(",000011,000011")));
            Assert.DoesNotContain(Saved(), l => l.StartsWith("release,"));
        }
        if (wall25)
        {
            // walls to None except the RW pier; loads are not scaled
            Assert.Contains("area,W1,None,Wall,P1,W1,Story1,1,2,6,5", Saved("wall25"));
            Assert.Contains("area,W3,W25,Wall,RW1,W3,Story1,4,1,5,8", Saved("wall25"));
            Assert.Contains("row,EQX,X,0.05,Story1,Base,0.1,1", Saved("wall25"));
            Assert.True(File.Exists(B("wall25", "manifest.json")));
        }
    }
}
