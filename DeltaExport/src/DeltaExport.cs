/*
 * Exports one ETABS model into a bundle folder and may then export further bundles into
 * sub-folders of it. Main makes the main run, then, depending on the wall count that run recorded
 * and on the text of _pack_values.json, may start a 50 % wall run and a frame-only run. Each run
 * copies the model and starts its own ETABS instance through the API. It applies optional edits in
 * a fixed order, exports database tables and springs, fixes the solver stiffness case and
 * analyses. It then copies the result stores, writes API result CSVs, optionally designs, and
 * finishes with a manifest. The log writer and the wall count are static fields that each run
 * resets, so runs have to happen one after another.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

// ETABS 21 reference model exporter. One run = one bundle:
//   <bundle>/model/model.EDB       the model as opened (optionally with parameter changes applied)
//   <bundle>/etabs/model.TXA/TXE/TXC/TXK/TXM   the binary result stores
//   <bundle>/tables/*.csv           database tables, written by ETABS
//   <bundle>/results/*              joints/disp/react/forces/offsets/periods from the API
//   <bundle>/export.log, <bundle>/manifest.json
// Exit codes: 0 ok, 1 ETABS error, 2 usage.
public static class DeltaExport
{
    /// <summary>
    /// Path of the ETABS executable that every run starts as its own instance.
    /// </summary>
    const string Exe = @"C:\Program Files\Computers and Structures\ETABS 21\ETABS.exe";
    /// <summary>
    /// Database table edited in place by both SeismicFactor and SeismicSet; its rows are found by
    /// the Name column.
    /// </summary>
    const string UserCoefTable = "Load Pattern Definitions - Auto Seismic - User Coefficient";
    /// <summary>
    /// Invariant culture, used for every number parsed from the input files and written to CSVs, so
    /// decimal points stay dots on any system locale.
    /// </summary>
    static readonly CultureInfo CI = CultureInfo.InvariantCulture;
    /// <summary>
    /// Substrings that exclude a table from the default ExportTables pass; a handful of Concrete
    /// overwrite and preference tables are let back in by prefix.
    /// </summary>
    static readonly string[] SkipWords = { "Design", "Concrete Frame", "Steel Frame", "Shear Wall", "Composite", "Overwrites", "Preferences", "Element Strains", "Element Stresses", "Area Shells", "Joint Forces - Shells", "Joint Forces - Frame" };
    static StreamWriter _log;

    // number of wall-designed area objects in the last opened model
    static int _wallAreas;

    /// <summary>
    /// The "R" round-trip format means each exported double parses back to the same value, e.g. 0.1
    /// stays "0.1" and not a rounded form.
    /// </summary>
    static string F(double v) { return v.ToString("R", CI); }

    /// <summary>
    /// Each line goes to the console and, once a run has opened its log, to export.log as well. The
    /// flush after every line keeps the log complete up to the last message even if the process is
    /// killed.
    /// </summary>
    static void Say(string s) { var line = DateTime.Now.ToString("HH:mm:ss.fff ") + s; Console.WriteLine(line); _log?.WriteLine(line); _log?.Flush(); }

    [STAThread]
    public static int Main(string[] args)
    {
        // The first run always exports the main bundle, into the folder named by args[1].
        int rc = Run(args);
        // With fewer than two arguments Run has already printed usage and returned 2, so no
        // further bundles are attempted.
        if (args.Length < 2) return rc;
        // The main run's code is kept apart, because rc may later be replaced by the 50 % run's
        // result. The 25 % bundle is gated only on the main run.
        int rc25 = rc;

        // Snapshot of the wall-area count from the main model. Any sub-run calls Run again, which
        // resets and recounts _wallAreas for its own model.
        int area0 = _wallAreas;
        // A command line that already names a sub-run flag is itself a sub-run, so it never spawns
        // further bundles.
        bool subRun = args.Any(x => x == "--fifty" || x == "--wall25" || x == "--wall25-pack");
        // Builds sub-run arguments: same model, bundle folder args[1]/<flag without dashes>, the
        // flag itself, then the remaining options minus --design, --no-wall25 and --no-fifty.
        // Example: "m.EDB out --design --show" with "--fifty" gives "m.EDB out/fifty --fifty
        // --show". Any --changes pair is carried over.
        Func<string, string[]> subRunArgs = flag => { var a = new List<string> { args[0], Path.Combine(Path.GetFullPath(args[1]), flag.TrimStart('-')), flag };
                                foreach (var x in args.Skip(2)) if (x != "--design" && x != "--no-wall25" && x != "--no-fifty") a.Add(x);
                                return a.ToArray(); };
        // the 50 % wall bundle applies where the pack values name a dual system with walls
        string pv50 = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(args[0])), "_pack_values.json");
        // The JSON file is scanned as plain text, not parsed. The pattern accepts "LateralSystem",
        // "LateralSystemX" or "LateralSystemY" keys with string values, and dualWalls is true when
        // any such value contains both marker words.
        bool dualWalls = Regex.Matches(File.Exists(pv50) ? File.ReadAllText(pv50) : "", "\"LateralSystem[XY]?\"\\s*:\\s*\"([^\"]*)\"")
            .Cast<Match>().Any(m => m.Groups[1].Value.Contains("دوگانه") && m.Groups[1].Value.Contains("دیوار"));
        // a missing _pack_values.json must not skip --fifty
        if (!File.Exists(pv50)) dualWalls = true;

        // This branch is taken when the pack values file exists and no LateralSystem entry holds
        // both marker words, unless DELTA_FIX50_DUAL is "0". A missing file sets dualWalls, so the 50
        // % bundle still runs.
        if (rc == 0 && area0 > 0 && args.Length >= 2 && !subRun && !args.Contains("--no-fifty") && !dualWalls
            && Environment.GetEnvironmentVariable("DELTA_FIX50_DUAL") != "0")
        { Console.WriteLine("shear walls, but no dual direction in the form: the 50 % wall control does not apply (no 50 % bundle)"); }
        else if (rc == 0 && area0 > 0 && args.Length >= 2 && !subRun && !args.Contains("--no-fifty"))
        {
            // Reached when the main run succeeded, the model has wall areas, this is not a
            // sub-run, --no-fifty is absent, and either dualWalls is true or DELTA_FIX50_DUAL is
            // "0". The 50 % run's exit code becomes rc.
            var aF = subRunArgs("--fifty");
            Console.WriteLine("shear walls: the 50 % wall bundle → " + aF[1]);
            rc = Run(aF);
        }

        // the 50 % run recounted the walls of its own model
        _wallAreas = area0;

        // dual system with walls: the frame-only bundle for the 25 % check
        if (rc25 == 0 && area0 > 0 && args.Length >= 2 && !subRun && !args.Contains("--no-wall25"))
        {
            // The same file is read again with a stricter key pattern: the X or Y suffix is
            // required here.
            string pv = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(args[0])), "_pack_values.json");
            // Only the first marker word is needed for the frame-only bundle, so a dual system
            // without the wall word still gets it, even where the 50 % bundle was skipped.
            if (Regex.Matches(File.Exists(pv) ? File.ReadAllText(pv) : "", "\"LateralSystem[XY]\"\\s*:\\s*\"([^\"]*)\"")
                       .Cast<Match>().Any(m => m.Groups[1].Value.Contains("دوگانه")))
            {
                // The frame-only bundle goes to args[1]/wall25 with the --wall25 flag.
                var aW = subRunArgs("--wall25");
                Console.WriteLine("dual system with shear walls: the frame-only bundle for the 25 % check → " + aW[1]);
                int rcw = Run(aW);
                if (rcw != 0) rc = rcw;     // frame-only bundle failing to export fails the whole step
            }
        }

        // Returns 0 only if every run that was attempted succeeded. A failed 50 % run or a failed
        // frame-only run overrides a successful main run.
        return rc;
    }

    /// <summary>
    /// Performs one bundle export and returns 0 on success, 1 on any ETABS or runtime failure, and
    /// 2 on usage. The finally block closes ETABS and the log on every path.
    /// </summary>
    static int Run(string[] args)
    {
        if (args.Length < 2)
        {
            Console.WriteLine("deltaexport <model.EDB> <bundle dir> [--changes <changes.csv>]");
            return 2;
        }
        string edb = Path.GetFullPath(args[0]);
        string bundle = Path.GetFullPath(args[1]);
        // "--changes" at index 0 would be the model path, so only later positions count. A
        // trailing "--changes" with no file is ignored.
        int ci = Array.IndexOf(args, "--changes");
        string changes = ci > 0 && ci + 1 < args.Length ? Path.GetFullPath(args[ci + 1]) : null;

        Directory.CreateDirectory(bundle);
        // export.log is overwritten on each run of the same bundle, as UTF-8 without a byte-order
        // mark.
        _log = new StreamWriter(Path.Combine(bundle, "export.log"), false, new UTF8Encoding(false));

        ETABSv1.cOAPI eapi = null;
        int pid = 0;
        var sw = Stopwatch.StartNew();
        try
        {
            string mdir = Path.Combine(bundle, "model"), tdir = Path.Combine(bundle, "tables"), edir = Path.Combine(bundle, "etabs"), rdir = Path.Combine(bundle, "results");
            foreach (var d in new[] { mdir, tdir, edir, rdir })
            {
                // The four sub-folders are wiped so that stale files from an earlier export never
                // mix with new ones. Files directly in the bundle root, and sub-run folders such
                // as fifty or wall25, are not deleted here.
                if (Directory.Exists(d)) Directory.Delete(d, true);
                Directory.CreateDirectory(d);
            }
            // copy (never modify) the reference model and its .$et if present
            string copy = Path.Combine(mdir, "model.EDB");
            // All edits, the save and the analysis act on this copy, whose result stores land
            // beside it in model/. The folder was just recreated, so the copy cannot collide with
            // an older file.
            File.Copy(edb, copy);
            string et = Path.ChangeExtension(edb, ".$et");
            if (File.Exists(et)) File.Copy(et, Path.ChangeExtension(copy, ".$et"));

            // the model's _pack_values.json goes into the bundle
            string pvj = Path.Combine(Path.GetDirectoryName(edb), "_pack_values.json");
            // Overwrites any copy already in the bundle. A missing file is simply not copied.
            if (File.Exists(pvj)) File.Copy(pvj, Path.Combine(bundle, "_pack_values.json"), true);

            // attach to an ETABS we started, not just whichever is running
            var before = new HashSet<int>(Process.GetProcessesByName("ETABS").Select(p => p.Id));
            // Starts a new ETABS instance from Exe rather than attaching to a running one.
            eapi = new ETABSv1.Helper().CreateObject(Exe);
            eapi.ApplicationStart();
            // Unhide failures are swallowed because showing the window is only cosmetic; without
            // --show the instance runs hidden.
            if (args.Contains("--show")) { try { eapi.Unhide(); } catch { } } else eapi.Hide();
            // The new PID is the first ETABS process that did not exist before the start. If none
            // is found, pid stays 0 and the forced kill in finally is skipped.
            pid = Process.GetProcessesByName("ETABS").Select(p => p.Id).Except(before).FirstOrDefault();

            var sap = eapi.SapModel;
            int ret = sap.File.OpenFile(copy);
            Say("ETABS pid " + pid + ", open ret " + ret);
            // Returning here still goes through finally, which closes ETABS and the log.
            if (ret != 0) return 1;

            // count the area objects designed as walls
            int nareas = 0; string[] anames = null; _wallAreas = 0;
            // The counter is reset before counting, so the value Main reads reflects only the
            // model of the latest run. If the name list call fails, the count stays 0 and Main
            // starts no sub-runs.
            if (sap.AreaObj.GetNameList(ref nareas, ref anames) == 0)
                foreach (var an in anames ?? Array.Empty<string>())
                { ETABSv1.eAreaDesignOrientation o = ETABSv1.eAreaDesignOrientation.Null; if (sap.AreaObj.GetDesignOrientation(an, ref o) == 0 && o == ETABSv1.eAreaDesignOrientation.Wall) _wallAreas++; }

            // Database units are captured before present units are switched, and are reported in
            // the manifest.
            string units = sap.GetDatabaseUnits().ToString();
            sap.SetPresentUnits(ETABSv1.eUnits.kN_m_C);

            // optional parameter changes, made in present units kN, m
            if (changes != null)
            {
                // Edits through the API need the model unlocked. The units are reset after each
                // edit step so the next step starts in kN, m, whatever the step left behind.
                sap.SetModelIsLocked(false);
                Say("changes applied: " + ApplyChanges(sap, changes));
                sap.SetPresentUnits(ETABSv1.eUnits.kN_m_C);
            }

            // seismic factor on every user-coefficient auto seismic load and every response-spectrum case
            int fi = Array.IndexOf(args, "--seismic-factor");
            // The factor must be a dot-decimal number, e.g. "--seismic-factor 1.1". A malformed
            // value throws, which ends the run with code 1.
            if (fi > 0 && fi + 1 < args.Length)
            { sap.SetModelIsLocked(false); Say("seismic factor: " + SeismicFactor(sap, double.Parse(args[fi + 1], CI))); sap.SetPresentUnits(ETABSv1.eUnits.kN_m_C); }
            // seismic settings from a file: pattern C/K, top story, eccentricity, spectrum factors, combo factors, rho
            int si = Array.IndexOf(args, "--seismic");
            // The seismic file path is resolved against the current directory before it is read.
            if (si > 0 && si + 1 < args.Length)
            { sap.SetModelIsLocked(false); Say("seismic: " + SeismicSet(sap, Path.GetFullPath(args[si + 1]))); sap.SetPresentUnits(ETABSv1.eUnits.kN_m_C); }
            // beams lying inside shear walls get section None
            if (!args.Contains("--keep-inwall-beams")) { sap.SetModelIsLocked(false); Say("beams inside walls → None: " + NullInWallBeams(sap)); sap.SetPresentUnits(ETABSv1.eUnits.kN_m_C); }
            // the 50 % wall bundle
            if (args.Contains("--fifty")) { sap.SetModelIsLocked(false); Say("50 % wall model: " + Fifty.Build(eapi, sap, copy, bundle, args, Say)); sap.SetModelIsLocked(false); sap.SetPresentUnits(ETABSv1.eUnits.kN_m_C); }
            // the frame-only bundle for the 25 % check
            if (args.Contains("--wall25") || args.Contains("--wall25-pack")) { sap.SetModelIsLocked(false); Say("25 % frame model: " + Wall25Export.Build(eapi, sap, copy, bundle, args, Say)); sap.SetModelIsLocked(false); sap.SetPresentUnits(ETABSv1.eUnits.kN_m_C); }
            // raw tables on the loaded model
            ExportTables(sap, tdir, null, "model");

            // spring layer the binary store cannot carry
            ExportSprings(sap, tdir);

            // analyse: the solver's stiffness case is Dead, else the first linear static case
            int nlc = 0; string[] lcs = null;
            // Only linear static cases are candidates for the solver's stiffness case.
            sap.LoadCases.GetNameList(ref nlc, ref lcs, ETABSv1.eLoadCaseType.LinearStatic);
            // Prefers a case literally named "Dead"; otherwise uses the first linear static case,
            // or an empty string if there are none.
            string stiff = lcs != null && lcs.Contains("Dead") ? "Dead" : (lcs != null && lcs.Length > 0 ? lcs[0] : "");
            int snp = 0, sfs = 0, srl = 0, snt = 0, se = 0; string sae = "";
            // Reads every current solver option so that only the stiffness case name is replaced
            // when they are written back.
            sap.Analyze.GetSolverOption_3(ref snp, ref sfs, ref srl, ref snt, ref se, ref sae);
            sap.Analyze.SetSolverOption_3(snp, sfs, srl, snt, se, stiff);
            // Saving before the analysis fixes the file location that the result stores are
            // written beside.
            sap.File.Save(copy);

            sap.SetModelIsLocked(false);
            // An empty name with the all flag set marks every load case to run.
            sap.Analyze.SetRunCaseFlag("", true, true);
            var analysisSw = Stopwatch.StartNew();
            ret = sap.Analyze.RunAnalysis();
            // Only the RunAnalysis call is timed; this value goes into the manifest as
            // analysisSeconds.
            double analysisSeconds = analysisSw.Elapsed.TotalSeconds;
            Say("RunAnalysis ret " + ret + " " + analysisSeconds.ToString("0.0", CI) + " s (stiffness case " + stiff + ")");
            if (ret != 0) return 1;

            // the binary result stores, verbatim
            foreach (string ext in new[] { "TXA", "TXE", "TXC", "TXK", "TXM" })
            {
                // The stores share the copy's base name and differ only by extension. A missing
                // store is logged but does not fail the run.
                string src = Path.ChangeExtension(copy, "." + ext);
                if (File.Exists(src)) File.Copy(src, Path.Combine(edir, "model." + ext), true);
                else Say("missing " + ext);
            }

            sap.SetPresentUnits(ETABSv1.eUnits.kN_m_C);
            // Pure analysis results are written before any design, so they do not depend on the
            // design step.
            List<string> cases = ExportResults(sap, rdir);

            // design after the pure results, then design-dependent tables
            if (args.Contains("--design"))
            {
                // The same stopwatch is reused to time the concrete design.
                analysisSw.Restart();
                int dret = sap.DesignConcrete.StartDesign();
                Say("concrete design ret " + dret + " " + analysisSw.Elapsed.TotalSeconds.ToString("0.0", CI) + " s");
                sap.SetPresentUnits(ETABSv1.eUnits.kN_m_C);
                int n = 0; string[] names = null; string[] combs = null;
                // Every load case and every combination is selected for display, so the
                // design-dependent tables are filled for all of them. Null combination lists are
                // replaced by an empty array first.
                sap.LoadCases.GetNameList(ref n, ref names);
                sap.DatabaseTables.SetLoadCasesSelectedForDisplay(ref names);
                sap.RespCombo.GetNameList(ref n, ref combs); combs = combs ?? Array.Empty<string>();
                sap.DatabaseTables.SetLoadCombinationsSelectedForDisplay(ref combs);
                // Only tables accepted by this filter are written, and they are indexed under the
                // "design" tag in _index-design.txt.
                ExportTables(sap, tdir, k => k.StartsWith("Concrete", StringComparison.OrdinalIgnoreCase) || k == "Story Drifts" || k == "Joint Drifts"
                    || k.StartsWith("Element Forces - Beams") || k.StartsWith("Element Forces - Columns") || k.StartsWith("Pier Forces")
                    || k == "Story Max Over Avg Displacements" || k == "Diaphragm Max Over Avg Drifts"
                    || k == "Base Reactions" || k == "Story Forces", "design");
            }
            else
            {
                // without design: pier forces, torsion checks, base reactions and story forces for all load cases
                int n2 = 0; string[] names2 = null;
                // Only load cases are selected here, because no combinations are selected in this
                // branch. The tables written are indexed under the "piers" tag.
                sap.LoadCases.GetNameList(ref n2, ref names2);
                sap.DatabaseTables.SetLoadCasesSelectedForDisplay(ref names2);
                ExportTables(sap, tdir, k => k == "Pier Forces" || k == "Story Max Over Avg Displacements" || k == "Diaphragm Max Over Avg Drifts"
                    || k == "Base Reactions" || k == "Story Forces", "piers");
            }

            // The JSON text is assembled by hand with "\n" line ends. The cases list follows
            // ExportResults' order: linear static first, then response spectrum.
            var manifest = new StringBuilder();
            manifest.Append("{\n");
            manifest.Append("  \"format\": \"delta-bundle\",\n  \"version\": 1,\n");
            // Only the file name of the source model is recorded, never its folder.
            manifest.Append("  \"source\": \"" + Path.GetFileName(edb).Replace("\\", "/") + "\",\n");
            manifest.Append("  \"etabs\": \"21\",\n  \"databaseUnits\": \"" + units + "\",\n  \"stiffnessCase\": \"" + stiff + "\",\n");
            manifest.Append("  \"cases\": [" + string.Join(", ", cases.Select(c => "\"" + c + "\"")) + "],\n");
            manifest.Append("  \"changes\": " + (changes != null ? "\"" + Path.GetFileName(changes) + "\"" : "null") + ",\n");
            manifest.Append("  \"analysisSeconds\": " + analysisSeconds.ToString("0.0", CI) + ",\n");
            // exportSeconds spans the whole run so far, including the analysis.
            manifest.Append("  \"exportSeconds\": " + sw.Elapsed.TotalSeconds.ToString("0.0", CI) + "\n}\n");
            File.WriteAllText(Path.Combine(bundle, "manifest.json"), manifest.ToString(), new UTF8Encoding(false));
            Say("bundle ready in " + sw.Elapsed.TotalSeconds.ToString("0.0", CI) + " s");
            return 0;
        }
        catch (Exception ex) { Say("EXCEPTION " + ex); return 1; }
        finally
        {
            // The instance exits without saving. Errors are swallowed because ETABS may already be
            // gone.
            if (eapi != null) { try { eapi.ApplicationExit(false); } catch { } }
            if (pid != 0)
            {
                // ETABS gets three seconds to exit on its own. If it is still alive, the process
                // this run started is killed; a process from another run or user is never touched.
                Thread.Sleep(3000);
                try { var p = Process.GetProcessById(pid); if (!p.HasExited) p.Kill(); } catch { }
            }
            _log?.Close();
        }
    }

    /// <summary>changes.csv: lines of wallprop,&lt;newSection&gt;,&lt;from&gt;,&lt;thickness m&gt; | area,&lt;area&gt;,&lt;section&gt; | release,&lt;frame&gt; | areamod,&lt;area&gt;,&lt;factor on the first 8 modifiers&gt; | jmod,&lt;frame&gt;,&lt;torsion modifier&gt; | frame,&lt;frame&gt;,&lt;b&gt;,&lt;d&gt;[,col,...]; frame edits go to new sections so nothing else changes</summary>
    static int ApplyChanges(ETABSv1.cSapModel sap, string csv)
    {
        // Maps a base section plus the requested fields to the generated section name. Frames that
        // ask for the same change on the same base section then share one new section instead of
        // getting duplicates.
        int applied = 0; var made = new Dictionary<string, string>();   // base-section+new dims → new unique name
        foreach (var raw in File.ReadAllLines(csv))
        {
            // Blank lines and lines starting with "#" are skipped. Lines whose first field matches
            // no known kind fall through every branch and are ignored.
            string line = raw.Trim(); if (line.Length == 0 || line.StartsWith("#")) continue;
            // Fields are split on commas and trimmed, so quoted values or values containing commas
            // are not supported.
            string[] f = line.Split(',').Select(x => x.Trim()).ToArray();
            if (f[0] == "wallprop")
            {
                ETABSv1.eWallPropType pt = ETABSv1.eWallPropType.Specified; ETABSv1.eShellType sh = ETABSv1.eShellType.ShellThin;
                string mat = "", notes = "", guid = ""; double oldTh = 0; int col = 0;
                // Reads type, shell type and material from section f[2]. The new section f[1] is
                // then created with those and the thickness from f[3] in metres, with default
                // colour.
                int gr = sap.PropArea.GetWall(f[2], ref pt, ref sh, ref mat, ref oldTh, ref col, ref notes, ref guid);
                int sr = sap.PropArea.SetWall(f[1], pt, sh, mat, double.Parse(f[3], CI), -1, "", "");
                double[] mods = null;
                // Stiffness modifiers are copied from the source section only when they can be
                // read.
                if (sap.PropArea.GetModifiers(f[2], ref mods) == 0 && mods != null) sap.PropArea.SetModifiers(f[1], ref mods);
                Say("  wall section " + f[1] + " = " + f[2] + " at " + f[3] + " m (get " + gr + ", set " + sr + ")");
                // Only a successful SetWall counts as an applied change. A failure to copy
                // modifiers does not affect the count.
                if (sr == 0) applied++;
            }
            else if (f[0] == "area")
            {
                // Assigns an existing section to one area object. The return code decides whether
                // the change counts.
                int r = sap.AreaObj.SetProperty(f[1], f[2], ETABSv1.eItemType.Objects);
                Say("  area " + f[1] + " -> " + f[2] + " ret " + r);
                if (r == 0) applied++;
            }
            else if (f[0] == "release")
            {
                bool[] pi = new bool[6], pj = new bool[6]; double[] si = new double[6], sj = new double[6];
                sap.FrameObj.GetReleases(f[1], ref pi, ref pj, ref si, ref sj);
                // Releases indices 4 and 5 at both ends, leaving the other releases and the
                // partial fixity values as they were read.
                pi[4] = pi[5] = pj[4] = pj[5] = true;
                int r = sap.FrameObj.SetReleases(f[1], ref pi, ref pj, ref si, ref sj, ETABSv1.eItemType.Objects);
                Say("  release " + f[1] + " ret " + r);
                if (r == 0) applied++;
            }
            else if (f[0] == "areamod")
            {
                double[] mods = null; sap.AreaObj.GetModifiers(f[1], ref mods);
                // When the modifiers cannot be read, ten ones are used as the starting point.
                if (mods == null || mods.Length < 10) mods = new[] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1.0 };
                double k = double.Parse(f[2], CI);
                // Only the first eight modifiers are scaled; the last two keep their values.
                // Example: factor 0.7 on the default gives 0.7 for entries 0–7 and 1 for entries
                // 8–9.
                for (int i = 0; i < 8; i++) mods[i] *= k;
                int r = sap.AreaObj.SetModifiers(f[1], ref mods, ETABSv1.eItemType.Objects);
                Say("  areamod " + f[1] + " × " + f[2] + " ret " + r);
                if (r == 0) applied++;
            }
            else if (f[0] == "jmod")      // frame torsion modifier (modifier index 3)
            {
                double[] mods = null; sap.FrameObj.GetModifiers(f[1], ref mods);
                if (mods == null || mods.Length < 8) mods = new[] { 1.0, 1, 1, 1, 1, 1, 1, 1 };
                // Unlike areamod, the value replaces modifier 3 outright instead of multiplying
                // it.
                mods[3] = double.Parse(f[2], CI);
                int r = sap.FrameObj.SetModifiers(f[1], ref mods, ETABSv1.eItemType.Objects);
                Say("  jmod " + f[1] + " -> " + f[2] + " ret " + r);
                if (r == 0) applied++;
            }
            else if (f[0] == "frame")
            {
                // Width b and depth d are read in metres, in the present kN, m units.
                double nb = double.Parse(f[2], CI), nd = double.Parse(f[3], CI);
                string sec = "", rs = "";
                // The frame's current section is the base that the new section copies its
                // material, modifiers and rebar from.
                sap.FrameObj.GetSection(f[1], ref sec, ref rs);
                // every field beyond the frame name is part of the new section's identity
                string newsec = sec + "|" + string.Join("|", f.Skip(2));
                if (!made.TryGetValue(newsec, out string usec))
                {
                    string nm = "", mat = "", rebar = "", ovr = ""; double oh = 0, ow = 0; int eg = 0;
                    // The base section is read as a rectangle only to obtain its material; its old
                    // dimensions are discarded.
                    sap.PropFrame.GetRectangle(sec, ref nm, ref mat, ref oh, ref ow, ref eg, ref rebar, ref ovr);
                    double[] mods = null; sap.PropFrame.GetModifiers(sec, ref mods);
                    // Name example: b = 0.4, d = 0.6 with two sections already made gives
                    // "D40X60_2". The trailing counter keeps names unique when equal sizes come
                    // from different base sections or overrides.
                    usec = "D" + Math.Round(nb * 100) + "X" + Math.Round(nd * 100) + "_" + made.Count;
                    // Depth goes into the first dimension argument and width into the second.
                    sap.PropFrame.SetRectangle(usec, mat, nd, nb, -1, "", "");
                    if (mods != null) sap.PropFrame.SetModifiers(usec, ref mods);
                    // copy the source section's rebar
                    int rtype = 0; sap.PropFrame.GetTypeRebar(sec, ref rtype);
                    // Rebar type 1 is copied through the column rebar calls and type 2 through the
                    // beam calls. Any other type leaves the new section without copied rebar.
                    if (rtype == 1)
                    {
                        string refmat = "", tiemat = "", pat = "", tiecore = ""; int nr = 0, db = 0, nc = 0, ph = 0, dir = 0;
                        int nrx = 0, nry = 0;
                        double sd = 0, srw = 0;
                        bool designed = false;
                        sap.PropFrame.GetRebarColumn(sec, ref refmat, ref tiemat, ref nr, ref db, ref sd, ref nc, ref ph, ref dir, ref pat, ref
                            tiecore, ref srw, ref nrx, ref nry, ref designed);
                        // optional column overrides: bars along 3 and 2, bar size, tie size, tie spacing, tie legs along 2 and 3, designed flag
                        if (f.Length >= 13 && f[4] == "col") { ph = int.Parse(f[5], CI); dir = int.Parse(f[6], CI); pat = f[7]; tiecore = f[8]; srw = double.Parse(f[9], CI); nrx = int.Parse(f[10], CI); nry = int.Parse(f[11], CI); designed = f[12] == "1"; }
                        int cr = sap.PropFrame.SetRebarColumn(usec, refmat, tiemat, nr, db, sd, nc, ph, dir, pat, tiecore, srw, nrx, nry, designed);
                        Say("  section " + usec + ": column rebar " + ph + "×" + dir + " " + pat + ", ties " + tiecore + "@" + srw + " " + nrx + "×" + nry + (designed ? " designed" : " check") + " ret " + cr);
                    }
                    else if (rtype == 2)
                    {
                        string bmat = "", tmat = ""; double at = 0, ab = 0, atz = 0, ac = 0, ts = 0, bcov = 0;
                        sap.PropFrame.GetRebarBeam(sec, ref bmat, ref tmat, ref at, ref ab, ref atz, ref ac, ref ts, ref bcov);
                        int br = sap.PropFrame.SetRebarBeam(usec, bmat, tmat, at, ab, atz, ac, ts, bcov);
                        Say("  section " + usec + ": beam rebar covers " + at + "/" + ab + " ret " + br);
                    }
                    // Recorded only after the section and its rebar are created, so a later line
                    // with the same key reuses it.
                    made[newsec] = usec;
                }
                // The frame gets the new section whether or not the rebar copy succeeded. Only
                // this assignment's return code counts.
                int r = sap.FrameObj.SetSection(f[1], usec, ETABSv1.eItemType.Objects, 0, 0);
                Say("  frame " + f[1] + " " + sec + " -> " + usec + " ret " + r);
                if (r == 0) applied++;
            }
        }
        // Counts changes whose key ETABS call returned 0, not the number of lines read.
        return applied;
    }

    // a beam counts as inside a wall when it runs within 5° of the wall's longest plan chord, both ends lie within 0.15 m of
    // that chord, the wall spans the beam's level and at least half the beam's length (less 0.05 m) overlaps the chord;
    // walls whose pier label starts with RW are left out. Such beams get section None.
    static string NullInWallBeams(ETABSv1.cSapModel sap)
    {
        // Units are fixed here because the 0.15 m, 0.05 m and 0.01 m² tolerances below are in
        // metres.
        sap.SetPresentUnits(ETABSv1.eUnits.kN_m_C);
        Func<string, double[]> xyz = p => { double x = 0, y = 0, z = 0; sap.PointObj.GetCoordCartesian(p, ref x, ref y, ref z, "Global"); return new[] { x, y, z }; };

        // walls as x0, y0, x1, y1, zmin, zmax
        var walls = new List<double[]>();
        int na = 0; string[] anames = null;
        sap.AreaObj.GetNameList(ref na, ref anames);
        foreach (string an in anames ?? Array.Empty<string>())
        {
            ETABSv1.eAreaDesignOrientation o = ETABSv1.eAreaDesignOrientation.Null;
            sap.AreaObj.GetDesignOrientation(an, ref o);
            // Only area objects designed as walls can make a beam count as inside a wall.
            if (o != ETABSv1.eAreaDesignOrientation.Wall) continue;
            string pier = "";
            sap.AreaObj.GetPier(an, ref pier);
            if ((pier ?? "").Trim().StartsWith("RW", StringComparison.OrdinalIgnoreCase)) continue;
            int np = 0; string[] pts = null;
            sap.AreaObj.GetPoints(an, ref np, ref pts);
            // Areas with fewer than three points have no plan extent to test against.
            if (np < 3) continue;
            // Each corner is fetched in global coordinates, so an area with n corners costs n API
            // calls.
            var corners = pts.Take(np).Select(xyz).ToList();
            double[] ea = null, eb = null; double best = -1;
            foreach (var p in corners)
                foreach (var q in corners)
                {
                    // The longest plan chord is found by comparing squared plan distances over
                    // every ordered pair of corners; heights are ignored.
                    double d2 = (p[0] - q[0]) * (p[0] - q[0]) + (p[1] - q[1]) * (p[1] - q[1]);
                    if (d2 > best) { best = d2; ea = p; eb = q; }
                }
            // A squared chord under 0.01 m², i.e. shorter than 0.1 m, marks a wall with no usable
            // plan direction, such as a horizontal area seen edge-on.
            if (best < 0.01) continue;
            // The z range is taken over all corners and is later compared with the beam's level.
            walls.Add(new[] { ea[0], ea[1], eb[0], eb[1], corners.Min(p => p[2]), corners.Max(p => p[2]) });
        }

        // Cosine of 5°, about 0.9962. Beams whose direction cosine with the chord is lower in
        // absolute value are not parallel enough.
        double cosTol = Math.Cos(0.08726646259971647);   // 5°
        var dropped = new List<string>(); int failed = 0;
        int nf = 0; string[] fnames = null;
        sap.FrameObj.GetNameList(ref nf, ref fnames);
        foreach (string fn in fnames ?? Array.Empty<string>())
        {
            ETABSv1.eFrameDesignOrientation fo = ETABSv1.eFrameDesignOrientation.Null;
            sap.FrameObj.GetDesignOrientation(fn, ref fo);
            // Only frames designed as beams are tested, and beams already at None are skipped.
            if (fo != ETABSv1.eFrameDesignOrientation.Beam) continue;
            string sec = "", sauto = "";
            sap.FrameObj.GetSection(fn, ref sec, ref sauto);
            if (string.Equals(sec, "None", StringComparison.OrdinalIgnoreCase)) continue;
            string pi = "", pj = "";
            sap.FrameObj.GetPoints(fn, ref pi, ref pj);
            double[] a = xyz(pi), b = xyz(pj);
            // Beams whose ends differ in height by more than 0.05 m count as sloped and are never
            // removed.
            if (Math.Abs(a[2] - b[2]) > 0.05) continue;
            double dx = b[0] - a[0], dy = b[1] - a[1];
            double len = Math.Sqrt(dx * dx + dy * dy);
            double z = a[2];
            // A zero plan length would divide by zero in the angle test, so vertical or degenerate
            // frames are skipped.
            if (len < 1e-06) continue;

            double inside = 0;
            foreach (var w in walls)
            {
                // A wall is considered only when its top is at or above z − 0.05 and its bottom is
                // below z − 0.05. A wall whose base sits at the beam's level, such as one starting
                // on that floor, is therefore not used.
                if (w[5] < z - 0.05 || w[4] >= z - 0.05) continue;
                double wx = w[2] - w[0], wy = w[3] - w[1];
                double wl = Math.Sqrt(wx * wx + wy * wy);
                double ux = wx / wl, uy = wy / wl;
                // The absolute value accepts beams drawn either way along the wall.
                if (Math.Abs((dx * wx + dy * wy) / (len * wl)) < cosTol) continue;
                // Perpendicular plan distance from a point to the chord line, from the cross
                // product with the chord's unit vector.
                Func<double[], double> off = p => Math.Abs((p[0] - w[0]) * uy - (p[1] - w[1]) * ux);
                if (off(a) > 0.15 || off(b) > 0.15) continue;
                double sa = (a[0] - w[0]) * ux + (a[1] - w[1]) * uy;
                double sb = (b[0] - w[0]) * ux + (b[1] - w[1]) * uy;
                // The beam's span projected onto the chord is clipped to the chord's extent [0,
                // wl]. Example: chord 4 m, ends projecting at 3 and 6 gives min(4, 6) − max(0, 3)
                // = 1 m. Overlaps from several walls add up.
                inside += Math.Max(0, Math.Min(wl, Math.Max(sa, sb)) - Math.Max(0, Math.Min(sa, sb)));
            }
            // Example: a 3 m beam needs at least 0.5·3 − 0.05 = 1.45 m of overlap, so the 1 m
            // above would keep its section.
            if (inside < 0.5 * len - 0.05) continue;

            string label = "", story = "";
            sap.FrameObj.GetLabelFromName(fn, ref label, ref story);
            // The report uses each beam's label and story rather than its internal name. Failed
            // assignments are only counted.
            if (sap.FrameObj.SetSection(fn, "None", ETABSv1.eItemType.Objects, 0, 0) == 0) dropped.Add(label + "/" + story);
            else failed++;
        }
        // Example result: "2 beams: B12/Story3 B14/Story3", or "0 beams" when nothing matched.
        return dropped.Count + " beams" + (failed > 0 ? " (" + failed + " failed)" : "") + (dropped.Count > 0 ? ": " + string.Join(" ", dropped) : "");
    }

    static string SeismicFactor(ETABSv1.cSapModel sap, double factor)
    {
        var log = new List<string>();
        int n = 0;
        int ver = 0, rows = 0; string[] fields = null, data = null;
        // The table arrives as a flat row-major array; cell (r, column) sits at data[r ·
        // fields.Length + column].
        int gr = sap.DatabaseTables.GetTableForEditingArray(UserCoefTable, "", ref ver, ref fields, ref rows, ref data);
        if (gr == 0 && fields != null && rows > 0)
        {
            int nf = fields.Length;
            int ic = Array.IndexOf(fields, "C");
            int iname = Array.IndexOf(fields, "Name");
            if (ic < 0) log.Add("no C field in " + UserCoefTable + ": " + string.Join("|", fields));
            else
            {
                for (int r = 0; r < rows; r++)
                {
                    double c;
                    // Rows whose C value is not a number keep their cell unchanged and are not
                    // logged. Example: C 0.12 with factor 1.1 becomes 0.132.
                    if (!double.TryParse(data[r * nf + ic], NumberStyles.Float, CI, out c)) continue;
                    data[r * nf + ic] = (c * factor).ToString("R", CI);
                    log.Add((iname >= 0 ? data[r * nf + iname] : r.ToString()) + " C " + c.ToString("0.#####", CI) + " → " + (c * factor).ToString("0.#####", CI));
                }
                int sr = sap.DatabaseTables.SetTableForEditingArray(UserCoefTable, ref ver, ref fields, rows, ref data);
                int fatal = 0, errors = 0, warnings = 0, info = 0; string msg = "";
                // The edited table only takes effect once applied. Messages are logged only when
                // there are fatal errors or errors.
                int ar = sap.DatabaseTables.ApplyEditedTables(true, ref fatal, ref errors, ref warnings, ref info, ref msg);
                log.Add("table set " + sr + ", apply " + ar + " (fatal " + fatal + ", errors " + errors + ")" + (fatal + errors > 0 ? " " + msg : ""));
            }
        }
        else log.Add(UserCoefTable + ": get ret " + gr);

        string[] rsCases = null;
        sap.LoadCases.GetNameList(ref n, ref rsCases, ETABSv1.eLoadCaseType.ResponseSpectrum);
        foreach (string lc in rsCases ?? Array.Empty<string>())
        {
            int nl = 0; string[] lname = null, func = null, csys = null; double[] sf = null, ang = null;
            // Cases whose loads cannot be read, or that have no loads, are skipped silently.
            if (sap.LoadCases.ResponseSpectrum.GetLoads(lc, ref nl, ref lname, ref func, ref sf, ref csys, ref ang) != 0 || nl == 0) continue;
            double old = sf[0];
            // Every load's scale factor is multiplied, but the log shows only the first. Example:
            // SF 9.81 with factor 1.1 becomes 10.791.
            for (int i = 0; i < nl; i++) sf[i] *= factor;
            int r = sap.LoadCases.ResponseSpectrum.SetLoads(lc, nl, ref lname, ref func, ref sf, ref csys, ref ang);
            log.Add(lc + " SF " + old.ToString("0.#####", CI) + " → " + sf[0].ToString("0.#####", CI) + " ret " + r);
        }
        return string.Join("; ", log);
    }

    /// <summary>seismic file: rhopref,&lt;rho&gt; | pattern,&lt;name&gt;,&lt;C&gt;,&lt;K&gt; | spectrum,&lt;case&gt;,&lt;SF&gt; | ecc,&lt;name&gt;,&lt;ratio&gt; | top,&lt;pattern&gt;,&lt;story&gt; | combo,&lt;combo&gt;,&lt;case&gt;,&lt;factor&gt;</summary>
    static string SeismicSet(ETABSv1.cSapModel sap, string file)
    {
        var log = new List<string>();
        var patterns = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
        var spectra = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var ecc = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var combos = new List<string[]>();
        double rho = double.NaN;
        var tops = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Lines are split on commas before the "#" test. Lines with too few fields are ignored,
        // and a repeated key overrides the earlier value since the dictionaries ignore case.
        foreach (string line in File.ReadAllLines(file))
        {
            string[] p = line.Split(',');
            if (line.StartsWith("#")) continue;
            if (p[0] == "rhopref" && p.Length >= 2) rho = double.Parse(p[1], CI);
            else if (p.Length >= 3)
            {
                if (p[0] == "pattern" && p.Length >= 4) patterns[p[1]] = new[] { double.Parse(p[2], CI), double.Parse(p[3], CI) };
                else if (p[0] == "spectrum") spectra[p[1]] = double.Parse(p[2], CI);
                else if (p[0] == "ecc") ecc[p[1]] = double.Parse(p[2], CI);
                else if (p[0] == "top") tops[p[1]] = p[2].Trim();
                else if (p[0] == "combo" && p.Length >= 4) combos.Add(p);
            }
        }

        if (combos.Count > 0)
        {
            int ok = 0, bad = 0;
            foreach (string[] c in combos)
            {
                ETABSv1.eCNameType ct = ETABSv1.eCNameType.LoadCase;
                // Each combo line sets the factor of one load case inside one combination, in file
                // order.
                if (sap.RespCombo.SetCaseList(c[1], ref ct, c[2], double.Parse(c[3], CI)) == 0) ok++;
                else bad++;
            }
            log.Add("ρ: " + ok + " combo factors set" + (bad > 0 ? ", " + bad + " failed" : ""));
        }

        if (!double.IsNaN(rho))
        {
            // The same rho goes into both ACI 318-14 preference tables, and each gets its own
            // result in the log.
            foreach (string key in new[] { "Concrete Frame Design Preferences - ACI 318-14", "Shear Wall Design Preferences - ACI 318-14" })
                log.Add(key + " «Design System Rho» = " + rho.ToString("0.###", CI) + ": " + SetPref(sap, key, "Design System Rho", rho));
        }

        // Units are fixed before the table edit so the table values are read and written in kN, m.
        sap.SetPresentUnits(ETABSv1.eUnits.kN_m_C);
        int ver = 0, rows = 0; string[] fields = null, data = null;
        int gr = sap.DatabaseTables.GetTableForEditingArray(UserCoefTable, "", ref ver, ref fields, ref rows, ref data);
        if (gr == 0 && fields != null && rows > 0)
        {
            int nf = fields.Length;
            int ic = Array.IndexOf(fields, "C");
            int ik = Array.IndexOf(fields, "K");
            int iname = Array.IndexOf(fields, "Name");
            int iecc = Array.IndexOf(fields, "EccRatio");
            if (iecc < 0) iecc = Array.IndexOf(fields, "Ecc Ratio");
            // If C, K or Name is missing, none of the pattern, top-story or eccentricity edits are
            // made to the table.
            if (ic < 0 || ik < 0 || iname < 0) log.Add("fields missing in " + UserCoefTable + ": " + string.Join("|", fields));
            else
            {
                for (int r = 0; r < rows; r++)
                {
                    string name = data[r * nf + iname];
                    double[] ck;
                    // Rows whose name has no pattern entry keep their C and K. The match on name
                    // ignores case because the dictionary does.
                    if (patterns.TryGetValue(name, out ck))
                    {
                        log.Add(name + " C " + data[r * nf + ic] + "->" + ck[0].ToString("0.######", CI) + " K " + data[r * nf + ik] + "->" + ck[1].ToString("0.#####", CI));
                        data[r * nf + ic] = ck[0].ToString("R", CI);
                        data[r * nf + ik] = ck[1].ToString("R", CI);
                    }
                    string top;
                    if (tops.TryGetValue(name, out top))
                    {
                        // The top-story column is looked up with and without the space, once per
                        // row that needs it.
                        int it = Array.IndexOf(fields, "TopStory");
                        if (it < 0) it = Array.IndexOf(fields, "Top Story");
                        if (it < 0) log.Add("no Top Story field in " + UserCoefTable + ": " + string.Join("|", fields));
                        else
                        {
                            log.Add(name + " top " + data[r * nf + it] + "->" + top);
                            data[r * nf + it] = top;
                        }
                    }
                    double e;
                    if (ecc.TryGetValue(name, out e))
                    {
                        if (iecc < 0)
                        {
                            log.Add("no eccentricity field in " + UserCoefTable + ": " + string.Join("|", fields));
                        }
                        else
                        {
                            log.Add(name + " ecc " + data[r * nf + iecc] + "->" + e.ToString("0.#####", CI));
                            // A pattern row and a response-spectrum case can share an ecc key; the
                            // same ratio is then written to both.
                            data[r * nf + iecc] = e.ToString("R", CI);
                        }
                    }
                }
                int sr = sap.DatabaseTables.SetTableForEditingArray(UserCoefTable, ref ver, ref fields, rows, ref data);
                int fatal = 0, errors = 0, warnings = 0, info = 0; string msg = "";
                int ar = sap.DatabaseTables.ApplyEditedTables(true, ref fatal, ref errors, ref warnings, ref info, ref msg);
                log.Add("table set " + sr + ", apply " + ar + " (fatal " + fatal + ", errors " + errors + ")" + (fatal + errors > 0 ? " " + msg : ""));
            }
        }
        else log.Add(UserCoefTable + ": get ret " + gr);

        foreach (var kv in spectra)
        {
            int nl = 0; string[] lname = null, func = null, csys = null; double[] sf = null, ang = null;
            if (sap.LoadCases.ResponseSpectrum.GetLoads(kv.Key, ref nl, ref lname, ref func, ref sf, ref csys, ref ang) != 0 || nl == 0)
            {
                log.Add(kv.Key + ": no loads");
                continue;
            }
            double first = sf[0];
            // All loads of the case are rescaled in proportion so the first one becomes the
            // requested value. Example: [9.81, 2.943] set to 7 gives [7, 2.1]. If the first factor
            // is 0, every load is set to the value directly.
            for (int i = 0; i < nl; i++) sf[i] = first != 0 ? sf[i] / first * kv.Value : kv.Value;
            int r = sap.LoadCases.ResponseSpectrum.SetLoads(kv.Key, nl, ref lname, ref func, ref sf, ref csys, ref ang);
            log.Add(kv.Key + " SF " + first.ToString("0.#####", CI) + "->" + sf[0].ToString("0.#####", CI) + " ret " + r);
        }

        foreach (var kv in ecc)
        {
            double old = 0;
            // Eccentricity keys that are not response-spectrum cases fail this read and are
            // skipped without a log entry.
            if (sap.LoadCases.ResponseSpectrum.GetEccentricity(kv.Key, ref old) != 0) continue;
            int r = sap.LoadCases.ResponseSpectrum.SetEccentricity(kv.Key, kv.Value);
            log.Add(kv.Key + " ecc " + old.ToString("0.#####", CI) + "->" + kv.Value.ToString("0.#####", CI) + " ret " + r);
        }
        return string.Join("; ", log);
    }

    /// <summary>
    /// Writes one value into a named column of every row of an editable table and applies it. It
    /// returns "ok" or a short diagnostic string.
    /// </summary>
    static string SetPref(ETABSv1.cSapModel sap, string key, string col, double value)
    {
        int ver = 0, rows = 0; string[] fields = null, data = null;
        if (sap.DatabaseTables.GetTableForEditingArray(key, "", ref ver, ref fields, ref rows, ref data) != 0 || fields == null || rows < 1)
            return "table not read";
        int ix = Array.IndexOf(fields, col);
        // The column is tried by its exact name, then with its spaces removed. For "Design System
        // Rho" only, "Rho" is tried last.
        if (ix < 0) ix = Array.IndexOf(fields, col.Replace(" ", ""));
        if (ix < 0 && col == "Design System Rho") ix = Array.IndexOf(fields, "Rho");
        if (ix < 0) return "no field «" + col + "» (" + string.Join("|", fields) + ")";
        // The value is written with at most three decimals, so 1.2345 is stored as "1.235" in
        // every row.
        for (int r = 0; r < rows; r++) data[r * fields.Length + ix] = value.ToString("0.###", CI);
        int sr = sap.DatabaseTables.SetTableForEditingArray(key, ref ver, ref fields, rows, ref data);
        int fatal = 0, errors = 0, warnings = 0, info = 0; string msg = "";
        int ar = sap.DatabaseTables.ApplyEditedTables(true, ref fatal, ref errors, ref warnings, ref info, ref msg);
        if (sr != 0 || ar != 0 || fatal + errors != 0)
            return "set " + sr + ", apply " + ar + " (fatal " + fatal + ", errors " + errors + ") " + msg;
        return "ok";
    }

    static void ExportTables(ETABSv1.cSapModel sap, string dir, Func<string, bool> only = null, string tag = "model")
    {
        int n = 0; string[] keys = null, tnames = null; int[] imports = null; bool[] empty = null;
        // Lists every database table key together with a flag telling whether the table currently
        // holds data.
        sap.DatabaseTables.GetAllTables(ref n, ref keys, ref tnames, ref imports, ref empty);
        int ok = 0;
        using (var index = new StreamWriter(Path.Combine(dir, "_index-" + tag + ".txt"), false, new UTF8Encoding(false)))
        {
            for (int i = 0; i < n; i++)
            {
                // Tables that ETABS reports as empty are neither exported nor indexed.
                if (empty[i]) continue;
                string key = keys[i];
                // With a filter, only keys it accepts are exported. Without one, keys containing
                // any skip word are left out, except the four allowed Concrete prefixes.
                if (only != null ? !only(key)
                    : SkipWords.Any(w => key.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0)
                      && !key.StartsWith("Concrete Frame Design Overwrites") && !key.StartsWith("Concrete Column Overwrites")
                      && !key.StartsWith("Concrete Beam Overwrites") && !key.StartsWith("Concrete Frame Design Preferences"))
                    continue;
                // The file name is the key with every non-letter, non-digit character replaced,
                // e.g. "Story Forces" becomes "Story_Forces.csv".
                string file = Safe(key) + ".csv";
                string[] fields = new string[0]; int ver = 0;
                int r = sap.DatabaseTables.GetTableForDisplayCSVFile(key, ref fields, "", ref ver, Path.Combine(dir, file), ",");
                // Each attempted table is indexed with its return code, key and file name,
                // tab-separated, so tables that failed to export can still be seen.
                index.WriteLine(r + "\t" + key + "\t" + file);
                if (r == 0) ok++;
            }
        }
        Say(tag + " tables " + ok);
    }

    static void ExportSprings(ETABSv1.cSapModel sap, string dir)
    {
        int pn = 0; string[] pnames = null;
        sap.PointObj.GetNameList(ref pn, ref pnames);
        // The springs are written with CRLF line ends, and a Coupled column tells which rows came
        // from the coupled form.
        var sb = new StringBuilder("UniqueName,U1,U2,U3,R1,R2,R3,Coupled\r\n");
        int nall = 0;
        foreach (string nm in pnames ?? Array.Empty<string>())
        {
            double[] k = null;
            bool coup = false; sap.PointObj.IsSpringCoupled(nm, ref coup);
            if (coup)
            {
                double[] terms = null; if (sap.PointObj.GetSpringCoupled(nm, ref terms) != 0 || terms == null) continue;
                // Coupled springs that are entirely zero are skipped, as are points whose spring
                // cannot be read.
                if (terms.All(x => x == 0)) continue;
                // The coupled spring is the 21-term upper triangle of the 6×6 matrix stored column
                // by column. Indices 0, 2, 5, 9, 14 and 20 are its diagonal, so the off-diagonal terms
                // are not written.
                k = new[] { terms[0], terms[2], terms[5], terms[9], terms[14], terms[20] };
            }
            else
            {
                // An uncoupled spring is six stiffnesses, in the same order as the CSV header.
                if (sap.PointObj.GetSpring(nm, ref k) != 0 || k == null) continue;
                if (k.All(x => x == 0)) continue;
            }
            sb.Append(nm + "," + string.Join(",", k.Select(F)) + "," + (coup ? "Yes" : "No") + "\r\n");
            nall++;
        }
        // The file is written only when at least one point has a non-zero spring, so its absence
        // means none were found.
        if (nall > 0) File.WriteAllText(Path.Combine(dir, "Joint_Springs_API.csv"), sb.ToString());
    }

    static string Safe(string s)
    {
        var sb = new StringBuilder();
        // Letters and digits from any script are kept; every other character becomes '_'.
        foreach (char ch in s) sb.Append(char.IsLetterOrDigit(ch) ? ch : '_');
        return sb.ToString();
    }

    /// <summary>
    /// Writes joint, displacement, reaction, frame-force, offset and period CSVs. It returns the
    /// linear static and response-spectrum case names in the order they were exported.
    /// </summary>
    static List<string> ExportResults(ETABSv1.cSapModel sap, string dir)
    {
        var cases = new List<string>();
        int n = 0; string[] lin = null, rsp = null;
        sap.LoadCases.GetNameList(ref n, ref lin, ETABSv1.eLoadCaseType.LinearStatic);
        sap.LoadCases.GetNameList(ref n, ref rsp, ETABSv1.eLoadCaseType.ResponseSpectrum);
        cases.AddRange(lin ?? Array.Empty<string>());
        cases.AddRange(rsp ?? Array.Empty<string>());

        int nj = 0; string[] joints = null;
        sap.PointElm.GetNameList(ref nj, ref joints);
        var coords = new StringBuilder("elm,x,y,z\r\n");
        // Joints come from the analysis point elements, so the coordinates match the element names
        // used in disp.csv and react.csv.
        foreach (string j in joints)
        {
            double x = 0, y = 0, z = 0;
            sap.PointElm.GetCoordCartesian(j, ref x, ref y, ref z, "Global");
            coords.Append(j + "," + F(x) + "," + F(y) + "," + F(z) + "\r\n");
        }
        File.WriteAllText(Path.Combine(dir, "joints.csv"), coords.ToString());

        var disp = new StringBuilder("case,elm,u1,u2,u3,r1,r2,r3\r\n");
        var react = new StringBuilder("case,elm,f1,f2,f3,m1,m2,m3\r\n");
        var forces = new StringBuilder("case,frame,station,p,v2,v3,t,m2,m3\r\n");
        foreach (string c in cases)
        {
            // Exactly one case is selected for output at a time, so each block of results belongs
            // to case c. A case that cannot be selected is skipped in all three files.
            sap.Results.Setup.DeselectAllCasesAndCombosForOutput();
            if (sap.Results.Setup.SetCaseSelectedForOutput(c, true) != 0) continue;

            int nr = 0; string[] obj = null, elm = null, lc = null, st = null;
            double[] sn = null, v1 = null, v2 = null, v3 = null, v4 = null, v5 = null, v6 = null;
            // "All" with GroupElm asks for the results of every element in the All group. The
            // output arrays are reused by the reaction call that follows.
            sap.Results.JointDispl("All", ETABSv1.eItemTypeElm.GroupElm, ref nr, ref obj, ref elm, ref lc, ref st, ref sn, ref v1, ref v2, ref v3, ref v4, ref v5, ref v6);
            for (int i = 0; i < nr; i++)
                disp.Append(c + "," + elm[i] + "," + F(v1[i]) + "," + F(v2[i]) + "," + F(v3[i]) + "," + F(v4[i]) + "," + F(v5[i]) + "," + F(v6[i]) + "\r\n");

            sap.Results.JointReact("All", ETABSv1.eItemTypeElm.GroupElm, ref nr, ref obj, ref elm, ref lc, ref st, ref sn, ref v1, ref v2, ref v3, ref v4, ref v5, ref v6);
            for (int i = 0; i < nr; i++)
                react.Append(c + "," + elm[i] + "," + F(v1[i]) + "," + F(v2[i]) + "," + F(v3[i]) + "," + F(v4[i]) + "," + F(v5[i]) + "," + F(v6[i]) + "\r\n");

            double[] objSta = null, elmSta = null, p = null, fv2 = null, fv3 = null, t = null, m2 = null, m3 = null;
            // Rows are keyed by frame object name and station along the object, not by analysis
            // element.
            sap.Results.FrameForce("All", ETABSv1.eItemTypeElm.GroupElm, ref nr, ref obj, ref objSta, ref elm, ref elmSta, ref lc, ref st, ref sn, ref p, ref fv2, ref fv3, ref t, ref m2, ref m3);
            for (int i = 0; i < nr; i++)
                forces.Append(c + "," + obj[i] + "," + F(objSta[i]) + "," + F(p[i]) + "," + F(fv2[i]) + "," + F(fv3[i]) + "," + F(t[i]) + "," + F(m2[i]) + "," + F(m3[i]) + "\r\n");
        }
        File.WriteAllText(Path.Combine(dir, "disp.csv"), disp.ToString());
        File.WriteAllText(Path.Combine(dir, "react.csv"), react.ToString());
        File.WriteAllText(Path.Combine(dir, "forces.csv"), forces.ToString());

        int nf = 0; string[] frames = null;
        sap.FrameObj.GetNameList(ref nf, ref frames);
        var offsets = new StringBuilder("frame,auto,l1,l2,rz\r\n");
        foreach (string fr in frames ?? Array.Empty<string>())
        {
            bool auto = false; double l1 = 0, l2 = 0, rz = 0;
            // One row per frame object: whether the end offsets are automatic, the two end
            // lengths, and the rigid-zone factor.
            sap.FrameObj.GetEndLengthOffset(fr, ref auto, ref l1, ref l2, ref rz);
            offsets.Append(fr + "," + auto + "," + F(l1) + "," + F(l2) + "," + F(rz) + "\r\n");
        }
        File.WriteAllText(Path.Combine(dir, "offsets.csv"), offsets.ToString());

        string[] modal = null;
        sap.LoadCases.GetNameList(ref n, ref modal, ETABSv1.eLoadCaseType.Modal);
        sap.Results.Setup.DeselectAllCasesAndCombosForOutput();
        // Only the first modal case's periods are exported, one value per line with no header.
        if (modal != null && modal.Length > 0) sap.Results.Setup.SetCaseSelectedForOutput(modal[0], true);
        int nm = 0; string[] mlc = null, mst = null; double[] msn = null, per = null, freq = null, circ = null, eig = null;
        sap.Results.ModalPeriod(ref nm, ref mlc, ref mst, ref msn, ref per, ref freq, ref circ, ref eig);
        File.WriteAllLines(Path.Combine(dir, "periods.csv"), Enumerable.Range(0, nm).Select(i => F(per[i])));

        // The joint and frame counts come from the name list calls above, not from the number of
        // rows written.
        Say("results: " + cases.Count + " cases, " + nj + " joints, " + nf + " frames");
        return cases;
    }
}
