// Stand-in for the ETABS API (ETABSv1): the objects our code calls, working on the model in Model.cs.
// In-process, no solver: analysis and design are plain (see cAnalyze, cAnalysisResults, cDesignConcrete).
// Present units convert values in and out; the model keeps kN, m. Every call returns 0 for success, 1 for a failure
// (unknown name, locked model, results not available).
using System;
using System.Collections.Generic;
using System.Linq;

namespace ETABSv1
{
    public enum eUnits { kN_m_C, kN_mm_C, N_m_C, N_mm_C }
    public enum eItemType { Objects }
    public enum eItemTypeElm { GroupElm }
    public enum eFrameDesignOrientation { Column, Beam, Brace, Null }
    public enum eAreaDesignOrientation { Wall, Floor, Null }
    public enum eLoadCaseType { LinearStatic = 1, Modal, ResponseSpectrum }
    public enum eCNameType { LoadCase, LoadCombo }
    public enum eWallPropType { Specified }
    public enum eShellType { ShellThin, ShellThick, Membrane }

    public class Helper
    {
        /// <summary>the program at the path is not started: the API runs in this process</summary>
        public cOAPI CreateObject(string fullPath) { return new cOAPI(); }
    }

    public class cOAPI
    {
        public cSapModel SapModel { get; } = new cSapModel();
        /// <summary>
        /// ApplicationStart does nothing and returns 0 in this stub, while the real call launches
        /// the ETABS program. Hide and Unhide below likewise do nothing, as there is no program
        /// window to hide or show.
        /// </summary>
        public int ApplicationStart() { return 0; }
        public int Hide() { return 0; }
        public int Unhide() { return 0; }
        /// <summary>
        /// This stub only saves the model when asked and closes nothing. The real ApplicationExit
        /// also ends the ETABS program.
        /// </summary>
        public int ApplicationExit(bool fileSave) { return fileSave ? SapModel.File.Save() : 0; }
    }

    /// <summary>base of the API objects: the model they work on and unit conversion</summary>
    public abstract class cPart
    {
        internal readonly cSapModel S;
        internal cPart(cSapModel s) { S = s; }
        internal ModelData M { get { return S.Model; } }
        internal static T Find<T>(Dictionary<string, T> d, string name) where T : class { T v; return name != null && d.TryGetValue(name, out v) ? v : null; }
        internal static string[] Names<T>(Dictionary<string, T> d, ref int n) { n = d.Count; return d.Keys.ToArray(); }
        internal double Out(double v, int force, int length) { return v * S.Factor(force, length); }
        internal double In(double v, int force, int length) { return v / S.Factor(force, length); }
    }

    public partial class cSapModel
    {
        internal ModelData Model = new ModelData();
        internal eUnits Present = eUnits.kN_m_C;

        public cFile File { get { return new cFile(this); } }
        public cPointObj PointObj { get { return new cPointObj(this); } }
        public cPointElm PointElm { get { return new cPointElm(this); } }
        public cFrameObj FrameObj { get { return new cFrameObj(this); } }
        public cAreaObj AreaObj { get { return new cAreaObj(this); } }
        public cPropFrame PropFrame { get { return new cPropFrame(this); } }
        public cPropArea PropArea { get { return new cPropArea(this); } }
        public cLoadPatterns LoadPatterns { get { return new cLoadPatterns(this); } }
        public cLoadCases LoadCases { get { return new cLoadCases(this); } }
        public cCombo RespCombo { get { return new cCombo(this); } }
        public cAnalyze Analyze { get { return new cAnalyze(this); } }
        public cAnalysisResults Results { get { return new cAnalysisResults(this); } }
        public cDatabaseTables DatabaseTables { get { return new cDatabaseTables(this); } }
        public cDesignConcrete DesignConcrete { get { return new cDesignConcrete(this); } }

        public eUnits GetDatabaseUnits() { return Model.Units; }
        public eUnits GetPresentUnits() { return Present; }
        public int SetPresentUnits(eUnits units) { Present = units; return 0; }

        /// <summary>unlocking deletes the analysis and design results</summary>
        public int SetModelIsLocked(bool lockIt)
        {
            Model.Locked = lockIt;
            if (!lockIt) Model.Analyzed = Model.Designed = false;
            return 0;
        }

