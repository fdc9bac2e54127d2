/*
 * Drives DeltaVerify end to end with the built stub programs: deltadesign.exe, run locally or,
 * after StartServer, as a server on a loopback port, and ETABS.exe. The constructor points
 * ETABSPLUGIN_DATA at a fresh folder, saves settings naming both programs, clears the server
 * address and the stop flag, and sets a new license install id. Dispose kills any server and
 * clears the address and flag again, because they are static and would carry into the next test.
 * Model writes a small frame whose single JointShearMajor value decides acceptance or rejection.
 * Run builds a DeltaVerify over the work folder that records every message and, if asked, each
 * phase number.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using ETABS.Desktop.Platform;
using EtabsPlugin.App.Services;
using Xunit;

/// <summary>
/// The Delta run (DeltaVerify, as the optimize page runs it past the plan gate) with deltaexport, the design
/// program stand-in (locally and as the server on a free loopback port) and the ETABS program stand-in.
/// </summary>
public class DeltaVerifyTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own root, holding the data, user and work folders and any zips.
    /// </summary>
    readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    readonly List<string> _said = new List<string>();
    /// <summary>
    /// Set only by StartServer; Dispose kills it.
    /// </summary>
    Process _server;

    public DeltaVerifyTests()
    {
        Directory.CreateDirectory(_dir);
        Environment.SetEnvironmentVariable("ETABSPLUGIN_DATA", Path.Combine(_dir, "data"));
        new AppSettings { DeltaDesignPath = Stub("DeltaDesign", "deltadesign.exe"), EtabsPath = Stub("EtabsApp", "ETABS.exe") }.Save();
        EpServer.Configure(null);
        PluginRunner.CancelRequested = false;
        // A new install id for every test keeps the server's pending list for this license empty
        // at the start.
        AppServices.CurrentLicense = new LicenseInfo { InstallId = "inst-" + Guid.NewGuid().ToString("N") };
    }

    public void Dispose()
    {
        // Kill can throw if the process has already exited; the error is ignored so cleanup
        // continues.
        if (_server != null) { try { _server.Kill(); } catch { } }
        EpServer.Configure(null);
        PluginRunner.CancelRequested = false;
    }

    /// <summary>a stand-in's exe, built beside this test assembly's configuration</summary>
    internal static string Stub(string project, string exe)
    {
        // Trailing separators are trimmed so that bin.Name and bin.Parent.Name are the last two
        // folder names of this test output, which the stub's path repeats under stubs/project/bin.
        var bin = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\'));
        var root = bin;
        while (!File.Exists(Path.Combine(root.FullName, "Program.sln"))) root = root.Parent;
        return Path.Combine(root.FullName, "stubs", project, "bin", bin.Parent.Name, bin.Name, exe);
    }

    /// <summary>two columns and a beam; a column's joint shear demand (kN) sets ETABS's design ratio; walls add a pier</summary>
    string Model(double jointShear = 100, bool walls = false)
    {
        var dir = Path.Combine(_dir, "user");
        Directory.CreateDirectory(dir);
        var edb = Path.Combine(dir, "frame.EDB");
        // This always overwrites user/frame.EDB, so calling Model again within a test resets the
        // model. A demand of 100 is accepted and 1000 is rejected in the tests below.
        File.WriteAllText(edb, "ETABS 21.0.0 stand-in model\nunits,kN_m_C\nstory,Base,0\nstory,Story1,3\nmaterial,C30,30000\n"
            + "point,1,0,0,0\npoint,2,0,0,3\npoint,3,5,0,0\npoint,4,5,0,3\n"
            + "framesec,C40,C30,0.4,0.4\ncolrebar,C40,A400,A240,1,1,0.04,0,3,3,20,10,0.1,3,3,1\n"
            + "framesec,B3050,C30,0.5,0.3\nbeamrebar,B3050,A400,A240,0.05,0.05,0.0006,0.0006,0.0004,0.0004\n"
            + "frame,C1,1,2,C40,Column,C1,Story1\nframe,C2,3,4,C40,Column,C2,Story1\nframe,B1,2,4,B3050,Beam,B1,Story1\n"
            + "value,C1,JointShearMajor," + jointShear + "\n"
            + (walls ? "point,5,0,2,0\npoint,6,3,2,0\npoint,7,3,2,3\npoint,8,0,2,3\nwall,W20,C30,0.2\narea,W1,W20,Wall,P1,W1,Story1,5,6,7,8\n" : "")
            + "pattern,Dead,Dead\ncase,Dead,LinearStatic\ncase,Modal,Modal\nperiods,Modal,0.5,0.3\n"
            + "case,SpecX,ResponseSpectrum\nrsload,SpecX,U1,Spec,9.81,Global,0\n");
        return edb;
    }

    DeltaVerify Run(List<int> phases = null)
    {
        // Adding is locked so that callbacks arriving together cannot corrupt the list.
        var run = new DeltaVerify(Path.Combine(_dir, "work"), s => { lock (_said) _said.Add(s); });
        if (phases != null) run.Phase += phases.Add;
        return run;
    }

    async Task StartServer()
    {
        // Port 0 lets the OS pick a free port, and the listener is stopped straight away so the
        // server can bind to it.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        _server = Process.Start(new ProcessStartInfo(Stub("DeltaDesign", "deltadesign.exe"), "serve " + port) { UseShellExecute = false, RedirectStandardOutput = true });
        EpServer.Configure("http://127.0.0.1:" + port);
        // StatusAsync on a job id that doesn't exist serves only as a readiness probe. Any reply
        // returns; a failure waits 100 ms and retries, and after 100 tries the filter lets the
        // exception escape, about ten seconds in all.
        for (int i = 0; ; i++)
        {
            try { await DeltaServerClient.StatusAsync("job-none"); return; }
            catch when (i < 100) { await Task.Delay(100); }
        }
    }

    [Fact]
    public async Task LocalLoopEndsInPassingVerdictWithFinalModel()
    {
        var model = Model();
        var phases = new List<int>();
        // No server address is configured, so the design runs through the local program.
        var res = await Run(phases).RunAsync(model, new Dictionary<string, object> { ["LateralSystemX"] = "قاب خمشی" });

        Assert.Null(res.Reason);
        Assert.True(res.Verdict.Ok, res.Verdict.Describe());
        Assert.Equal(1, res.Rounds);
        Assert.Equal(Path.Combine(res.Verify, "model", "model.EDB"), res.FinalModel);
        Assert.Contains("verdict: accepted", File.ReadAllText(Path.Combine(res.Verify, "verify-report.md")));
        Assert.Contains("frame,B1,0.3,0.5", File.ReadAllLines(Path.Combine(res.Design, "changes.csv")));
        Assert.Contains("concrete0,1.71", File.ReadAllLines(Path.Combine(res.Design, "summary.csv")));
        // the design's changes and seismic rows are applied; the form travels beside the model copy, the user's folder gets nothing
        Assert.Contains("framesec,D30X50_", File.ReadAllText(res.FinalModel));
        // The export log names SpecX SF, so the seismic rows reached the response-spectrum case.
        Assert.Contains("SpecX SF", File.ReadAllText(Path.Combine(res.Verify, "export.log")));
        Assert.Contains("LateralSystem\"", File.ReadAllText(Path.Combine(res.Bundle, "_pack_values.json")));
        // The user's folder still holds only frame.EDB.
        Assert.Equal(new[] { "frame.EDB" }, Directory.GetFiles(Path.GetDirectoryName(model)).Select(Path.GetFileName));
        // Phases 1, 2, 3 and 5 are raised but 4 is not; the stop test below uses 1 to 3.
        Assert.Equal(new[] { 1, 2, 3, 5 }, phases);
    }

    [Fact]
    public async Task ServerLoopEndsInPassingVerdictAndLeavesNothingPending()
    {
        await StartServer();
        var run = Run();
        string announced = null;
        // JobIdReady passes the server's job id as soon as it is known, and it must equal
        // LastJobId after the run.
        run.JobIdReady += id => announced = id;
        var res = await run.RunAsync(Model(), null);

        Assert.Null(res.Reason);
        Assert.True(res.Verdict.Ok, res.Verdict.Describe());
        Assert.Equal(announced, run.LastJobId);
        Assert.True(File.Exists(Path.Combine(res.Design, "report.html")));
        Assert.Contains("verdict: accepted", File.ReadAllText(Path.Combine(res.Verify, "verify-report.md")));
        Assert.Contains(_said, s => s.StartsWith("سرور:"));
        // A finished server run leaves no pending job, neither locally nor on the server for this
        // install id.
        Assert.Empty(DeltaPendingStore.Load());
        Assert.Empty(await DeltaServerClient.PendingAsync(AppServices.CurrentLicense.InstallId));

        // a rerun on the cached bundle, where a redesign left its prior.csv, designs afresh from the model
        File.WriteAllText(Path.Combine(res.Bundle, "prior.csv"), "frame,B1,0.9,0.9\n");
        var again = Run();
        again.CachedBundle = res.Bundle;
        // CachedBundle reuses the first run's bundle. The planted prior.csv, with B1 at 0.9 by
        // 0.9, is ignored, and the design again gives 0.3,0.5.
        Assert.Contains("frame,B1,0.3,0.5", File.ReadAllLines(Path.Combine((await again.RunAsync(Model(), null)).Design, "changes.csv")));
    }

    [Fact]
    public async Task RejectedVerdictRedesignsFromPriorAndStopsAfterThreeRounds()
    {
        // A demand of 1000 makes every verify round reject, so the loop stops at MaxRounds with
        // folders design3 and verify3. Two rejection messages are said, one before each redesign.
        var res = await Run().RunAsync(Model(jointShear: 1000), null);

        Assert.Null(res.Reason);
        Assert.False(res.Verdict.Ok);
        Assert.StartsWith("حکم: رد؛ ۱ مورد", res.Verdict.Describe());
        Assert.Equal(DeltaVerify.MaxRounds, res.Rounds);
        Assert.EndsWith("design3", res.Design);
        Assert.EndsWith("verify3", res.Verify);
        Assert.Contains("verdict: rejected", File.ReadAllText(Path.Combine(res.Verify, "verify-report.md")));
        Assert.Equal(2, _said.Count(s => s.Contains("حکم رد داد")));
    }

    [Fact]
    public async Task ServerDominanceResumeAndLostJobs()
    {
        await StartServer();
        var model = Model();
        var run = Run();
        // In dominance mode the single round's verify folder is apply-dom, and summary.csv records
        // mode,dominance.
        run.Mode = "dominance";
        var res = await run.RunAsync(model, null);
        Assert.Null(res.Reason);
        Assert.True(res.Verdict.Ok);
        Assert.Equal("طرح در کنترل‌های بسته قبول شد.", res.Verdict.Describe());
        Assert.Equal(1, res.Rounds);
        Assert.EndsWith("apply-dom", res.Verify);
        Assert.Contains("mode,dominance", File.ReadAllLines(Path.Combine(res.Design, "summary.csv")));
        Assert.Empty(DeltaPendingStore.Load());
        Assert.Empty(await DeltaServerClient.PendingAsync(AppServices.CurrentLicense.InstallId));

        // a job left on the server (a run cut off after sending) is picked up by its id
        var zip = Path.Combine(_dir, "send.zip");
        DeltaServerClient.ZipForUpload(res.Bundle, zip);
        // The bundle is zipped, submitted by hand and recorded in the pending store, as a run
        // stopped right after upload would leave it.
        var id = await DeltaServerClient.SubmitAsync(zip, "optimize", AppServices.CurrentLicense.InstallId, null, DeviceId.Value, null, "frame.EDB", 0, 0);
        DeltaPendingStore.Add(new DeltaPendingJob { JobId = id, ModelPath = model, Kind = "optimize" });
        // A cancel callback returning true makes WaitAsync throw OperationCanceledException;
        // returning false waits for the job to finish.
        await Assert.ThrowsAsync<OperationCanceledException>(() => DeltaServerClient.WaitAsync(id, null, () => true, 1));
        await DeltaServerClient.WaitAsync(id, null, () => false, 1);
        // Waiting does not acknowledge the job: the server still lists it as pending for this
        // install id.
        Assert.Equal(id, (await DeltaServerClient.PendingAsync(AppServices.CurrentLicense.InstallId)).Single().Id);
        // a stop while the resumed design is applied is a stop, and the job stays for another try
        var stop = Run();
        // A stop raised at phase 3 during a resume returns Cancelled, and the job stays open for
        // another try.
        stop.Phase += i => { if (i == 3) PluginRunner.CancelRequested = true; };
        Assert.True((await stop.ResumeJobAsync(id, model, null, "optimize")).Cancelled);
        PluginRunner.CancelRequested = false;
        // Resuming again succeeds, writes a final model and removes the job from the local store.
        var resumed = await Run().ResumeJobAsync(id, model, null, "optimize");
        Assert.Null(resumed.Reason);
        Assert.True(File.Exists(resumed.FinalModel));
        Assert.True(resumed.Verdict.Ok);
        Assert.Empty(DeltaPendingStore.Load());

        // acknowledged: its files are gone; an id the server never had is a lost job
        Assert.Contains("changes.csv", (await Run().ResumeJobAsync(id, model, null, "optimize")).Reason);
        // A third resume of the same id fails with a reason that mentions changes.csv, because
        // acknowledging removed the job's files. An id the server never had gives a not-found
        // reason.
        Assert.Contains("پیدا نشد", (await Run().ResumeJobAsync("job-lost", model, null, "optimize")).Reason);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task ModelWithPiersPausesForWallDesign(bool done)
    {
        var run = Run();
        string asked = null;
        // WallDesign receives the verify copy's model path and returns whether the walls were
        // designed; false makes the run end as cancelled.
        run.WallDesign = m => { asked = m; return done; };
        var res = await run.RunAsync(Model(walls: true), new Dictionary<string, object> { ["LateralSystemX"] = "دوگانه قاب و دیوار" });

        // only the verify exports carry the sub-bundles
        Assert.False(Directory.Exists(Path.Combine(res.Bundle, "fifty")));
        // The wall25 sub-bundle appears under verify1, while the design bundle has no fifty
        // folder.
        Assert.True(Directory.Exists(Path.Combine(_dir, "work", "verify1", "wall25")));
        Assert.Equal(Path.Combine(_dir, "work", "verify1", "model", "model.EDB"), asked);
        Assert.True(File.Exists(Path.Combine(_dir, "work", "verify1", "changes.csv")));
        Assert.Equal(!done, res.Cancelled);
        // When wall design is confirmed, the copy saved by ETABS is exported again into
        // verify-walls1, and that export is the one judged.
        if (done)
        {
            // ETABS (stand-in) saved the copy; the export after it is judged
            Assert.EndsWith("verify-walls1", res.Verify);
            Assert.True(res.Verdict.Ok, res.Verdict.Describe());
        }
    }

    [Fact]
    public async Task FailuresAndStopAreReported()
    {
        var model = Model();
        // a stop in the first export (1), the first design (2) or the applied design (3)
        foreach (var at in new[] { 1, 2, 3 })
        {
            // The static flag is reset before each run because the previous iteration left it set.
            PluginRunner.CancelRequested = false;
            var run = Run();
            run.Phase += i => { if (i == at) PluginRunner.CancelRequested = true; };
            var res = await run.RunAsync(model, null);
            Assert.True(res.Cancelled, "stop at phase " + at);
            Assert.Equal("متوقف شد", res.Reason);
        }

        PluginRunner.CancelRequested = false;
        new AppSettings { DeltaDesignPath = Path.Combine(_dir, "none.exe") }.Save();
        // A missing design program gives DeltaConnector.MissingMessage as the reason rather than
        // an exception.
        Assert.Equal(DeltaConnector.MissingMessage, (await Run().RunAsync(model, null)).Reason);
        new AppSettings { DeltaExportPath = Path.Combine(_dir, "none.exe") }.Save();
        // A missing export program gives a reason that names deltaexport.exe.
        Assert.Contains("deltaexport.exe", (await Run().RunAsync(model, null)).Reason);
    }

    [Fact]
    public void TrackCodeOfIdsAndHasWalls()
    {
        // TrackCodeOf keeps the part after "job-" and otherwise the last six characters. "ab-" is
        // shorter than six, so it is kept whole, and null gives an empty string.
        Assert.Equal("7f3a", DeltaVerify.TrackCodeOf("job-7f3a"));
        Assert.Equal("cdefgh", DeltaVerify.TrackCodeOf("abcdefgh"));
        Assert.Equal("ab-", DeltaVerify.TrackCodeOf("ab-"));
        Assert.Equal("", DeltaVerify.TrackCodeOf(null));
        var tables = Path.Combine(_dir, "b", "tables");
        Directory.CreateDirectory(tables);
        // HasWalls looks for tables/Pier_Forces.csv under a bundle: the file's presence is enough
        // even when it is empty, and a null bundle gives false.
        Assert.False(DeltaVerify.HasWalls(Path.Combine(_dir, "b")));
        File.WriteAllText(Path.Combine(tables, "Pier_Forces.csv"), "");
        Assert.True(DeltaVerify.HasWalls(Path.Combine(_dir, "b")));
        Assert.False(DeltaVerify.HasWalls(null));
    }
}
