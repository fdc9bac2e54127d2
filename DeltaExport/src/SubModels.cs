using System;

// The sub-bundle models that DeltaExport.Main asks for. Neither scales loads: the caller passes --seismic-factor
// when it wants that.

/// <summary>
/// The walls' model for the 50 % wall control: every beam gets moment releases (R2, R3) at both ends, as the
/// changes file's release line does, so the walls carry the lateral load.
/// </summary>
public static class Fifty
{
    public static string Build(ETABSv1.cOAPI eapi, ETABSv1.cSapModel sap, string copy, string bundle, string[] args, Action<string> say)
    {
        int nf = 0, changed = 0, failed = 0; string[] frames = null;
        sap.FrameObj.GetNameList(ref nf, ref frames);
        foreach (string fn in frames ?? Array.Empty<string>())
        {
            ETABSv1.eFrameDesignOrientation o = ETABSv1.eFrameDesignOrientation.Null;
            if (sap.FrameObj.GetDesignOrientation(fn, ref o) != 0 || o != ETABSv1.eFrameDesignOrientation.Beam) continue;
            bool[] pi = new bool[6], pj = new bool[6]; double[] si = new double[6], sj = new double[6];
            sap.FrameObj.GetReleases(fn, ref pi, ref pj, ref si, ref sj);
            pi[4] = pi[5] = pj[4] = pj[5] = true;
            if (sap.FrameObj.SetReleases(fn, ref pi, ref pj, ref si, ref sj, ETABSv1.eItemType.Objects) == 0) changed++;
            else failed++;
        }
        return changed + " beams released" + (failed > 0 ? " (" + failed + " failed)" : "");
    }
}

/// <summary>
/// The frame-only model of a dual system for the 25 % check: every area designed as a wall gets the property None,
/// leaving out piers labelled RW (as NullInWallBeams does), so the frames carry the lateral load alone.
/// </summary>
public static class Wall25Export
{
    public static string Build(ETABSv1.cOAPI eapi, ETABSv1.cSapModel sap, string copy, string bundle, string[] args, Action<string> say)
    {
        int na = 0, changed = 0, failed = 0; string[] areas = null;
        sap.AreaObj.GetNameList(ref na, ref areas);
        foreach (string an in areas ?? Array.Empty<string>())
        {
            ETABSv1.eAreaDesignOrientation o = ETABSv1.eAreaDesignOrientation.Null;
            if (sap.AreaObj.GetDesignOrientation(an, ref o) != 0 || o != ETABSv1.eAreaDesignOrientation.Wall) continue;
            string pier = "";
            sap.AreaObj.GetPier(an, ref pier);
            if ((pier ?? "").Trim().StartsWith("RW", StringComparison.OrdinalIgnoreCase)) continue;
            if (sap.AreaObj.SetProperty(an, "None", ETABSv1.eItemType.Objects) == 0) changed++;
            else failed++;
        }
        return changed + " wall areas → None" + (failed > 0 ? " (" + failed + " failed)" : "");
    }
}