        /// <summary>present-unit value of one model unit (kN^force · m^length)</summary>
        internal double Factor(int force, int length)
        {
            string u = Present.ToString();
            return Math.Pow(u.StartsWith("kN") ? 1 : 1000, force) * Math.Pow(u.Contains("_mm_") ? 1000 : 1, length);
        }
    }

    public partial class cFile : cPart
    {
        internal cFile(cSapModel s) : base(s) { }

        public int OpenFile(string fileName)
        {
            try { S.Model = ModelData.Read(fileName); }
            catch (Exception) { return 1; }
            S.Present = S.Model.Units;
            return 0;
        }

        public int Save(string fileName = "")
        {
            string path = string.IsNullOrEmpty(fileName) ? M.Path : fileName;
            if (path == null) return 1;
            try { M.Write(path); }
            catch (Exception) { return 1; }
            M.Path = path;
            return 0;
        }
    }

    public partial class cPointObj : cPart
    {
        internal cPointObj(cSapModel s) : base(s) { }

        public int GetNameList(ref int numberNames, ref string[] myName) { myName = Names(M.Points, ref numberNames); return 0; }

        public int GetCoordCartesian(string name, ref double x, ref double y, ref double z, string cSys = "Global")
        {
            var p = Find(M.Points, name);
            if (p == null) return 1;
            x = Out(p.X, 0, 1); y = Out(p.Y, 0, 1); z = Out(p.Z, 0, 1);
            return 0;
        }

        public int IsSpringCoupled(string name, ref bool isCoupled)
        {
            var p = Find(M.Points, name);
            if (p == null) return 1;
            isCoupled = p.Coupled != null;
            return 0;
        }

        /// <summary>six terms: u1..u3 in force/length, r1..r3 in force·length/rad</summary>
        public int GetSpring(string name, ref double[] k)
        {
            var p = Find(M.Points, name);
            if (p == null) return 1;
            k = Enumerable.Range(0, 6).Select(i => p.Spring == null ? 0 : Out(p.Spring[i], 1, i < 3 ? -1 : 1)).ToArray();
            return 0;
        }

        /// <summary>21 terms of the upper triangle column by column (U1U1, U1U2, U2U2, U1U3, …); term (i, j) is in force·length^(rotations − 1)</summary>
        public int GetSpringCoupled(string name, ref double[] k)
        {
            var p = Find(M.Points, name);
            if (p == null || p.Coupled == null) return 1;
            var r = new List<double>();
            for (int j = 0, n = 0; j < 6; j++)
                for (int i = 0; i <= j; i++, n++) r.Add(Out(p.Coupled[n], 1, (i < 3 ? 0 : 1) + (j < 3 ? 0 : 1) - 1));
            k = r.ToArray();
            return 0;
        }
    }

    /// <summary>analysis elements: one per point object (no meshing)</summary>
    public partial class cPointElm : cPart
    {
        internal cPointElm(cSapModel s) : base(s) { }
        public int GetNameList(ref int numberNames, ref string[] myName) { return S.PointObj.GetNameList(ref numberNames, ref myName); }
        public int GetCoordCartesian(string name, ref double x, ref double y, ref double z, string cSys = "Global") { return S.PointObj.GetCoordCartesian(name, ref x, ref y, ref z, cSys); }
    }

    public partial class cFrameObj : cPart
    {
        internal cFrameObj(cSapModel s) : base(s) { }

        public int GetNameList(ref int numberNames, ref string[] myName) { myName = Names(M.Frames, ref numberNames); return 0; }

        public int GetDesignOrientation(string name, ref eFrameDesignOrientation orientation)
        {
            var f = Find(M.Frames, name);
            if (f == null) return 1;
            orientation = f.Orientation;
            return 0;
        }

        public int GetSection(string name, ref string propName, ref string sAuto)
        {
            var f = Find(M.Frames, name);
            if (f == null) return 1;
            // The auto select list is always returned empty in this stub. The real API returns the
            // name of the auto select list assigned to the frame, if it has one.
            propName = f.Section; sAuto = "";
            return 0;
        }

