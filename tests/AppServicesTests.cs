/*
 * Tests for the app services, each starting from Data(), which points ETABSPLUGIN_DATA at a new
 * temp folder and saves settings that name an empty ETABS.exe under an "ETABS 21" folder. Model
 * writes a fake .EDB whose text header carries the program and version, with an optional .$et
 * companion. The companions are built from the Units, Frames and AllLoads text pieces. Several
 * tests change static state (AppServices clients, CurrentLicense, EpServer) and restore it in
 * finally blocks so later tests start offline and without a licence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using ETABS.Core.Services;
using EtabsPlugin.App.Services;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

// Tests point ETABSPLUGIN_DATA, one setting for the whole process, at their own folders.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The app's services: paths, settings, licence and plan gate, ETABS install, template check,
/// pack values, single instance and file association.
/// </summary>
public class AppServicesTests
{
    /// <summary>A fresh data folder, with ETABS 21 set in the settings.</summary>
    static string Data()
    {
        // The "N" format gives 32 hex digits without hyphens, so every call gets a folder no
        // earlier test used; CreateDirectory on the exe's parent creates this folder too.
        var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("ETABSPLUGIN_DATA", dir);
        // The exe is an empty file, so it has no file version; the folder name "ETABS 21" is the
        // only sign of 21 that the setup gives, and EtabsErrorText_NamesOnlyNewerModels expects
        // major 21 from it.
        var exe = Path.Combine(dir, "ETABS 21", "ETABS.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(exe));
        File.WriteAllText(exe, "");
        // Saved only after the variable is changed, so the settings are written while the new
        // folder is the data folder.
        new AppSettings { EtabsPath = exe }.Save();
        return dir;
    }

    /// <summary>
    /// Writes the header, two NUL characters and "binary", so the version text comes first and is
    /// followed by non-text bytes; with a companion, "x.EDB" gets "x.$et" beside it via
    /// ChangeExtension, and a null companion writes nothing beside it.
    /// </summary>
    static string Model(string dir, string header, string companion)
    {
        var edb = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".EDB");
        File.WriteAllText(edb, header + "\0\0binary");
        if (companion != null) File.WriteAllText(Path.ChangeExtension(edb, ".$et"), companion);
        return edb;
    }

    /// <summary>
    /// Units are kN, m and C, so FC 25000 is 25000 kN/m² = 25 MPa and FY 240000 is 240 MPa, the
    /// figure the headline at the full model expects.
    /// </summary>
    const string Units = "$ CONTROLS\n  UNITS  \"KN\"  \"M\"  \"C\"\n$ MATERIAL PROPERTIES\n"
        + "  MATERIAL  \"C25\"  TYPE \"Concrete\"  FC 25000\n  MATERIAL  \"S1\"  TYPE \"Steel\"  FY 240000\n";

    static string Frames(params string[] rows)
    {
        // name:type pairs; a type of "-" has no concrete-section row.
        var f = "$ FRAME SECTIONS\n";
        var c = "$ CONCRETE SECTIONS\n";
        foreach (var r in rows)
        {
            // Each row must hold a ':', or p[1] throws IndexOutOfRangeException; every name gets a
            // FRAMESECTION line, and only non-"-" types get a CONCRETESECTION line, so
            // Frames("X1:-") gives a section with no concrete-section row.
            var p = r.Split(':');
            f += "  FRAMESECTION  \"" + p[0] + "\"  MATERIAL \"C25\"  SHAPE \"Concrete Rectangular\"  D 0.5  B 0.4\n";
            if (p[1] != "-") c += "  CONCRETESECTION  \"" + p[0] + "\"  LONGBARMATERIAL \"S1\"  TYPE \"" + p[1] + "\"\n";
        }
        return f + c;
    }

    /// <summary>
    /// Three patterns: D is Dead with self weight, L Live, EX Seismic; the full model expects
    /// Patterns to be 3 from these.
    /// </summary>
    const string AllLoads = "$ LOAD PATTERNS\n  LOADPATTERN \"D\"  TYPE  \"Dead\"  SELFWEIGHT  1\n"
        + "  LOADPATTERN \"L\"  TYPE  \"Live\"  SELFWEIGHT  0\n  LOADPATTERN \"EX\"  TYPE  \"Seismic\"  SELFWEIGHT  0\n";

    [Fact]
    public void TemplateInspector_ReadsModelsAndCompanions()
    {
        var dir = Data();

        // No companion: still usable, with three notes, the first of them mentioning the missing
        // .$et.
        var bare = TemplateInspector.Inspect(Model(dir, "ETABS 21.0.1", null));
        Assert.True(bare.Usable);
        Assert.Equal("مدلِ ایتبس 21 — قابل باز شدن", bare.Headline);
        Assert.Equal(3, bare.Notes.Count);
        Assert.Contains(".$et", bare.Notes[0]);

        // A SAFE header is refused, with SAFE named in the problem.
        var safe = TemplateInspector.Inspect(Model(dir, "SAFE 20.0", null));
        Assert.False(safe.Usable);
        Assert.Contains("SAFE", safe.Problem);

        // The header says 22 while the settings name ETABS 21, so the model is refused even though
        // its companion has a usable column section.
        var newer = TemplateInspector.Inspect(Model(dir, "ETABS 22.1.0", Units + Frames("C1:Column")));
        Assert.False(newer.Usable);
        Assert.Equal(22, newer.Version);
        Assert.Contains("ایتبس 22 ذخیره شده و ایتبس 21", newer.Problem);

        // The only section uses steel S1 and has no concrete-section row, so no concrete
        // rectangular section is found and no notes are given.
        var steel = TemplateInspector.Inspect(Model(dir, "ETABS 21.0",
            Units + "$ FRAME SECTIONS\n  FRAMESECTION  \"W1\"  MATERIAL \"S1\"  SHAPE \"Concrete Rectangular\"  D 0.5  B 0.4\n"));
        Assert.False(steel.Usable);
        Assert.Contains("هیچ مقطعِ مستطیلیِ بتنی", steel.Problem);
        Assert.Empty(steel.Notes);

        var full = TemplateInspector.Inspect(Model(dir, "ETABS 21.0", Units + Frames("C1:Column", "C2:Column", "B1:Beam", "X1:-", "X2:Brace")
            + "$ WALL PROPERTIES\n  SHELLPROP \"W20\"  WALLTHICKNESS 0.2\n"
            + "$ SLAB PROPERTIES\n  SHELLPROP \"S1\"  SLABTYPE \"Slab\"\n  SHELLPROP \"S2\"  SLABTYPE \"Waffle\"\n"
            + "$ DECK PROPERTIES\n  SHELLPROP \"D1\"  DECKTYPE \"Filled\"\n"
            + AllLoads + "$ LOAD COMBINATIONS\n  COMBO \"U1\"  TYPE \"Linear Add\"\n  COMBO \"U1\"  LOADCASE \"D\"\n"
            + "$ LINE CONNECTIVITIES\n  LINE \"C1\" COLUMN \"1\" \"1\" 1\n"));
        Assert.True(full.Usable);
        // Traced from the companion: C1 and C2 are Column (2), B1 Beam (1), X1 "-" and X2 "Brace"
        // are both untyped (2), so a type other than Column or Beam counts as untyped; W20 is one
        // wall; U1 appears on two COMBO lines but is one combo; AllLoads gives 3 patterns; one
        // LINE gives 1 member.
        Assert.Equal(new[] { 2, 1, 2, 1, 1, 3, 1 }, new[] { full.Columns, full.Beams, full.Untyped, full.Walls, full.Combos, full.Patterns, full.Members });
        Assert.StartsWith("۲ مقطع ستون، ۱ تیر، ۲ مقطع بی‌نوع، بتن \u200EC25\u200E، آرماتور \u200ES1\u200E (240 MPa)", full.Headline);
        Assert.Contains("✓ سقف: دال، وافل، تیرچه؛ ۱ مقطعِ دیوار", full.Notes);
        Assert.Contains(full.Notes, n => n.StartsWith("✓ ۳ الگوی بار") && n.Contains("نه از نامش"));
        Assert.Contains(full.Notes, n => n.StartsWith("✓ ۱ ترکیبِ بار"));
    }

    /// <summary>
    /// Each row gives frame rows, slab lines, the expected type note, slab note and a role
    /// fragment; the role fragment also picks the load patterns below.
    /// </summary>
    [Theory]
    [InlineData("C1:-", "", "مقطع‌ها نوعِ ستون یا تیر ندارند", "مقطعِ سقف ندارد", "(مرده با وزنِ خود)")]
    [InlineData("C1:Column", "  SHELLPROP \"S1\"  SLABTYPE \"Slab\"\n  SHELLPROP \"M\"  SLABTYPE \"Waffle\"  MODELINGTYPE \"Membrane\"\n",
        "تیرها از مقطع‌های بی‌نوع انتخاب می‌شوند — و چون", "سقف فقط از نوعِ دال دارد", "(زنده)")]
    [InlineData("B1:Beam", "  SHELLPROP \"S1\"  SLABTYPE \"Ribbed\"\n", "ستون‌ها از مقطع‌های بی‌نوع انتخاب می‌شوند — و چون", "سقف فقط از نوعِ تیرچه دارد", "(زلزله)")]
    public void TemplateInspector_NotesTypesSlabsAndMissingRoles(string frames, string slabs, string typeNote, string slabNote, string role)
    {
        var dir = Data();
        // First role row: D plus Roof Live and Seismic, with no plain Live; second: D and L with
        // no Seismic; otherwise only D, with self weight 0. Each row expects a note holding its
        // role text.
        var loads = role == "(زنده)" ? "$ LOAD PATTERNS\n  LOADPATTERN \"D\"  TYPE  \"Dead\"  SELFWEIGHT  1\n  LOADPATTERN \"R\"  TYPE  \"Roof Live\"\n  LOADPATTERN \"E\"  TYPE  \"Seismic\"\n"
            : role == "(زلزله)" ? "$ LOAD PATTERNS\n  LOADPATTERN \"D\"  TYPE  \"Dead\"  SELFWEIGHT  1\n  LOADPATTERN \"L\"  TYPE  \"Live\"\n"
            : "$ LOAD PATTERNS\n  LOADPATTERN \"D\"  TYPE  \"Dead\"  SELFWEIGHT  0\n";
        // The slab heading is always present, even when the row's slab text is empty; no wall
        // section is ever written, so every row expects the no-wall note.
        var r = TemplateInspector.Inspect(Model(dir, "ETABS 21.0", Units + Frames(frames) + "$ SLAB PROPERTIES\n" + slabs + loads));
        Assert.True(r.Usable);
        Assert.Contains(r.Notes, n => n.Contains(typeNote));
        // In the second row the Waffle property is modelled as Membrane, and the expected note
        // still says the floors are only of the slab type, so that property is not counted as a
        // waffle floor.
        Assert.Contains(r.Notes, n => n.Contains(slabNote));
        Assert.Contains(r.Notes, n => n.Contains("مقطعِ دیوار ندارد"));
        Assert.Contains(r.Notes, n => n.Contains(role));
    }

    [Fact]
    public void PackValues_MergesFileAndForm()
    {
        var dir = Data();
        var beside = Path.Combine(dir, "beside.json");
        var target = Path.Combine(dir, "out.json");
        File.WriteAllText(beside, "{\"A\":1,\"B\":\"file\",\"LateralSystemX\":\"Frame\"}");
        var said = new List<string>();
        // B from the form overrides the file; the list L, the blank key " " and the null N are
        // absent from the result at the next check, and LateralSystem is added at the end, copied
        // from LateralSystemX.
        PackValues.Write(beside, new Dictionary<string, object> { { "B", "form" }, { "C", 2.5 }, { "L", new List<int> { 1 } }, { " ", "x" }, { "N", null } }, target, said.Add);
        var v = JObject.Parse(File.ReadAllText(target));
        // File keys keep their order, new form keys follow, and the derived LateralSystem comes
        // last.
        Assert.Equal(new[] { "A", "B", "LateralSystemX", "C", "LateralSystem" }, v.Properties().Select(p => p.Name));
        Assert.Equal("form", (string)v["B"]);
        Assert.Equal("Frame", (string)v["LateralSystem"]);
        // A readable file reports nothing through the callback.
        Assert.Empty(said);

        // An explicit LateralSystem wins; an unreadable file is reported and the form alone written.
        File.WriteAllText(beside, "{not json");
        // The file no longer parses, so only the form's two keys are written, and the explicit
        // LateralSystem "Dual" stays.
        PackValues.Write(beside, new Dictionary<string, object> { { "LateralSystem", "Dual" }, { "LateralSystemX", "Frame" } }, target, said.Add);
        v = JObject.Parse(File.ReadAllText(target));
        Assert.Equal("Dual", (string)v["LateralSystem"]);
        Assert.Equal(2, v.Count);
        Assert.Contains("_pack_values خوانده نشد", Assert.Single(said));
    }

    [Fact]
    public void AppInstance_FindsFileAndHandsItToPrimary()
    {
        var dir = Data();
        var epp = Path.Combine(dir, "my project.epp");
        File.WriteAllText(epp, "{}");
        File.WriteAllText(Path.Combine(dir, "other.txt"), "");
        // "--x" is skipped, other.txt exists but is not .epp, missing.epp does not exist, and the
        // last argument is found after its spaces and quotes are trimmed.
        Assert.Equal(epp, AppInstance.FileArgument(new[] { "--x", Path.Combine(dir, "other.txt"), Path.Combine(dir, "missing.epp"), " \"" + epp + "\" " }));
        Assert.Null(AppInstance.FileArgument(new[] { Path.Combine(dir, "missing.epp") }));
        Assert.Null(AppInstance.FileArgument(null));

        // The test process must be the first instance for Listen and SendToPrimary to pair up; the
        // handler stores the path, then sets the event.
        Assert.True(AppInstance.TryBecomePrimary());
        string got = null;
        var arrived = new ManualResetEventSlim();
        AppInstance.Listen(f => { got = f; arrived.Set(); });
        Assert.True(AppInstance.SendToPrimary(epp));
        // Waits at most 5000 ms, so a message that never arrives fails the test instead of hanging
        // it.
        Assert.True(arrived.Wait(5000));
        Assert.Equal(epp, got);
    }

    [Fact]
    public void FileAssociation_WritesKeysOnce()
    {
        var dir = Data();
        // Mono keeps the user's registry in files; point them at the temp folder. Elsewhere the
        // real registry is not written by tests.
        var store = typeof(Registry).Assembly.GetType("Microsoft.Win32.KeyHandler")?.GetField("user_store", BindingFlags.Static | BindingFlags.NonPublic);
        // Outside Mono the private field is not found and the test returns without checking
        // anything.
        if (store == null) return;
        store.SetValue(null, Path.Combine(dir, "registry"));
        FileAssociation.EnsureRegistered();
        FileAssociation.EnsureRegistered();
        var root = @"Software\Classes\" + FileAssociation.ProgId;
        // Each entry is "subkey|expected end of its default value"; EndsWith leaves the full exe
        // path before etabsplugin.exe open, and the doubled quotes in the verbatim strings stand
        // for one quote each.
        foreach (var kv in new[] { @"Software\Classes\.epp|" + FileAssociation.ProgId, root + "|پروژهٔ etabsplugin", root + @"\DefaultIcon|etabsplugin.exe"",0", root + @"\shell\open\command|etabsplugin.exe"" ""%1""" })
            using (var key = Registry.CurrentUser.OpenSubKey(kv.Split('|')[0]))
                Assert.EndsWith(kv.Split('|')[1], (string)key.GetValue(""));
        // Only the first call changed a value and so reached the shell notice (on Windows it logs
        // "registered"; under Mono shell32 is missing and that is logged instead).
        Assert.Single(File.ReadAllLines(Path.Combine(dir, "app.log")), l => l.Contains("file association"));
    }

    [Fact]
    public void Connect_BlankStaysOfflineAddressSwapsClients()
    {
        try
        {
            // Whitespace only counts as blank, so the local and offline clients stay.
            AppServices.Connect("  ");
            Assert.IsType<LocalLicenseClient>(AppServices.License);
            Assert.IsType<LocalUsageQueue>(AppServices.UsageReporter);
            Assert.IsType<OfflineAssistant>(AppServices.Assistant);
            AppServices.Connect("http://127.0.0.1:1/");
            // The trailing slash of the address is removed when it is stored.
            Assert.Equal("http://127.0.0.1:1", EpServer.BaseUrl);
            Assert.IsType<HttpLicenseClient>(AppServices.License);
            Assert.IsType<HttpUsageReporter>(AppServices.UsageReporter);
            Assert.IsType<HttpAssistantClient>(AppServices.Assistant);
        }
        finally
        {
            // Restores the offline clients and clears the server so later tests do not use the
            // HTTP clients.
            EpServer.Configure(null);
            AppServices.License = new LocalLicenseClient();
            AppServices.UsageReporter = new LocalUsageQueue();
            AppServices.Assistant = new OfflineAssistant();
        }
    }

    [Fact]
    public void LicenseInfo_PlanRules()
    {
        var now = DateTime.UtcNow;
        // The server's clock runs two hours ahead of this machine's.
        Func<LicenseInfo, LicenseInfo> ahead = l => { l.ServerUtcAtSync = now.AddHours(2); l.LocalUtcAtSync = now; return l; };
        // The server offset is +2 h, so ServerNow is about now + 2 h; comparing with 1.9 h leaves
        // room for time passing during the test.
        Assert.True(PlanGate.ServerNow(ahead(new LicenseInfo())) > now.AddHours(1.9));

        var pro = new LicenseInfo { Plan = "pro" };
        Assert.True(pro.IsPaid);
        Assert.Equal("پلن حرفه‌ای", pro.TierTitle);
        // The plan ends at now + 1 h, which has already passed by the server's clock (now + 2 h),
        // so it is no longer paid.
        Assert.False(ahead(new LicenseInfo { Plan = "pro", TierUntilUtc = now.AddHours(1) }).IsPaid);
        Assert.True(new LicenseInfo { Tier = LicenseTier.Fast }.IsPro);
        Assert.False(new LicenseInfo().IsPro);

        var basic = new LicenseInfo { Plan = "basic", PlanSet = 3 };
        Assert.True(basic.IsPaid);
        Assert.Equal("پلن پایه", basic.TierTitle);
        // PlanSet 3 makes a basic plan paid and PlanSet 2 does not.
        Assert.False(new LicenseInfo { Plan = "basic", PlanSet = 2 }.IsPaid);

        var moved = new LicenseInfo { Plan = "pro", DeviceMismatch = true };
        Assert.False(moved.IsPaid);
        // A device mismatch removes the paid plan, and the title falls back to the free plan.
        Assert.Equal("پلن رایگان", moved.TierTitle);
    }

    [Fact]
    public void PlanGate_AllowsOnlyPaidOrRunningTrial()
    {
        Data();
        var now = DateTime.UtcNow;
        Func<LicenseInfo, PlanGate.Decision> check = l =>
        {
            AppServices.CurrentLicense = l;
            // Sets the static current licence, then blocks on the async check with .Result; the
            // finally block clears it again.
            return PlanGate.CheckOptimizeAsync("site", "a1").Result;
        };
        try
        {
            Assert.True(check(new LicenseInfo { Plan = "pro" }).Allowed);
            // A 7-day trial started one day ago is still running.
            Assert.True(check(new LicenseInfo { TrialDays = 7, TrialStartUtc = now.AddDays(-1) }).Allowed);
            Assert.Contains("مجوز", check(null).Message);
            // A ban overrides a paid plan, and its message is returned word for word.
            Assert.Equal("بسته شد", check(new LicenseInfo { Plan = "pro", Banned = true, BanMessage = "بسته شد" }).Message);
            Assert.Contains("پلن رایگان", check(new LicenseInfo { Plan = "basic", PlanSet = 1 }).Message);
            Assert.False(check(new LicenseInfo { Plan = "pro", DeviceMismatch = true }).Allowed);
            // A 7-day trial started eight days ago has ended.
            Assert.Contains("آزمایشی", check(new LicenseInfo { TrialDays = 7, TrialStartUtc = now.AddDays(-8) }).Message);
            // Ended by the server's clock, though not by this machine's.
            var late = check(new LicenseInfo { TrialDays = 7, TrialEndsUtc = now.AddHours(1), ServerUtcAtSync = now.AddHours(2), LocalUtcAtSync = now });
            Assert.False(late.Allowed);
            Assert.Contains("آزمایشی", late.Message);
        }
        finally { AppServices.CurrentLicense = null; }
    }

    [Fact]
    public void EtabsErrorText_NamesOnlyNewerModels()
    {
        var dir = Data();
        var etabs = EtabsPath.Resolve();
        // Both lookups must give the path saved by Data().
        Assert.Equal(etabs, CsiInstall.ResolveEtabs().Path);
        Assert.Equal(21, CodeProfile.Current.EtabsMajor);
        Assert.Null(EtabsErrorText.NewerModel(Model(dir, "ETABS 20.0.0", null), etabs));
        // Models from 20 and from 21 are both accepted (null), so only a major above the installed
        // one gives text.
        Assert.Null(EtabsErrorText.NewerModel(Model(dir, "ETABS 21.0.0", null), etabs));
        var text = EtabsErrorText.NewerModel(Model(dir, "ETABS 22.0.0", null), etabs);
        Assert.Contains("ایتبس 22", text);
        // The text names the model's version, 22, and the installed one, (21).
        Assert.Contains("(21)", text);

        // The ETABS program stand-in, set as the README sets it, reads as 21 from its file version.
        new AppSettings { EtabsPath = DeltaVerifyTests.Stub("EtabsApp", "ETABS.exe") }.Save();
        Assert.Equal(21, CodeProfile.Current.EtabsMajor);
        Assert.True(TemplateInspector.Inspect(Model(dir, "ETABS 21.0.0", null)).Usable);
        // After the exe changes, the installed major is still reported as (21) against a model
        // saved by 23.
        Assert.Contains("(21)", EtabsErrorText.NewerModel(Model(dir, "ETABS 23.0.0", null), EtabsPath.Resolve()));
    }
}
