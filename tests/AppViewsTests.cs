/*
 * Exercises the services the app's pages call, each against a fresh data folder named through the
 * ETABSPLUGIN_DATA environment variable. Project files are created, reopened and ranked. Pack
 * values are overlaid with a project's answers. Drawings in DXF and DWG form are checked against
 * the layer template. The joint-shear run is driven on a copy of a sample model. Every test starts
 * with Data, which must run before anything is saved or loaded, because the project assertions
 * expect files under the folder that the variable names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ETABS.Desktop.Platform;
using EtabsPlugin.App.Services;
using Xunit;

/// <summary>
/// What the app's pages rest on: projects, pack values, the drawing check and the control run.
/// </summary>
public class AppViewsTests
{
    /// <summary>A fresh data folder with its settings file.</summary>
    static string Data(AppSettings settings = null)
    {
        // A GUID in N format gives 32 hex digits with no dashes, so each call gets a folder that
        // no earlier test has touched.
        var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        // This is set before the settings are saved, so the settings and later project files go
        // under the new folder. The variable is process-wide and stays set after the method
        // returns.
        Environment.SetEnvironmentVariable("ETABSPLUGIN_DATA", dir);
        (settings ?? new AppSettings()).Save();
        // The folder path is returned for tests that place their own files in it.
        return dir;
    }

    [Fact]
    public void ProjectState_CreateOpenLatestNextIndexSiteId()
    {
        var dir = Data();
        // Create with a drawing path and true gives a project that starts at step 0, and its file
        // is placed in the data folder's projects subfolder.
        var drawing = ProjectState.Create("Sample", Path.Combine(dir, "a.dxf"), true);
        Assert.True(File.Exists(drawing.FilePath));
        Assert.StartsWith(Path.Combine(dir, "projects"), drawing.FilePath);
        Assert.Equal(0, drawing.NextIndex);
        // The site id is taken now so the copy reopened later can be shown to carry the same one.
        var id = drawing.EnsureSiteId();

        // A single-model project starts at the checks and is found again for the same model.
        var edb = Path.Combine(dir, "m.EDB");
        // ForModel keyed by an .EDB path gives a single-model project, which starts at index 1
        // rather than 0.
        var single = ProjectState.ForModel(edb);
        Assert.True(single.IsSingle);
        Assert.Equal(1, single.NextIndex);
        // MarkDone(1) moves NextIndex to 2 and persists it: a fresh ForModel call on the same path
        // reads 2 back from the same file.
        single.MarkDone(1);
        Assert.Equal(2, ProjectState.ForModel(edb).NextIndex);
        Assert.Equal(single.FilePath, ProjectState.ForModel(edb).FilePath);
        // The single project's file is dated a minute ahead so that it is the newest, and
        // LatestUnfinished must pick it over the drawing project.
        File.SetLastWriteTimeUtc(single.FilePath, DateTime.UtcNow.AddMinutes(1));
        Assert.Equal(single.FilePath, ProjectState.LatestUnfinished().FilePath);

        // A finished chain is not offered; a broken file is passed over.
        single.MarkDone(2);
        // After MarkDone(2) the index equals the chain length, so this project no longer counts as
        // unfinished.
        Assert.Equal(ChainStep.All.Length, single.NextIndex);
        File.WriteAllText(Path.Combine(dir, "projects", "broken.epp"), "{ not json");
        // The invalid-JSON file gets the newest time of all, two minutes ahead, to show that
        // LatestUnfinished skips unreadable files instead of failing.
        File.SetLastWriteTimeUtc(Path.Combine(dir, "projects", "broken.epp"), DateTime.UtcNow.AddMinutes(2));
        File.SetLastWriteTimeUtc(single.FilePath, DateTime.UtcNow.AddMinutes(1));
        // The finished single project is still newer than the drawing project, yet the drawing
        // project is returned, so finished chains are left out.
        Assert.Equal(drawing.FilePath, ProjectState.LatestUnfinished().FilePath);

        // Opened from anywhere, with its answers and site id.
        var elsewhere = Path.Combine(dir, "sent.epp");
        // The copy sits outside the projects folder to show that Open reads any path and keeps
        // that path as FilePath.
        File.Copy(drawing.FilePath, elsewhere);
        var opened = ProjectState.Open(elsewhere);
        Assert.Equal("Sample", opened.Name);
        Assert.True(opened.IsSample);
        Assert.Equal(id, opened.EnsureSiteId());
        Assert.Equal(elsewhere, opened.FilePath);
        // Open, unlike LatestUnfinished, lets the parse failure surface as an exception.
        Assert.ThrowsAny<Exception>(() => ProjectState.Open(Path.Combine(dir, "projects", "broken.epp")));
    }

    [Fact]
    public void Settings_ValuesForOverlaysAnswersOnShippedDefaults()
    {
        Data();
        var settings = Settings.Load();
        // Step 2's pack holds the optimize values and step 1's holds the controls values; step 0
        // has no pack, so Pack returns null for it.
        var opt = settings.Pack(ChainStep.All[2].PackId);
        var controls = settings.Pack(ChainStep.All[1].PackId);
        Assert.Null(settings.Pack(ChainStep.All[0].PackId));
        // With a null project, ValuesFor returns the shipped defaults.
        Assert.Equal("قاب خمشی بتنی ویژه", settings.ValuesFor(opt, null)["LateralSystemX"]);
        Assert.Equal(true, settings.ValuesFor(controls, null)["InWallExempt"]);

        var p = ProjectState.Create("p", null, false);
        // Answers are keyed by pack name and then by field; only LateralSystemY is overridden
        // here.
        p.Answers["optimize"] = new Dictionary<string, object> { ["LateralSystemY"] = "سیستم دوگانه: قاب خمشی ویژه + دیوار برشی ویژه" };
        p.Answers["controls"] = new Dictionary<string, object> { ["InWallExempt"] = false };
        // The project is saved and reopened so that the answers reaching ValuesFor come back
        // through the project file.
        p.Save();
        p = ProjectState.Open(p.FilePath);
        var v = settings.ValuesFor(opt, p);
        // A field the project doesn't answer keeps its default, so answers overlay the defaults
        // rather than replace them.
        Assert.Equal("قاب خمشی بتنی ویژه", v["LateralSystemX"]);
        Assert.Contains("دوگانه", (string)v["LateralSystemY"]);
        // A false answer wins over a true default, so an answer is applied even when it is falsy.
        Assert.Equal(false, settings.ValuesFor(controls, p)["InWallExempt"]);
    }

    /// <summary>The built stand-in of AutoCAD's console, in the repository's stubs folder.</summary>
    static string AcadConsole()
    {
        // Walks up from the test binary folder until it reaches the folder holding Program.sln.
        var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!File.Exists(Path.Combine(d.FullName, "Program.sln"))) d = d.Parent;
        // Every build configuration's output under bin is searched, and the first
        // accoreconsole.exe found is used.
        return Directory.GetFiles(Path.Combine(d.FullName, "stubs", "AcadConsole", "bin"), "accoreconsole.exe", SearchOption.AllDirectories).First();
    }

    /// <summary>
    /// Each case writes a drawing made from the shipped sample. An empty edit keeps it as is,
    /// "A&gt;B" replaces every A with B, "garbage" swaps in a short binary-looking body, and
    /// "noacad" points the console setting at a file that doesn't exist. The first returned line
    /// must start with headline; with no finding it must be the only line, otherwise some later
    /// line must start with finding.
    /// </summary>
    [Theory]
    [InlineData("sample.dxf", "", "نقشه خوانده شد: ۲۴ عضو روی ۴ لایهٔ S-", null)]
    [InlineData("nowall.dxf", "S-WALL>X-WALL", "نقشه خوانده شد: ۲۲ عضو روی ۳ لایهٔ S-", "⚠ روی لایهٔ «S-WALL»")]
    [InlineData("extra.dxf", "S-SLAB>S-ROOF", "نقشه خوانده شد", "⚠ لایهٔ «S-ROOF» در قالب لایه‌ها نیست و ۱ عضوِ")]
    [InlineData("none.dxf", "S->A-", "✖ روی هیچ لایهٔ S-", null)]
    [InlineData("text.dxf", "garbage", "✖ نقشه خوانده نشد: این فایل DXF متنی نیست", null)]
    [InlineData("sample.dwg", "", "نقشه خوانده شد: ۲۴ عضو", null)]
    [InlineData("binary.dwg", "garbage", "✖ نقشه خوانده نشد: اتوکد این فایل را باز نکرد", null)]
    [InlineData("noacad.dwg", "noacad", "✖ نقشه خوانده نشد: اتوکد (accoreconsole.exe) روی این دستگاه پیدا نشد", null)]
    public async Task DrawingCheckRunner_ReadsDxfAndDwgAgainstTemplate(string name, string edit, string headline, string finding)
    {
        // Only the noacad case loses the console; every other case, DXF included, gets the built
        // console from the stubs folder.
        var dir = Data(new AppSettings { AcadConsolePath = edit == "noacad" ? Path.Combine(Path.GetTempPath(), "none.exe") : AcadConsole() });
        var text = File.ReadAllText(AppPaths.SampleDrawing);
        // The AC1032 prefix and control characters make the content look binary: the .dxf case
        // reports it as not a text DXF, and the .dwg case reports that AutoCAD couldn't open it.
        if (edit == "garbage") text = "AC1032\0\u0001 binary drawing";
        else if (edit.Contains(">")) text = text.Replace(edit.Split('>')[0], edit.Split('>')[1]);
        var file = Path.Combine(dir, name);
        // The .dwg cases receive the same text as the .dxf cases; only the file extension differs.
        File.WriteAllText(file, text);

        var lines = await DrawingCheckRunner.RunAsync(file);
        Assert.StartsWith(headline, lines[0]);
        if (finding == null) Assert.Single(lines);
        else Assert.Contains(lines.Skip(1), l => l.StartsWith(finding));
    }

    [Fact]
    public void PluginRunner_ChecksJointShearOnACopy()
    {
        // An empty ETABS.exe inside an "ETABS 21" folder is enough for the run to proceed; the
        // last step shows that a missing exe stops it.
        var exe = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "ETABS 21", "ETABS.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(exe));
        File.WriteAllText(exe, "");
        var dir = Data(new AppSettings { EtabsPath = exe });
        // The model is copied into a folder of its own so the listing below can show exactly what
        // the run leaves beside it.
        var edb = Path.Combine(dir, "own", "etabsplugin-sample-model.EDB");
        Directory.CreateDirectory(Path.GetDirectoryName(edb));
        File.Copy(Path.Combine(AppPaths.Samples, "etabsplugin-sample-model.EDB"), edb);
        var before = File.ReadAllText(edb);
        var log = new List<string>();

        // The result carries Error, the path of the working Copy under the given folder, the
        // Report lines and Passed; every log line goes to the list.
        var res = PluginRunner.RunJointShear(edb, Path.Combine(dir, "checks"), null, log.Add);
        Assert.Null(res.Error);
        // The user's model is left byte for byte unchanged and nothing new appears next to it; all
        // resizing happens in res.Copy.
        Assert.Equal(before, File.ReadAllText(edb));
        Assert.Equal(new[] { "etabsplugin-sample-model.EDB" }, Directory.GetFiles(Path.GetDirectoryName(edb)).Select(Path.GetFileName));
        Assert.StartsWith(Path.Combine(dir, "checks"), res.Copy);
        // The failing column moved a step up in the copy; the one inside a wall was left and named.
        Assert.Contains("frame,Story2-C5,14,23,C50X55,Column", File.ReadAllText(res.Copy));
        // Report lines start with ✔ or ✖; here a ✔ line appears alongside Passed being true.
        Assert.Contains(res.Report, l => l.StartsWith("✔"));
        Assert.True(res.Passed);
        // The column inside wall W1 is named in the report with its wall instead of being resized.
        Assert.Contains(res.Report, l => l.Contains("C1 در Story2") && l.Contains("W1"));
        Assert.NotEmpty(log);

        // A joint that no bigger section can carry fails the check.
        File.WriteAllText(edb, before.Replace("value,Story1-C5,JointShearMajor,575", "value,Story1-C5,JointShearMajor,5000"));
        // Raising Story1-C5's demand from 575 to 5000 leaves no section able to carry it, so the
        // run completes without an Error but reports ✖ and Passed is false.
        res = PluginRunner.RunJointShear(edb, Path.Combine(dir, "c1"), null, log.Add);
        Assert.Null(res.Error);
        Assert.False(res.Passed);
        Assert.Contains(res.Report, l => l.StartsWith("✖"));

        // Without ETABS nothing runs.
        Data(new AppSettings { EtabsPath = Path.Combine(dir, "none.exe") });
        // With the settings pointing at a missing ETABS.exe, the run returns an error message
        // instead of throwing.
        Assert.StartsWith("ایتبس روی این دستگاه پیدا نشد", PluginRunner.RunJointShear(edb, Path.Combine(dir, "c2"), null, log.Add).Error);
    }
}