        /// <summary>the section must exist, or be "None"</summary>
        public int SetSection(string name, string propName, eItemType itemType = eItemType.Objects, double sVarRelStartLoc = 0, double sVarTotalLength = 0)
        {
            var f = Find(M.Frames, name);
            if (f == null || M.Locked || (propName != "None" && Find(M.Sections, propName) == null)) return 1;
            f.Section = propName == "None" ? "None" : M.Sections[propName].Name;
            return 0;
        }

        public int GetPoints(string name, ref string point1, ref string point2)
        {
            var f = Find(M.Frames, name);
            if (f == null) return 1;
            point1 = f.I; point2 = f.J;
            return 0;
        }

        public int GetLabelFromName(string name, ref string label, ref string story)
        {
            var f = Find(M.Frames, name);
            if (f == null) return 1;
            label = f.Label; story = f.Story;
            return 0;
        }

        /// <summary>release flags P, V2, V3, T, M2, M3 at each end; partial fixity springs are always 0</summary>
        public int GetReleases(string name, ref bool[] ii, ref bool[] jj, ref double[] startValue, ref double[] endValue)
        {
            var f = Find(M.Frames, name);
            if (f == null) return 1;
            ii = (bool[])f.ReleaseI.Clone(); jj = (bool[])f.ReleaseJ.Clone(); startValue = new double[6]; endValue = new double[6];
            return 0;
        }

        public int SetReleases(string name, ref bool[] ii, ref bool[] jj, ref double[] startValue, ref double[] endValue, eItemType itemType = eItemType.Objects)
        {
            var f = Find(M.Frames, name);
            if (f == null || M.Locked || ii == null || jj == null || ii.Length < 6 || jj.Length < 6) return 1;
            f.ReleaseI = ii.Take(6).ToArray(); f.ReleaseJ = jj.Take(6).ToArray();
            return 0;
        }

        public int GetModifiers(string name, ref double[] value)
        {
            var f = Find(M.Frames, name);
            if (f == null) return 1;
            value = (double[])f.Mods.Clone();
            return 0;
        }

        public int SetModifiers(string name, ref double[] value, eItemType itemType = eItemType.Objects)
        {
            var f = Find(M.Frames, name);
            if (f == null || M.Locked || value == null || value.Length < 8) return 1;
            f.Mods = value.Take(8).ToArray();
            return 0;
        }

        public int GetEndLengthOffset(string name, ref bool autoOffset, ref double length1, ref double length2, ref double rz)
        {
            var f = Find(M.Frames, name);
            if (f == null) return 1;
            autoOffset = f.AutoOffset; length1 = Out(f.OffsetI, 0, 1); length2 = Out(f.OffsetJ, 0, 1); rz = f.RigidZone;
            return 0;
        }
    }

    public partial class cAreaObj : cPart
    {
        internal cAreaObj(cSapModel s) : base(s) { }

        public int GetNameList(ref int numberNames, ref string[] myName) { myName = Names(M.Areas, ref numberNames); return 0; }

        public int GetDesignOrientation(string name, ref eAreaDesignOrientation orientation)
        {
            var a = Find(M.Areas, name);
            if (a == null) return 1;
            orientation = a.Orientation;
            return 0;
        }

        public int GetPier(string name, ref string pierName)
        {
            var a = Find(M.Areas, name);
            if (a == null) return 1;
            pierName = a.Pier;
            return 0;
        }

        public int GetPoints(string name, ref int numberPoints, ref string[] point)
        {
            var a = Find(M.Areas, name);
            if (a == null) return 1;
            point = (string[])a.Points.Clone(); numberPoints = point.Length;
            return 0;
        }

        public int GetProperty(string name, ref string propName)
        {
            var a = Find(M.Areas, name);
            if (a == null) return 1;
            propName = a.Property;
            return 0;
        }

        /// <summary>the wall property must exist, or be "None"</summary>
        public int SetProperty(string name, string propName, eItemType itemType = eItemType.Objects)
        {
            var a = Find(M.Areas, name);
            if (a == null || M.Locked || (propName != "None" && Find(M.Walls, propName) == null)) return 1;
            a.Property = propName == "None" ? "None" : M.Walls[propName].Name;
            return 0;
        }

