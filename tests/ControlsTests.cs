/*
 * Tests the joint-shear check and its helpers on small models written as text. Head supplies the
 * stories, the material, the column and wall sections, the patterns, the cases and one
 * combination; each test appends points, frames, areas and per-frame JointShearMajor values. Open
 * writes the model to a fresh temp folder and loads it through Helper().CreateObject("").SapModel,
 * so section changes can be checked both through the API and in the saved file text. Ctx builds
 * the ControlContext every call takes, with at most one setting and the shared log that tests
 * inspect for messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;
using Xunit;

/// <summary>The joint-shear check «برش چشمه» (Controls) and its helpers on small stand-in models made here.</summary>
public class ControlsTests
{
    // two stories of 3 m, concrete C30 (30 MPa); C40 and C50 are designed column sections
    const string Head = @"ETABS 21.0.0 stand-in model
units,kN_m_C
story,Story1,3
story,Story2,6
material,C30,30000
framesec,C40,C30,0.4,0.4
colrebar,C40,A615,A615,1,1,0.04,0,3,3,20,10,0.1,3,3,1
framesec,C50,C30,0.5,0.5
colrebar,C50,A615,A615,1,1,0.04,0,3,3,20,10,0.1,3,3,1
wall,W30,C30,0.3
pattern,Dead,Dead
pattern,Live,Live
case,Dead,LinearStatic
case,~LLRF,LinearStatic
combo,D1,LoadCase,Dead,1.4
";

    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own GUID folder and its
    /// own log.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    readonly List<string> log = new List<string>();

    /// <summary>opens the model (Head + body) from a file in a fresh temp folder</summary>
    cSapModel Open(string body, out string path)
    {
        Directory.CreateDirectory(dir);
        path = Path.Combine(dir, "model.EDB");
        File.WriteAllText(path, Head + body);
        // OpenFile returns 0 on success, and the assertion stops the test on a model that fails to
        // open.
        cSapModel sap = new Helper().CreateObject("").SapModel;
        Assert.Equal(0, sap.File.OpenFile(path));
        return sap;
    }

    /// <summary>
    /// Only one setting can be supplied; log.Add collects every line that the code under test
    /// writes.
    /// </summary>
    ControlContext Ctx(string key = null, string value = null)
    {
        var v = new Dictionary<string, string>();
        if (key != null) v[key] = value;
        return new ControlContext(v, log.Add);
    }

    [Fact]
    public void CheckUpgradesFailingColumnAndLeavesInWallColumn()
    {
        // A2 (over A1) fails: 800 kN over 0.85·√30·0.16 m² = 745 kN; WC fails inside wall W1; P1 passes
        string path;
        // A1 and A2 form column line C1 over both stories. WC stands at x=4, between W1's corners
        // at x=3 and x=6 on Story2, and P1 stands apart at x=10.
        cSapModel sap = Open(@"point,a0,0,0,0
point,a1,0,0,3
point,a2,0,0,6
point,w1,4,0,3
point,w2,4,0,6
point,p0,10,0,0
point,p1,10,0,3
point,q1,3,0,3
point,q2,6,0,3
point,q3,6,0,6
point,q4,3,0,6
frame,A1,a0,a1,C40,Column,C1,Story1
frame,A2,a1,a2,C40,Column,C1,Story2
frame,WC,w1,w2,C40,Column,C2,Story2
frame,P1,p0,p1,C50,Column,C3,Story1
value,A1,JointShearMajor,500
value,A2,JointShearMajor,800
value,WC,JointShearMajor,900
value,P1,JointShearMajor,300
area,W1,W30,Wall,P1,W1,Story2,q1,q2,q3,q4
", out path);
        // Analyses is a static counter, read before the run so the check can be shown to cost
        // exactly one more analysis.
        int analyses = JointSizing.Analyses;
        BorosheCheshmeState state = BorosheCheshme.Run(Ctx(), sap, new BorosheCheshmeSettings());
        string report = state.Report.ToString();

        Assert.True(state.Passed, report);
        Assert.Equal(analyses + 1, JointSizing.Analyses);
        Assert.Contains("C2 در Story2: " + InWallColumns.Note("W1"), report);
        // C1 is upgraded on both stories although only A2 fails, so the column below is resized
        // along with it.
        Assert.Contains("C1/Story2 C40 → C40X45", report);
        Assert.Contains("C1/Story1 C40 → C40X45", report);
        Assert.DoesNotContain("C2/Story2 C40 →", report);
        string saved = File.ReadAllText(path);
        Assert.Contains("frame,A2,a1,a2,C40X45,", saved);
        Assert.Contains("frame,A1,a0,a1,C40X45,", saved);
        // WC keeps C40 because it lies inside wall W1, and the new section C40X45 is written to
        // the file as 0.45 by 0.4.
        Assert.Contains("frame,WC,w1,w2,C40,", saved);
        Assert.Contains("framesec,C40X45,C30,0.45,0.4", saved);
    }

    /// <summary>
    /// Head has two patterns, one regular case plus the internal ~LLRF case, and one combo, so
    /// everything is selected and counts read as selected/total. The extra combo E0, with an empty
    /// case, is left out, which gives 1/2 and a false return.
    /// </summary>
    [Theory]
    [InlineData("", true, "الگو 2/2 · حالت 1/1 (+1 حالتِ داخلیِ ~) · ترکیب 1/1")]
    [InlineData("combo,E0,LoadCase,,\n", false, "ترکیب 1/2")]
    public void SelectAllForOutputCountsAndFlagsAShortfall(string extra, bool full, string counts)
    {
        string path;
        cSapModel sap = Open(extra, out path);
        Assert.Equal(full, LoadCaseSelection.SelectAllForOutput(Ctx(), sap));
        Assert.Contains(log, l => l.Contains(counts));
        log.Clear();
        // With a null model the call returns false and writes nothing to the log.
        Assert.False(LoadCaseSelection.SelectAllForOutput(Ctx(), null));
        Assert.Empty(log);
    }

    /// <summary>
    /// Each case is one naming of the major and minor ratio headers: spaced words, compact names,
    /// the raw demand names, and a quoted, padded, lower-case form whose minor header also reorders
    /// its words.
    /// </summary>
    [Theory]
    [InlineData("JS Major Ratio", "JS Minor Ratio")]
    [InlineData("JtShrRatioMajor", "JtShrRatioMinor")]
    [InlineData("JointShearMajor", "JointShearMinor")]
    [InlineData("\" js major ratio \"", "jtshr ratio minor")]
    public void AnalyzeJSRatiosReadsEachHeaderAndKeepsTheLimitStrict(string major, string minor)
    {
        Directory.CreateDirectory(dir);
        string csv = Path.Combine(dir, "j.csv");
        // C1's major ratio is exactly 1.0, C2's minor ratio is 1.001, and C3's major value cannot
        // be read.
        File.WriteAllText(csv, "Story,Label,UniqueName," + major + "," + minor + "\n" +
                               "Story1,C1,1,1.0,0.5\nStory1,C2,2,0.2,1.001\nStory1,C3,3,x,9\n");
        // Only C2 comes back, as Story|Label|UniqueName|major|minor with the values as written.
        // C1's 1.0 equals the limit and passes, so the limit is strict, and C3's row is dropped
        // whole even though its minor is 9.
        Assert.Equal(new[] { "Story1|C2|2|0.2|1.001" }, JointEnvelope.AnalyzeJSRatios(Ctx(), csv, 1.0, 1.0));
    }

    [Fact]
    public void AnalyzeJSRatiosThrowsOnAMissingColumn()
    {
        Directory.CreateDirectory(dir);
        string csv = Path.Combine(dir, "j.csv");
        // The header lacks UniqueName, and the exception message names the missing column.
        File.WriteAllText(csv, "Story,Label,JS Major Ratio,JS Minor Ratio\nStory1,C1,2,2\n");
        Assert.Contains("UniqueName", Assert.Throws<Exception>(() => JointEnvelope.AnalyzeJSRatios(Ctx(), csv, 1, 1)).Message);
        // A missing file gives an empty result, not an exception.
        Assert.Empty(JointEnvelope.AnalyzeJSRatios(Ctx(), Path.Combine(dir, "none.csv"), 1, 1));
    }

    [Fact]
    public void InWallColumnsFindsOnlyColumnsOnAWallsCentreline()
    {
        // wall W1 from (0,0) to (4,0) on Story1; RW wall R1 from (10,0) to (14,0)
        string path;
        // Of the four columns only ON is returned, keyed by frame name with its wall W1. ON is
        // 0.05 m off W1's line, BY is 0.3 m off, UP is on the line but on Story2 above the Story1
        // wall, and RW is on R1's line.
        cSapModel sap = Open(@"point,w1,0,0,0
point,w2,4,0,0
point,w3,4,0,3
point,w4,0,0,3
point,r1,10,0,0
point,r2,14,0,0
point,r3,14,0,3
point,r4,10,0,3
point,on0,2,0.05,0
point,on1,2,0.05,3
point,by0,2,0.3,0
point,by1,2,0.3,3
point,up0,2,0,3
point,up1,2,0,6
point,rw0,12,0,0
point,rw1,12,0,3
frame,ON,on0,on1,C40,Column,C1,Story1
frame,BY,by0,by1,C40,Column,C2,Story1
frame,UP,up0,up1,C40,Column,C3,Story2
frame,RW,rw0,rw1,C40,Column,C4,Story1
area,W1,W30,Wall,P1,W1,Story1,w1,w2,w3,w4
area,R1,W30,Wall,rw1,R1,Story1,r1,r2,r3,r4
", out path);
        Dictionary<string, string> found = InWallColumns.Find(Ctx(), sap);
        Assert.Equal(new[] { "ON" }, found.Keys.ToArray());
        Assert.Equal("W1", found["ON"]);
        // The in-wall handling is on by default and is turned off by InWallColumns.Key set to
        // "false".
        Assert.True(InWallColumns.On(Ctx()));
        Assert.False(InWallColumns.On(Ctx(InWallColumns.Key, "false")));
    }

    [Fact]
    public void UpgradeReportsNoBiggerSectionAndABlockingChain()
    {
        // U2 (designed C40) stands on U1 (checked K40, the only checked section): U1 cannot follow; B1 is the biggest
        string path;
        cSapModel sap = Open(@"framesec,K40,C30,0.4,0.4
colrebar,K40,A615,A615,1,1,0.04,0,3,3,20,10,0.1,3,3,0
point,u0,0,0,0
point,u1,0,0,3
point,u2,0,0,6
point,b0,8,0,0
point,b1,8,0,3
frame,U1,u0,u1,K40,Column,C1,Story1
frame,U2,u1,u2,C40,Column,C1,Story2
frame,B1,b0,b1,C50,Column,C2,Story1
", out path);
        var cols = new List<ColumnInfo>
        {
            new ColumnInfo { UniqueName = "U2", Label = "C1", Story = "Story2", JsMajorRatio = 1.2 },
            new ColumnInfo { UniqueName = "B1", Label = "C2", Story = "Story1", JsMajorRatio = 1.3 },
        };
        // Both columns arrive already flagged with ratios above 1. Upgrade returns counts of
        // upgraded and failed columns and one reason per failure.
        OptimizationResult r = JointSizing.Upgrade(Ctx(), sap, new BorosheCheshmeState(), new BorosheCheshmeSettings(), cols);
        Assert.Equal(0, r.UpgradedColumns);
        Assert.Equal(2, r.FailedColumns);
        // U2 cannot grow because the column it stands on, U1 on Story1 with section K40, cannot
        // follow, and the reason names that column and its section.
        Assert.Contains(r.FailedReasons, w => w.StartsWith("ستون C1 در Story2: ") && w.Contains("C1 در Story1 با مقطعِ K40"));
        // B1 already has C50, the largest section here, so there is nothing bigger to choose.
        Assert.Contains("ستون C2 در Story1: مقطعِ بزرگ‌تری نیست", r.FailedReasons);
        string sec = "", sa = "";
        // A failed upgrade leaves the model unchanged, and U2 still has C40.
        sap.FrameObj.GetSection("U2", ref sec, ref sa);
        Assert.Equal("C40", sec);
    }
}
