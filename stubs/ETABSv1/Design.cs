// Stand-in for the ETABS API (ETABSv1): plain concrete design (the joint envelope table), rebar sizes, the design
// code, the model file name and frame local axes.
// Model file values read here (see Model.cs): "value,<column>,JointShearMajor,<kN>" and "value,<column>,JointShearMinor,<kN>"
// give a column's joint shear demand (0 without one); "value,<frame>,angle,<degrees>" its local axis angle (0 without).
// Design: each concrete column's joint ratio = demand / (0.85 · √fc[MPa] · Ag[mm²]) in N, so a larger section or a
// stronger concrete lowers it. The code is the one the model's concrete frame preference table names, else ACI 318-14.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ETABSv1
{
    public partial class cSapModel
    {
        public cPropRebar PropRebar { get { return new cPropRebar(this); } }

        /// <summary>the model's file ("" before it has one)</summary>
        public string GetModelFilename(bool includePath = true)
        {
            return Model.Path == null ? "" : includePath ? Model.Path : System.IO.Path.GetFileName(Model.Path);
        }
    }

    public partial class cPropRebar : cPart
    {
        internal cPropRebar(cSapModel s) : base(s) { }

        /// <summary>a size "#n" is n/8 inch; a size starting with a number is that diameter in mm (e.g. "20", "20d")</summary>
        public int GetRebarProp(string name, ref double area, ref double diameter)
        {
            string s = (name ?? "").Trim();
            double d;
            if (!double.TryParse(new string(s.TrimStart('#').TakeWhile(c => char.IsDigit(c) || c == '.').ToArray()),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out d) || d <= 0) return 1;
            double m = (s.StartsWith("#") ? d * 25.4 / 8 : d) / 1000;
            diameter = Out(m, 0, 1); area = Out(Math.PI * m * m / 4, 0, 2);
            return 0;
        }
    }

    public partial class cFrameObj
    {
        public int GetLocalAxes(string name, ref double ang, ref bool advanced)
        {
            var f = Find(M.Frames, name);
            if (f == null) return 1;
            string v;
            ang = f.Values.TryGetValue("angle", out v) ? double.Parse(v, CultureInfo.InvariantCulture) : 0;
            advanced = false;
            return 0;
        }
    }

    public partial class cDesignConcrete
    {
        public int GetCode(ref string codeName)
        {
            const string pref = "Concrete Frame Design Preferences - ";
            string key = M.Tables.Keys.FirstOrDefault(k => k.StartsWith(pref));
            codeName = key != null ? key.Substring(pref.Length) : "ACI 318-14";
            return 0;
        }
    }

    public partial class cDatabaseTables
    {
        /// <summary>after design: one joint envelope row per concrete column</summary>
        partial void MoreTables(List<ModelTable> tables)
        {
            if (!M.Designed) return;
            string code = "";
            S.DesignConcrete.GetCode(ref code);
            var t = new ModelTable("Concrete Joint Envelope - " + code, "Story", "Label", "UniqueName", "JS Major Ratio", "JS Minor Ratio");
            foreach (var f in M.Frames.Values.Where(f => f.Orientation == eFrameDesignOrientation.Column))
            {
                var p = Find(M.Sections, f.Section);
                double fc;
                if (p == null || p.Column == null || !M.Materials.TryGetValue(p.Material, out fc)) continue;
                double cap = 0.85 * Math.Sqrt(fc / 1000) * p.Depth * p.Width * 1e6 / 1000;   // kN
                Func<string, string> ratio = k => { string v; return N(f.Values.TryGetValue(k, out v) ? double.Parse(v, CultureInfo.InvariantCulture) / cap : 0); };
                t.Rows.Add(new[] { f.Story, f.Label, f.Name, ratio("JointShearMajor"), ratio("JointShearMinor") });
            }
            tables.Add(t);
        }
    }
}