        public int GetModifiers(string name, ref double[] value)
        {
            var a = Find(M.Areas, name);
            if (a == null) return 1;
            value = (double[])a.Mods.Clone();
            return 0;
        }

        public int SetModifiers(string name, ref double[] value, eItemType itemType = eItemType.Objects)
        {
            var a = Find(M.Areas, name);
            if (a == null || M.Locked || value == null || value.Length < 10) return 1;
            a.Mods = value.Take(10).ToArray();
            return 0;
        }

        public int GetLabelFromName(string name, ref string label, ref string story)
        {
            var a = Find(M.Areas, name);
            if (a == null) return 1;
            label = a.Label; story = a.Story;
            return 0;
        }
    }

    public partial class cPropFrame : cPart
    {
        internal cPropFrame(cSapModel s) : base(s) { }

        public int GetRectangle(string name, ref string fileName, ref string matProp, ref double t3, ref double t2, ref int color, ref string notes, ref string guid)
        {
            var p = Find(M.Sections, name);
            if (p == null) return 1;
            // Colour, notes and GUID are fixed here (-1 and empty strings) and never read from the
            // section. The real API returns the values stored with the section.
            fileName = ""; matProp = p.Material; t3 = Out(p.Depth, 0, 1); t2 = Out(p.Width, 0, 1); color = -1; notes = ""; guid = "";
            return 0;
        }

        /// <summary>adds the section, or changes an existing one keeping its modifiers and rebar</summary>
        public int SetRectangle(string name, string matProp, double t3, double t2, int color = -1, string notes = "", string guid = "")
        {
            if (string.IsNullOrEmpty(name) || name == "None" || M.Locked || !M.Materials.ContainsKey(matProp ?? "") || t3 <= 0 || t2 <= 0) return 1;
            var p = Find(M.Sections, name) ?? (M.Sections[name] = new ModelSection { Name = name });
            p.Material = matProp; p.Depth = In(t3, 0, 1); p.Width = In(t2, 0, 1);
            return 0;
        }

        public int GetModifiers(string name, ref double[] value)
        {
            var p = Find(M.Sections, name);
            if (p == null) return 1;
            value = (double[])p.Mods.Clone();
            return 0;
        }

        public int SetModifiers(string name, ref double[] value)
        {
            var p = Find(M.Sections, name);
            if (p == null || M.Locked || value == null || value.Length < 8) return 1;
            p.Mods = value.Take(8).ToArray();
            return 0;
        }

        /// <summary>0 no rebar, 1 column, 2 beam</summary>
        public int GetTypeRebar(string name, ref int myType)
        {
            var p = Find(M.Sections, name);
            if (p == null) return 1;
            myType = p.Column != null ? 1 : p.Beam != null ? 2 : 0;
            return 0;
        }

        public int GetRebarColumn(string name, ref string matPropLong, ref string matPropConfine, ref int pattern, ref int confineType, ref double cover,
            ref int numberCBars, ref int numberR3Bars, ref int numberR2Bars, ref string rebarSize, ref string tieSize, ref double tieSpacingLongit,
            ref int number2DirTieBars, ref int number3DirTieBars, ref bool toBeDesigned)
        {
            var c = Find(M.Sections, name)?.Column;
            if (c == null) return 1;
            matPropLong = c.MatLong; matPropConfine = c.MatTie; pattern = c.Pattern; confineType = c.Confinement; cover = Out(c.Cover, 0, 1);
            numberCBars = c.NCircular; numberR3Bars = c.N3; numberR2Bars = c.N2; rebarSize = c.BarSize; tieSize = c.TieSize;
            tieSpacingLongit = Out(c.TieSpacing, 0, 1); number2DirTieBars = c.Ties2; number3DirTieBars = c.Ties3; toBeDesigned = c.Designed;
            return 0;
        }

