// Stand-in for the ETABS API (ETABSv1): the model held in memory and its text file.
//
// Model file: plain UTF-8 text, one record per line, fields separated by commas (no field holds a comma).
// The first line starts with "ETABS 21" (e.g. "ETABS 21.0.0 stand-in model"); lines starting with '#' are comments.
// Values in the file are always in kN, m (the "units" line only names the database units).
//   units,<kN_m_C|kN_mm_C|N_m_C|N_mm_C>
//   story,<name>,<elevation>
//   material,<name>,<fc kN/m2>
//   point,<name>,<x>,<y>,<z>
//   spring,<point>,<u1>,<u2>,<u3>,<r1>,<r2>,<r3>              uncoupled spring (kN/m, kN.m/rad)
//   springc,<point>,<21 terms>                                 coupled spring: upper triangle of the 6x6 matrix column by column (U1U1, U1U2, U2U2, U1U3, …)
//   framesec,<name>,<material>,<depth t3>,<width t2>           rectangular concrete frame section
//   secmod,<section>,<8 modifiers>
//   colrebar,<section>,<long. material>,<tie material>,<pattern>,<confinement>,<cover>,<circular bars>,<bars along 3>,
//            <bars along 2>,<bar size>,<tie size>,<tie spacing>,<tie legs along 2>,<tie legs along 3>,<designed 0|1>
//   beamrebar,<section>,<long. material>,<tie material>,<cover top>,<cover bottom>,<As top left>,<As top right>,
//            <As bottom left>,<As bottom right>
//   wall,<name>,<material>,<thickness>[,<Specified>,<ShellThin|ShellThick|Membrane>]      wall (area) property
//   wallmod,<wall>,<10 modifiers>
//   frame,<name>,<point i>,<point j>,<section|None>,<Column|Beam|Brace|Null>,<label>,<story>
//   release,<frame>,<end i: six 0|1 for P V2 V3 T M2 M3, e.g. 000011>,<end j: same>
//   framemod,<frame>,<8 modifiers>
//   offset,<frame>,<auto 0|1>,<length i>,<length j>,<rigid zone factor>
//   value,<frame>,<key>,<value>                                free per-frame value (e.g. a joint's shear demand)
//   area,<name>,<property|None>,<Wall|Floor|Null>,<pier>,<label>,<story>,<point>,<point>,<point>[,<point>...]
//   areamod,<area>,<10 modifiers>
//   pattern,<name>,<type>
//   case,<name>,<LinearStatic|Modal|ResponseSpectrum>
//   rsload,<case>,<direction>,<function>,<scale factor m/s2>,<coordinate system>,<angle>
//   rsecc,<case>,<eccentricity ratio>
//   periods,<modal case>,<T1>,<T2>,...
//   combo,<name>,<LoadCase|LoadCombo>,<case or combo>,<factor>  one line per term (a term with no name makes an empty combo)
//   solver,<solver>,<process>,<parallel runs>,<file size MB>,<threads>,<stiffness case>
//   table,<key>,<field>,<field>,...                            an editing table kept in the model, e.g.
//   row,<value>,<value>,...                                    "Load Pattern Definitions - Auto Seismic - User Coefficient"
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ETABSv1
{
    internal class ModelStory { public string Name; public double Elevation; }

    internal class ModelPoint { public string Name; public double X, Y, Z; public double[] Spring, Coupled; }

    internal class ModelColumnRebar
    {
        public string MatLong, MatTie, BarSize, TieSize; public int Pattern, Confinement, NCircular, N3, N2, Ties2, Ties3;
        public double Cover, TieSpacing; public bool Designed;
    }

    internal class ModelBeamRebar { public string MatLong, MatTie; public double CoverTop, CoverBottom, TopLeft, TopRight, BottomLeft, BottomRight; }

    /// <summary>rectangular concrete frame section; at most one of Column and Beam rebar is set</summary>
    internal class ModelSection
    {
        public string Name, Material; public double Depth, Width; public double[] Mods = Ones(8);
        public ModelColumnRebar Column; public ModelBeamRebar Beam;
        internal static double[] Ones(int n) { return Enumerable.Repeat(1.0, n).ToArray(); }
    }

    internal class ModelWall { public string Name, Material; public double Thickness; public eWallPropType Type; public eShellType Shell; public double[] Mods = ModelSection.Ones(10); }

    internal class ModelFrame
    {
        public string Name, I, J, Section, Label, Story; public eFrameDesignOrientation Orientation;
        public bool[] ReleaseI = new bool[6], ReleaseJ = new bool[6]; public double[] Mods = ModelSection.Ones(8);
        public bool AutoOffset; public double OffsetI, OffsetJ, RigidZone;
        public Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    internal class ModelArea { public string Name, Property, Pier, Label, Story; public eAreaDesignOrientation Orientation; public string[] Points; public double[] Mods = ModelSection.Ones(10); }

    internal class ModelRsLoad { public string Direction, Function, CSys; public double Factor, Angle; }

    internal class ModelCase { public string Name; public eLoadCaseType Type; public double Eccentricity; public List<ModelRsLoad> Loads = new List<ModelRsLoad>(); public List<double> Periods = new List<double>(); }

    internal class ModelComboTerm { public eCNameType Type; public string Name; public double Factor; }

    internal class ModelTable
    {
        public string Key; public string[] Fields; public List<string[]> Rows = new List<string[]>();
        public ModelTable(string key, params string[] fields) { Key = key; Fields = fields; }
    }

    /// <summary>the model: definitions (saved to the file, in kN, m) and the session state (not saved)</summary>
    internal class ModelData
    {
        static readonly CultureInfo CI = CultureInfo.InvariantCulture;
        static Dictionary<string, T> Map<T>() { return new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase); }

        public eUnits Units = eUnits.kN_m_C;
        public List<ModelStory> Stories = new List<ModelStory>();
        public Dictionary<string, double> Materials = Map<double>();      // name → fc (kN/m2)
        public Dictionary<string, ModelPoint> Points = Map<ModelPoint>();
        public Dictionary<string, ModelSection> Sections = Map<ModelSection>();
        public Dictionary<string, ModelWall> Walls = Map<ModelWall>();
        public Dictionary<string, ModelFrame> Frames = Map<ModelFrame>();
        public Dictionary<string, ModelArea> Areas = Map<ModelArea>();
        public Dictionary<string, string> Patterns = Map<string>();       // name → type
        public Dictionary<string, ModelCase> Cases = Map<ModelCase>();
        public Dictionary<string, List<ModelComboTerm>> Combos = Map<List<ModelComboTerm>>();
        public Dictionary<string, ModelTable> Tables = Map<ModelTable>();  // editing tables kept in the model
        public int[] Solver = new int[5]; public string StiffCase = "";

        // session state
        public string Path;
        public bool Locked, Analyzed, Designed;
        public HashSet<string> OutputCases = new HashSet<string>(StringComparer.OrdinalIgnoreCase), OutputCombos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public List<string> DisplayPatterns = new List<string>(), DisplayCases = new List<string>(), DisplayCombos = new List<string>();
        /// <summary>display output options: user base point flag, x, y, z, all modes, first, last mode, all buckling modes, first, last, five step options</summary>
        public double[] OutputOptions = { 0, 0, 0, 0, 0, 1, 1, 0, 1, 1, 0, 0, 0, 0, 0 };
        public Dictionary<string, ModelTable> Edited = Map<ModelTable>();

        public double Length(ModelFrame f)
        {
            ModelPoint a = Points[f.I], b = Points[f.J];
            return Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y) + (a.Z - b.Z) * (a.Z - b.Z));
        }

        static double D(string s) { return double.Parse(s, CI); }
        static double[] Ds(string[] f, int from) { return f.Skip(from).Select(D).ToArray(); }
        static bool[] Flags(string s) { return s.Select(c => c == '1').ToArray(); }
        static string N(double v) { return v.ToString("R", CI); }

        /// <summary>reads a model file; throws on a missing file, a wrong first line or a bad record</summary>
        public static ModelData Read(string path)
        {
            // This reads only the stub's own comma-separated text format, while ETABS itself keeps
            // models in binary .edb files, so a real ETABS model file is rejected here by the
            // first-line check.
            string[] lines = File.ReadAllLines(path);
            if (lines.Length == 0 || !lines[0].StartsWith("ETABS 21")) throw new InvalidDataException("not a model file: " + path);
            var m = new ModelData { Path = path };
            ModelTable table = null;
            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                string[] f = line.Split(',').Select(x => x.Trim()).ToArray();
                try
                {
                    switch (f[0])
                    {
                        case "units": m.Units = (eUnits)Enum.Parse(typeof(eUnits), f[1]); break;
                        case "story": m.Stories.Add(new ModelStory { Name = f[1], Elevation = D(f[2]) }); break;
                        case "material": m.Materials[f[1]] = D(f[2]); break;
                        case "point": m.Points[f[1]] = new ModelPoint { Name = f[1], X = D(f[2]), Y = D(f[3]), Z = D(f[4]) }; break;
                        case "spring": m.Points[f[1]].Spring = Ds(f, 2); break;
                        case "springc": m.Points[f[1]].Coupled = Ds(f, 2); break;
                        case "framesec": m.Sections[f[1]] = new ModelSection { Name = f[1], Material = f[2], Depth = D(f[3]), Width = D(f[4]) }; break;
                        case "secmod": m.Sections[f[1]].Mods = Ds(f, 2); break;
                        case "colrebar":
                            m.Sections[f[1]].Column = new ModelColumnRebar { MatLong = f[2], MatTie = f[3], Pattern = int.Parse(f[4]), Confinement = int.Parse(f[5]), Cover = D(f[6]),
                                NCircular = int.Parse(f[7]), N3 = int.Parse(f[8]), N2 = int.Parse(f[9]), BarSize = f[10], TieSize = f[11], TieSpacing = D(f[12]),
                                Ties2 = int.Parse(f[13]), Ties3 = int.Parse(f[14]), Designed = f[15] == "1" };
                            break;
                        case "beamrebar":
                            m.Sections[f[1]].Beam = new ModelBeamRebar { MatLong = f[2], MatTie = f[3], CoverTop = D(f[4]), CoverBottom = D(f[5]),
                                TopLeft = D(f[6]), TopRight = D(f[7]), BottomLeft = D(f[8]), BottomRight = D(f[9]) };
                            break;
                        case "wall":
                            m.Walls[f[1]] = new ModelWall { Name = f[1], Material = f[2], Thickness = D(f[3]),
                                Type = f.Length > 4 ? (eWallPropType)Enum.Parse(typeof(eWallPropType), f[4]) : eWallPropType.Specified,
                                Shell = f.Length > 5 ? (eShellType)Enum.Parse(typeof(eShellType), f[5]) : eShellType.ShellThin };
                            break;
                        case "wallmod": m.Walls[f[1]].Mods = Ds(f, 2); break;
                        case "frame":
                            if (!m.Points.ContainsKey(f[2]) || !m.Points.ContainsKey(f[3])) throw new InvalidDataException("unknown point");
                            m.Frames[f[1]] = new ModelFrame { Name = f[1], I = f[2], J = f[3], Section = f[4],
                                Orientation = (eFrameDesignOrientation)Enum.Parse(typeof(eFrameDesignOrientation), f[5]), Label = f[6], Story = f[7] };
                            break;
                        case "release": m.Frames[f[1]].ReleaseI = Flags(f[2]); m.Frames[f[1]].ReleaseJ = Flags(f[3]); break;
                        case "framemod": m.Frames[f[1]].Mods = Ds(f, 2); break;
                        case "offset": { var fr = m.Frames[f[1]]; fr.AutoOffset = f[2] == "1"; fr.OffsetI = D(f[3]); fr.OffsetJ = D(f[4]); fr.RigidZone = D(f[5]); } break;
                        case "value": m.Frames[f[1]].Values[f[2]] = f[3]; break;
                        case "area":
                            if (f.Skip(7).Any(p => !m.Points.ContainsKey(p))) throw new InvalidDataException("unknown point");
                            m.Areas[f[1]] = new ModelArea { Name = f[1], Property = f[2], Orientation = (eAreaDesignOrientation)Enum.Parse(typeof(eAreaDesignOrientation), f[3]),
                                Pier = f[4], Label = f[5], Story = f[6], Points = f.Skip(7).ToArray() };
                            break;
                        case "areamod": m.Areas[f[1]].Mods = Ds(f, 2); break;
                        case "pattern": m.Patterns[f[1]] = f[2]; break;
                        case "case": m.Cases[f[1]] = new ModelCase { Name = f[1], Type = (eLoadCaseType)Enum.Parse(typeof(eLoadCaseType), f[2]) }; break;
                        case "rsload": m.Cases[f[1]].Loads.Add(new ModelRsLoad { Direction = f[2], Function = f[3], Factor = D(f[4]), CSys = f[5], Angle = D(f[6]) }); break;
                        case "rsecc": m.Cases[f[1]].Eccentricity = D(f[2]); break;
                        case "periods": m.Cases[f[1]].Periods.AddRange(Ds(f, 2)); break;
                        case "combo":
                            if (!m.Combos.ContainsKey(f[1])) m.Combos[f[1]] = new List<ModelComboTerm>();
                            if (f.Length > 4 && f[3].Length > 0) m.Combos[f[1]].Add(new ModelComboTerm { Type = (eCNameType)Enum.Parse(typeof(eCNameType), f[2]), Name = f[3], Factor = D(f[4]) });
                            break;
                        case "solver": m.Solver = f.Skip(1).Take(5).Select(int.Parse).ToArray(); m.StiffCase = f.Length > 6 ? f[6] : ""; break;
                        case "table": table = m.Tables[f[1]] = new ModelTable(f[1], f.Skip(2).ToArray()); break;
                        case "row": table.Rows.Add(f.Skip(1).Concat(Enumerable.Repeat("", table.Fields.Length)).Take(table.Fields.Length).ToArray()); break;
                        default: throw new InvalidDataException("unknown record");
                    }
                }
                catch (Exception e) { throw new InvalidDataException("line " + (i + 1) + ": " + line + " (" + e.Message + ")", e); }
            }
            return m;
        }

        /// <summary>writes the whole model in the format above</summary>
        public void Write(string path)
        {
            var sb = new StringBuilder("ETABS 21.0.0 stand-in model\n");
            Action<object[]> w = f => sb.Append(string.Join(",", f.Select(x => x is double ? N((double)x) : x is bool ? ((bool)x ? "1" : "0") : Convert.ToString(x, CI)))).Append('\n');
            Func<IEnumerable<double>, string> all = v => string.Join(",", v.Select(N));
            Func<bool[], string> flags = v => new string(v.Select(b => b ? '1' : '0').ToArray());
            w(new object[] { "units", Units });
            foreach (var s in Stories) w(new object[] { "story", s.Name, s.Elevation });
            foreach (var kv in Materials) w(new object[] { "material", kv.Key, kv.Value });
            foreach (var p in Points.Values)
            {
                w(new object[] { "point", p.Name, p.X, p.Y, p.Z });
                if (p.Spring != null) w(new object[] { "spring", p.Name, all(p.Spring) });
                if (p.Coupled != null) w(new object[] { "springc", p.Name, all(p.Coupled) });
            }
            foreach (var s in Sections.Values)
            {
                w(new object[] { "framesec", s.Name, s.Material, s.Depth, s.Width });
                if (s.Mods.Any(x => x != 1)) w(new object[] { "secmod", s.Name, all(s.Mods) });
                var c = s.Column;
                if (c != null) w(new object[] { "colrebar", s.Name, c.MatLong, c.MatTie, c.Pattern, c.Confinement, c.Cover, c.NCircular, c.N3, c.N2, c.BarSize, c.TieSize, c.TieSpacing, c.Ties2, c.Ties3, c.Designed });
                var b = s.Beam;
                if (b != null) w(new object[] { "beamrebar", s.Name, b.MatLong, b.MatTie, b.CoverTop, b.CoverBottom, b.TopLeft, b.TopRight, b.BottomLeft, b.BottomRight });
            }
            foreach (var s in Walls.Values)
            {
                w(new object[] { "wall", s.Name, s.Material, s.Thickness, s.Type, s.Shell });
                if (s.Mods.Any(x => x != 1)) w(new object[] { "wallmod", s.Name, all(s.Mods) });
            }
            foreach (var f in Frames.Values)
            {
                w(new object[] { "frame", f.Name, f.I, f.J, f.Section, f.Orientation, f.Label, f.Story });
                if (f.ReleaseI.Concat(f.ReleaseJ).Any(x => x)) w(new object[] { "release", f.Name, flags(f.ReleaseI), flags(f.ReleaseJ) });
                if (f.Mods.Any(x => x != 1)) w(new object[] { "framemod", f.Name, all(f.Mods) });
                if (f.AutoOffset || f.OffsetI != 0 || f.OffsetJ != 0 || f.RigidZone != 0) w(new object[] { "offset", f.Name, f.AutoOffset, f.OffsetI, f.OffsetJ, f.RigidZone });
                foreach (var kv in f.Values) w(new object[] { "value", f.Name, kv.Key, kv.Value });
            }
            foreach (var a in Areas.Values)
            {
                w(new object[] { "area", a.Name, a.Property, a.Orientation, a.Pier, a.Label, a.Story, string.Join(",", a.Points) });
                if (a.Mods.Any(x => x != 1)) w(new object[] { "areamod", a.Name, all(a.Mods) });
            }
            foreach (var kv in Patterns) w(new object[] { "pattern", kv.Key, kv.Value });
            foreach (var c in Cases.Values)
            {
                w(new object[] { "case", c.Name, c.Type });
                foreach (var l in c.Loads) w(new object[] { "rsload", c.Name, l.Direction, l.Function, l.Factor, l.CSys, l.Angle });
                if (c.Eccentricity != 0) w(new object[] { "rsecc", c.Name, c.Eccentricity });
                if (c.Periods.Count > 0) w(new object[] { "periods", c.Name, all(c.Periods) });
            }
            foreach (var kv in Combos)
            {
                if (kv.Value.Count == 0) w(new object[] { "combo", kv.Key, "LoadCase", "", "" });
                foreach (var t in kv.Value) w(new object[] { "combo", kv.Key, t.Type, t.Name, t.Factor });
            }
            if (Solver.Any(x => x != 0) || StiffCase != "") w(new object[] { "solver", string.Join(",", Solver), StiffCase });
            foreach (var t in Tables.Values)
            {
                w(new object[] { "table", t.Key, string.Join(",", t.Fields) });
                foreach (var r in t.Rows) w(new object[] { "row", string.Join(",", r) });
            }
            // The whole model goes out as this stub's text format, UTF-8 without a byte-order
            // mark, rather than as a binary .edb file written by ETABS, so ETABS cannot open the
            // result.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }
    }
}