        /// <summary>makes the section a column section with this rebar</summary>
        public int SetRebarColumn(string name, string matPropLong, string matPropConfine, int pattern, int confineType, double cover,
            int numberCBars, int numberR3Bars, int numberR2Bars, string rebarSize, string tieSize, double tieSpacingLongit,
            int number2DirTieBars, int number3DirTieBars, bool toBeDesigned)
        {
            var p = Find(M.Sections, name);
            if (p == null || M.Locked || cover < 0 || tieSpacingLongit < 0) return 1;
            p.Column = new ModelColumnRebar { MatLong = matPropLong, MatTie = matPropConfine, Pattern = pattern, Confinement = confineType, Cover = In(cover, 0, 1),
                NCircular = numberCBars, N3 = numberR3Bars, N2 = numberR2Bars, BarSize = rebarSize, TieSize = tieSize, TieSpacing = In(tieSpacingLongit, 0, 1),
                Ties2 = number2DirTieBars, Ties3 = number3DirTieBars, Designed = toBeDesigned };
            p.Beam = null;
            return 0;
        }

        public int GetRebarBeam(string name, ref string matPropLong, ref string matPropConfine, ref double coverTop, ref double coverBot,
            ref double topLeftArea, ref double topRightArea, ref double botLeftArea, ref double botRightArea)
        {
            var b = Find(M.Sections, name)?.Beam;
            if (b == null) return 1;
            matPropLong = b.MatLong; matPropConfine = b.MatTie; coverTop = Out(b.CoverTop, 0, 1); coverBot = Out(b.CoverBottom, 0, 1);
            topLeftArea = Out(b.TopLeft, 0, 2); topRightArea = Out(b.TopRight, 0, 2); botLeftArea = Out(b.BottomLeft, 0, 2); botRightArea = Out(b.BottomRight, 0, 2);
            return 0;
        }

        /// <summary>makes the section a beam section with this rebar</summary>
        public int SetRebarBeam(string name, string matPropLong, string matPropConfine, double coverTop, double coverBot,
            double topLeftArea, double topRightArea, double botLeftArea, double botRightArea)
        {
            var p = Find(M.Sections, name);
            if (p == null || M.Locked) return 1;
            p.Beam = new ModelBeamRebar { MatLong = matPropLong, MatTie = matPropConfine, CoverTop = In(coverTop, 0, 1), CoverBottom = In(coverBot, 0, 1),
                TopLeft = In(topLeftArea, 0, 2), TopRight = In(topRightArea, 0, 2), BottomLeft = In(botLeftArea, 0, 2), BottomRight = In(botRightArea, 0, 2) };
            p.Column = null;
            return 0;
        }
    }

    public partial class cPropArea : cPart
    {
        internal cPropArea(cSapModel s) : base(s) { }

        public int GetWall(string name, ref eWallPropType wallPropType, ref eShellType shellType, ref string matProp, ref double thickness, ref int color, ref string notes, ref string guid)
        {
            var w = Find(M.Walls, name);
            if (w == null) return 1;
            // As with frame sections, colour, notes and GUID are fixed values in this stub. They
            // are not the values stored with the wall property, as the real API returns.
            wallPropType = w.Type; shellType = w.Shell; matProp = w.Material; thickness = Out(w.Thickness, 0, 1); color = -1; notes = ""; guid = "";
            return 0;
        }

        /// <summary>adds the wall property, or changes an existing one keeping its modifiers</summary>
        public int SetWall(string name, eWallPropType wallPropType, eShellType shellType, string matProp, double thickness, int color = -1, string notes = "", string guid = "")
        {
            if (string.IsNullOrEmpty(name) || name == "None" || M.Locked || !M.Materials.ContainsKey(matProp ?? "") || thickness <= 0) return 1;
            var w = Find(M.Walls, name) ?? (M.Walls[name] = new ModelWall { Name = name });
            w.Type = wallPropType; w.Shell = shellType; w.Material = matProp; w.Thickness = In(thickness, 0, 1);
            return 0;
        }

        public int GetModifiers(string name, ref double[] value)
        {
            var w = Find(M.Walls, name);
            if (w == null) return 1;
            value = (double[])w.Mods.Clone();
            return 0;
        }

        public int SetModifiers(string name, ref double[] value)
        {
            var w = Find(M.Walls, name);
            if (w == null || M.Locked || value == null || value.Length < 10) return 1;
            w.Mods = value.Take(10).ToArray();
            return 0;
        }
    }

    public partial class cLoadPatterns : cPart
    {
        internal cLoadPatterns(cSapModel s) : base(s) { }
        public int GetNameList(ref int numberNames, ref string[] myName) { myName = Names(M.Patterns, ref numberNames); return 0; }
    }

    public partial class cLoadCases : cPart
    {
        internal cLoadCases(cSapModel s) : base(s) { }

        public cCaseResponseSpectrum ResponseSpectrum { get { return new cCaseResponseSpectrum(S); } }

        /// <summary>all cases, or only those of one type</summary>
        public int GetNameList(ref int numberNames, ref string[] myName, eLoadCaseType caseType = 0)
        {
            myName = M.Cases.Values.Where(c => caseType == 0 || c.Type == caseType).Select(c => c.Name).ToArray();
            numberNames = myName.Length;
            return 0;
        }
    }

    public partial class cCaseResponseSpectrum : cPart
    {
        internal cCaseResponseSpectrum(cSapModel s) : base(s) { }
        ModelCase Rs(string name) { var c = Find(M.Cases, name); return c != null && c.Type == eLoadCaseType.ResponseSpectrum ? c : null; }

        /// <summary>scale factors are accelerations (length/s2)</summary>
        public int GetLoads(string name, ref int numberLoads, ref string[] loadName, ref string[] func, ref double[] sf, ref string[] cSys, ref double[] ang)
        {
            var c = Rs(name);
            if (c == null) return 1;
            numberLoads = c.Loads.Count;
            loadName = c.Loads.Select(l => l.Direction).ToArray(); func = c.Loads.Select(l => l.Function).ToArray();
            sf = c.Loads.Select(l => Out(l.Factor, 0, 1)).ToArray(); cSys = c.Loads.Select(l => l.CSys).ToArray(); ang = c.Loads.Select(l => l.Angle).ToArray();
            return 0;
        }

        public int SetLoads(string name, int numberLoads, ref string[] loadName, ref string[] func, ref double[] sf, ref string[] cSys, ref double[] ang)
        {
            var c = Rs(name);
            if (c == null || M.Locked || numberLoads < 0 || new Array[] { loadName, func, sf, cSys, ang }.Any(a => a == null || a.Length < numberLoads)) return 1;
            c.Loads = new List<ModelRsLoad>();
            for (int i = 0; i < numberLoads; i++) c.Loads.Add(new ModelRsLoad { Direction = loadName[i], Function = func[i], Factor = In(sf[i], 0, 1), CSys = cSys[i], Angle = ang[i] });
            return 0;
        }

        public int GetEccentricity(string name, ref double eccen)
        {
            var c = Rs(name);
            if (c == null) return 1;
            eccen = c.Eccentricity;
            return 0;
        }

        public int SetEccentricity(string name, double eccen)
        {
            var c = Rs(name);
            if (c == null || M.Locked) return 1;
            c.Eccentricity = eccen;
            return 0;
        }
    }

    public partial class cCombo : cPart
    {
        internal cCombo(cSapModel s) : base(s) { }

        public int GetNameList(ref int numberNames, ref string[] myName) { myName = Names(M.Combos, ref numberNames); return 0; }

        /// <summary>sets the factor of a case or combination in the combination, adding it when absent</summary>
        public int SetCaseList(string name, ref eCNameType cNameType, string cName, double sf)
        {
            var terms = Find(M.Combos, name);
            string key = cNameType == eCNameType.LoadCase ? Find(M.Cases, cName)?.Name : M.Combos.Keys.FirstOrDefault(k => string.Equals(k, cName, StringComparison.OrdinalIgnoreCase));
            if (terms == null || key == null || M.Locked || string.Equals(key, name, StringComparison.OrdinalIgnoreCase)) return 1;
            eCNameType type = cNameType;
            var t = terms.FirstOrDefault(x => x.Type == type && x.Name == key);
            if (t == null) terms.Add(t = new ModelComboTerm { Type = type, Name = key });
            t.Factor = sf;
            return 0;
        }
    }

    public partial class cAnalyze : cPart
    {
        internal cAnalyze(cSapModel s) : base(s) { }

        public int GetSolverOption_3(ref int solverType, ref int solverProcessType, ref int numberParallelRuns, ref int responseFileSizeMaxMB, ref int numberAnalysisThreads, ref string stiffCase)
        {
            solverType = M.Solver[0]; solverProcessType = M.Solver[1]; numberParallelRuns = M.Solver[2]; responseFileSizeMaxMB = M.Solver[3]; numberAnalysisThreads = M.Solver[4];
            stiffCase = M.StiffCase;
            return 0;
        }

        /// <summary>the stiffness case is empty or a linear static case of the model</summary>
        public int SetSolverOption_3(int solverType, int solverProcessType, int numberParallelRuns, int responseFileSizeMaxMB, int numberAnalysisThreads, string stiffCase)
        {
            var c = Find(M.Cases, stiffCase);
            if (M.Locked || (!string.IsNullOrEmpty(stiffCase) && (c == null || c.Type != eLoadCaseType.LinearStatic))) return 1;
            M.Solver = new[] { solverType, solverProcessType, numberParallelRuns, responseFileSizeMaxMB, numberAnalysisThreads };
            M.StiffCase = c?.Name ?? "";
            return 0;
        }

        /// <summary>
        /// The run flag is not stored, so `run` has no effect. The call only checks the case name,
        /// and passing `all` skips even that. The real API records whether each case runs in the
        /// next analysis.
        /// </summary>
        public int SetRunCaseFlag(string name, bool run, bool all = false) { return all || Find(M.Cases, name) != null ? 0 : 1; }

        /// <summary>no solver: saves the model to its file (as analysis does), locks it and marks the results available</summary>
        public int RunAnalysis()
        {
            if (M.Path != null && S.File.Save() != 0) return 1;
            M.Locked = M.Analyzed = true;
            return 0;
        }
    }

    public partial class cAnalysisResultsSetup : cPart
    {
        internal cAnalysisResultsSetup(cSapModel s) : base(s) { }

        public int DeselectAllCasesAndCombosForOutput() { M.OutputCases.Clear(); M.OutputCombos.Clear(); return 0; }

        public int SetCaseSelectedForOutput(string name, bool selected = true)
        {
            if (Find(M.Cases, name) == null) return 1;
            if (selected) M.OutputCases.Add(name); else M.OutputCases.Remove(name);
            return 0;
        }

        public int SetComboSelectedForOutput(string name, bool selected = true)
        {
            if (Find(M.Combos, name) == null) return 1;
            if (selected) M.OutputCombos.Add(name); else M.OutputCombos.Remove(name);
            return 0;
        }
    }

    /// <summary>
    /// Results without a solver: one row per joint (reactions: joints at the lowest level), frame station (both ends) or
    /// mode, for each case and combination selected for output; forces and displacements are 0, periods come from the model.
    /// </summary>
    public partial class cAnalysisResults : cPart
    {
        internal cAnalysisResults(cSapModel s) : base(s) { }

        public cAnalysisResultsSetup Setup { get { return new cAnalysisResultsSetup(S); } }

        List<string> Outputs()
        {
            return M.Cases.Keys.Where(M.OutputCases.Contains).Concat(M.Combos.Keys.Where(M.OutputCombos.Contains)).ToList();
        }

        int Joints(string name, eItemTypeElm itemTypeElm, bool basesOnly, ref int numberResults, ref string[] obj, ref string[] elm, ref string[] loadCase, ref string[] stepType,
            ref double[] stepNum, ref double[] v1, ref double[] v2, ref double[] v3, ref double[] v4, ref double[] v5, ref double[] v6)
        {
            // Only the name "All" is accepted and the item type is ignored. The real result calls
            // also return results for a single object, element, group or selection.
            if (!M.Analyzed || name != "All") return 1;
            // Reactions are reported at every joint at the lowest height, whether or not that
            // joint is supported. The real JointReact reports reactions only at joints with
            // restraints or springs.
            double zmin = M.Points.Count > 0 ? M.Points.Values.Min(p => p.Z) : 0;
            var rows = (from c in Outputs() from p in M.Points.Values where !basesOnly || p.Z == zmin select new[] { c, p.Name }).ToList();
            numberResults = rows.Count;
            obj = rows.Select(r => r[1]).ToArray(); elm = (string[])obj.Clone(); loadCase = rows.Select(r => r[0]).ToArray(); stepType = new string[rows.Count];
            stepNum = new double[rows.Count]; v1 = new double[rows.Count]; v2 = new double[rows.Count]; v3 = new double[rows.Count];
            v4 = new double[rows.Count]; v5 = new double[rows.Count]; v6 = new double[rows.Count];
            return 0;
        }

        public int JointDispl(string name, eItemTypeElm itemTypeElm, ref int numberResults, ref string[] obj, ref string[] elm, ref string[] loadCase, ref string[] stepType,
            ref double[] stepNum, ref double[] u1, ref double[] u2, ref double[] u3, ref double[] r1, ref double[] r2, ref double[] r3)
        { return Joints(name, itemTypeElm, false, ref numberResults, ref obj, ref elm, ref loadCase, ref stepType, ref stepNum, ref u1, ref u2, ref u3, ref r1, ref r2, ref r3); }

        public int JointReact(string name, eItemTypeElm itemTypeElm, ref int numberResults, ref string[] obj, ref string[] elm, ref string[] loadCase, ref string[] stepType,
            ref double[] stepNum, ref double[] f1, ref double[] f2, ref double[] f3, ref double[] m1, ref double[] m2, ref double[] m3)
        { return Joints(name, itemTypeElm, true, ref numberResults, ref obj, ref elm, ref loadCase, ref stepType, ref stepNum, ref f1, ref f2, ref f3, ref m1, ref m2, ref m3); }

        public int FrameForce(string name, eItemTypeElm itemTypeElm, ref int numberResults, ref string[] obj, ref double[] objSta, ref string[] elm, ref double[] elmSta,
            ref string[] loadCase, ref string[] stepType, ref double[] stepNum, ref double[] p, ref double[] v2, ref double[] v3, ref double[] t, ref double[] m2, ref double[] m3)
        {
            if (!M.Analyzed || name != "All") return 1;
            var rows = (from c in Outputs() from f in M.Frames.Values from sta in new[] { 0, Out(M.Length(f), 0, 1) } select Tuple.Create(c, f.Name, sta)).ToList();
            int n = numberResults = rows.Count;
            obj = rows.Select(r => r.Item2).ToArray(); elm = (string[])obj.Clone(); objSta = rows.Select(r => r.Item3).ToArray(); elmSta = (double[])objSta.Clone();
            loadCase = rows.Select(r => r.Item1).ToArray(); stepType = new string[n]; stepNum = new double[n];
            p = new double[n]; v2 = new double[n]; v3 = new double[n]; t = new double[n]; m2 = new double[n]; m3 = new double[n];
            return 0;
        }

        public int ModalPeriod(ref int numberResults, ref string[] loadCase, ref string[] stepType, ref double[] stepNum, ref double[] period,
            ref double[] frequency, ref double[] circFreq, ref double[] eigenValue)
        {
            if (!M.Analyzed) return 1;
            var rows = (from c in M.Cases.Values where c.Type == eLoadCaseType.Modal && M.OutputCases.Contains(c.Name)
                        from i in Enumerable.Range(0, c.Periods.Count) select Tuple.Create(c.Name, i + 1, c.Periods[i])).ToList();
            numberResults = rows.Count;
            loadCase = rows.Select(r => r.Item1).ToArray(); stepType = rows.Select(r => "Mode").ToArray(); stepNum = rows.Select(r => (double)r.Item2).ToArray();
            period = rows.Select(r => r.Item3).ToArray(); frequency = period.Select(x => 1 / x).ToArray();
            circFreq = frequency.Select(x => 2 * Math.PI * x).ToArray(); eigenValue = circFreq.Select(x => x * x).ToArray();
            return 0;
        }
    }

    /// <summary>plain design: needs analysis results; the design tables come from MoreTables</summary>
    public partial class cDesignConcrete : cPart
    {
        internal cDesignConcrete(cSapModel s) : base(s) { }

        public int StartDesign()
        {
            if (!M.Analyzed) return 1;
            int ret = 0;
            Design(ref ret);
            M.Designed = ret == 0;
            return ret;
        }

        /// <summary>the design itself, where a stand-in file adds one</summary>
        partial void Design(ref int ret);
    }
}
