// Stand-in for the ETABS API (ETABSv1): database tables. Display tables are made from the model (definitions always,
// results once analysed, for the cases and combinations selected for display); the editing tables kept in the model
// file ("table" records) round-trip through get, set and apply.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ETABSv1
{
    public partial class cDatabaseTables : cPart
    {
        internal cDatabaseTables(cSapModel s) : base(s) { }

        static string N(double v) { return v.ToString("0.######", CultureInfo.InvariantCulture); }

        /// <summary>every table the model has now, in present units</summary>
        internal List<ModelTable> Tables()
        {
            var list = new List<ModelTable>();
            Func<string, string, ModelTable> add = (key, fields) => { var t = new ModelTable(key, fields.Split(',')); list.Add(t); return t; };
            Func<double, string> len = v => N(Out(v, 0, 1));
            var t1 = add("Story Definitions", "Story,Elevation");
            foreach (var s in M.Stories) t1.Rows.Add(new[] { s.Name, len(s.Elevation) });
            t1 = add("Material Properties - Concrete Data", "Material,Fc");
            foreach (var kv in M.Materials) t1.Rows.Add(new[] { kv.Key, N(Out(kv.Value, 1, -2)) });
            t1 = add("Frame Section Property Definitions - Concrete Rectangular", "Name,Material,Depth,Width,Rebar");
            foreach (var p in M.Sections.Values) t1.Rows.Add(new[] { p.Name, p.Material, len(p.Depth), len(p.Width), p.Column != null ? "Column" : p.Beam != null ? "Beam" : "" });
            t1 = add("Wall Property Definitions - Specified", "Name,Material,Thickness");
            foreach (var w in M.Walls.Values) t1.Rows.Add(new[] { w.Name, w.Material, len(w.Thickness) });
            t1 = add("Point Object Connectivity", "UniqueName,X,Y,Z");
            foreach (var p in M.Points.Values) t1.Rows.Add(new[] { p.Name, len(p.X), len(p.Y), len(p.Z) });
            Func<bool[], string> rel = r => string.Join(" ", new[] { "P", "V2", "V3", "T", "M2", "M3" }.Where((x, i) => r[i]));
            t1 = add("Frame Assignments - Summary", "Story,Label,UniqueName,Design Type,Section,PointI,PointJ,Release I,Release J");
            foreach (var f in M.Frames.Values) t1.Rows.Add(new[] { f.Story, f.Label, f.Name, f.Orientation.ToString(), f.Section, f.I, f.J, rel(f.ReleaseI), rel(f.ReleaseJ) });
            t1 = add("Area Assignments - Summary", "Story,Label,UniqueName,Design Type,Section,Pier");
            foreach (var a in M.Areas.Values) t1.Rows.Add(new[] { a.Story, a.Label, a.Name, a.Orientation.ToString(), a.Property, a.Pier });
            t1 = add("Load Pattern Definitions", "Name,Type");
            foreach (var kv in M.Patterns) t1.Rows.Add(new[] { kv.Key, kv.Value });
            t1 = add("Load Case Definitions - Summary", "Name,Type");
            foreach (var c in M.Cases.Values) t1.Rows.Add(new[] { c.Name, c.Type.ToString() });
            t1 = add("Load Case Definitions - Response Spectrum", "Name,LoadName,Function,ScaleFactor,CoordSys,Angle,EccRatio");
            foreach (var c in M.Cases.Values) foreach (var l in c.Loads) t1.Rows.Add(new[] { c.Name, l.Direction, l.Function, len(l.Factor), l.CSys, N(l.Angle), N(c.Eccentricity) });
            t1 = add("Load Combination Definitions", "Name,Type,CaseName,ScaleFactor");
            foreach (var kv in M.Combos) foreach (var c in kv.Value) t1.Rows.Add(new[] { kv.Key, c.Type.ToString(), c.Name, N(c.Factor) });
            list.AddRange(M.Tables.Values);
            if (M.Analyzed)
            {
                var outputs = M.DisplayCases.Concat(M.DisplayCombos).ToList();
                Action<string, string, IEnumerable<string[]>, int> results = (key, fields, items, values) =>
                {
                    var t = add(key, fields);
                    // Every result value is the text "0" in this stub, one row per item and per
                    // selected case or combination; ETABS fills these tables with the values from
                    // the analysis.
                    foreach (var it in items) foreach (var c in outputs) t.Rows.Add(it.Concat(new[] { c }).Concat(Enumerable.Repeat("0", values)).ToArray());
                };
                results("Base Reactions", "OutputCase,FX,FY,FZ,MX,MY,MZ", new[] { new string[0] }, 6);
                results("Story Forces", "Story,OutputCase,P,VX,VY,T,MX,MY", M.Stories.Select(s => new[] { s.Name }), 6);
                results("Story Drifts", "Story,OutputCase,DriftX,DriftY", M.Stories.Select(s => new[] { s.Name }), 2);
                results("Pier Forces", "Story,Pier,OutputCase,P,V2,V3,T,M2,M3", M.Areas.Values.Where(a => a.Orientation == eAreaDesignOrientation.Wall && a.Pier != "")
                    .Select(a => new[] { a.Story, a.Pier }).GroupBy(a => a[0] + "|" + a[1]).Select(g => g.First()), 6);
                foreach (var o in new[] { eFrameDesignOrientation.Column, eFrameDesignOrientation.Beam })
                    results("Element Forces - " + o + "s", "Story," + o + ",UniqueName,Station,OutputCase,P,V2,V3,T,M2,M3",
                        M.Frames.Values.Where(f => f.Orientation == o).SelectMany(f => new[] { 0, M.Length(f) }.Select(x => new[] { f.Story, f.Label, f.Name, len(x) })), 6);
                double[] o2 = M.OutputOptions;
                t1 = add("Modal Periods And Frequencies", "Case,Mode,Period,Frequency");
                foreach (var c in M.Cases.Values.Where(c => c.Type == eLoadCaseType.Modal))
                    for (int i = 0; i < c.Periods.Count; i++)
                        if (o2[4] != 0 || (i + 1 >= o2[5] && i + 1 <= o2[6])) t1.Rows.Add(new[] { c.Name, (i + 1).ToString(), N(c.Periods[i]), N(1 / c.Periods[i]) });
            }
            MoreTables(list);
            return list;
        }

        /// <summary>tables that a stand-in file adds (e.g. design results)</summary>
        partial void MoreTables(List<ModelTable> tables);

        ModelTable Table(string key) { return Tables().FirstOrDefault(t => t.Key == key); }

        /// <summary>importType 1: an editing table kept in the model, 0: display only</summary>
        public int GetAllTables(ref int numberTables, ref string[] tableKey, ref string[] tableName, ref int[] importType, ref bool[] isEmpty)
        {
            var all = Tables();
            numberTables = all.Count;
            tableKey = all.Select(t => t.Key).ToArray(); tableName = (string[])tableKey.Clone();
            importType = all.Select(t => M.Tables.ContainsKey(t.Key) ? 1 : 0).ToArray(); isEmpty = all.Select(t => t.Rows.Count == 0).ToArray();
            return 0;
        }

        /// <summary>writes the table (all fields, or the fields asked for) as CSV with a header line</summary>
        public int GetTableForDisplayCSVFile(string tableKey, ref string[] fieldKeyList, string groupName, ref int tableVersion, string csvFilePath, string sepChar = ",")
        {
            // groupName is ignored in this stub and every row is written; in ETABS it limits the
            // table to the objects of that group.
            var t = Table(tableKey);
            if (t == null) return 1;
            int[] ix = fieldKeyList == null || fieldKeyList.Length == 0 ? Enumerable.Range(0, t.Fields.Length).ToArray() : fieldKeyList.Select(f => Array.IndexOf(t.Fields, f)).ToArray();
            if (ix.Any(i => i < 0)) return 1;
            Func<string, string> q = v => v.Contains(sepChar) || v.Contains("\"") ? "\"" + v.Replace("\"", "\"\"") + "\"" : v;
            var sb = new StringBuilder();
            foreach (var r in new[] { t.Fields }.Concat(t.Rows)) sb.Append(string.Join(sepChar, ix.Select(i => q(r[i] ?? "")))).Append("\r\n");
            try { File.WriteAllText(csvFilePath, sb.ToString(), new UTF8Encoding(false)); }
            catch (Exception) { return 1; }
            fieldKeyList = ix.Select(i => t.Fields[i]).ToArray();
            tableVersion = 1;
            return 0;
        }

        /// <summary>the table as one row-major array: row r, field i at r × fields + i</summary>
        public int GetTableForEditingArray(string tableKey, string groupName, ref int tableVersion, ref string[] fieldsKeysIncluded, ref int numberRecords, ref string[] tableData)
        {
            // groupName is ignored here as well and every row is returned, whereas ETABS returns
            // only the rows for the objects in that group.
            var t = Table(tableKey);
            if (t == null) return 1;
            tableVersion = 1; fieldsKeysIncluded = (string[])t.Fields.Clone(); numberRecords = t.Rows.Count;
            tableData = t.Rows.SelectMany(r => r).ToArray();
            return 0;
        }

        /// <summary>stages an edit of a table kept in the model; ApplyEditedTables makes it</summary>
        public int SetTableForEditingArray(string tableKey, ref int tableVersion, ref string[] fieldsKeysIncluded, int numberRecords, ref string[] tableData)
        {
            var t = Find(M.Tables, tableKey);
            if (t == null || M.Locked || fieldsKeysIncluded == null || numberRecords < 0 || tableData == null || tableData.Length < numberRecords * fieldsKeysIncluded.Length) return 1;
            var e = new ModelTable(t.Key, (string[])fieldsKeysIncluded.Clone());
            for (int r = 0; r < numberRecords; r++) e.Rows.Add(tableData.Skip(r * e.Fields.Length).Take(e.Fields.Length).ToArray());
            M.Edited[t.Key] = e;
            return 0;
        }

        /// <summary>an edit whose fields are not the table's own is an error and is dropped</summary>
        public int ApplyEditedTables(bool fillImportLog, ref int numFatalErrors, ref int numErrorMsgs, ref int numWarnMsgs, ref int numInfoMsgs, ref string importLog)
        {
            numFatalErrors = numErrorMsgs = numWarnMsgs = numInfoMsgs = 0;
            var log = new List<string>();
            foreach (var e in M.Edited.Values)
            {
                var t = M.Tables[e.Key];
                if (M.Locked || !e.Fields.OrderBy(x => x).SequenceEqual(t.Fields.OrderBy(x => x))) { numErrorMsgs++; log.Add(e.Key + ": fields " + string.Join("|", e.Fields) + " not " + string.Join("|", t.Fields)); continue; }
                t.Rows = e.Rows.Select(r => t.Fields.Select(f => r[Array.IndexOf(e.Fields, f)]).ToArray()).ToList();
                numInfoMsgs++; log.Add(e.Key + ": " + e.Rows.Count + " rows");
            }
            M.Edited.Clear();
            importLog = fillImportLog ? string.Join("\n", log) : "";
            return numErrorMsgs > 0 ? 1 : 0;
        }

        /// <summary>keeps the known names; a name the model lacks fails the call</summary>
        int Select(List<string> into, string[] names, IEnumerable<string> known)
        {
            if (names == null) return 1;
            var k = known.ToList();
            into.Clear();
            into.AddRange(k.Where(x => names.Contains(x, StringComparer.OrdinalIgnoreCase)));
            return names.All(x => k.Contains(x, StringComparer.OrdinalIgnoreCase)) ? 0 : 1;
        }

        public int SetLoadPatternsSelectedForDisplay(ref string[] names) { return Select(M.DisplayPatterns, names, M.Patterns.Keys); }

        /// <summary>internal cases (names starting with '~') have no tables and are not kept</summary>
        public int SetLoadCasesSelectedForDisplay(ref string[] names)
        {
            int r = Select(M.DisplayCases, names, M.Cases.Keys);
            M.DisplayCases.RemoveAll(x => x.StartsWith("~"));
            return r;
        }

        /// <summary>a combination without terms has no results and is not kept</summary>
        public int SetLoadCombinationsSelectedForDisplay(ref string[] names) { return Select(M.DisplayCombos, names, M.Combos.Keys.Where(k => M.Combos[k].Count > 0)); }

        public int GetLoadPatternsSelectedForDisplay(ref int numberSelected, ref string[] names) { names = M.DisplayPatterns.ToArray(); numberSelected = names.Length; return 0; }
        public int GetLoadCasesSelectedForDisplay(ref int numberSelected, ref string[] names) { names = M.DisplayCases.ToArray(); numberSelected = names.Length; return 0; }
        public int GetLoadCombinationsSelectedForDisplay(ref int numberSelected, ref string[] names) { names = M.DisplayCombos.ToArray(); numberSelected = names.Length; return 0; }

        public int GetOutputOptionsForDisplay(ref bool isUserBaseReactionLocation, ref double userBaseReactionX, ref double userBaseReactionY, ref double userBaseReactionZ,
            ref bool isAllModes, ref int startMode, ref int endMode, ref bool isAllBucklingModes, ref int startBucklingMode, ref int endBucklingMode,
            ref int multistepStatic, ref int nonlinearStatic, ref int modalHistory, ref int directHistory, ref int combo)
        {
            double[] o = M.OutputOptions;
            isUserBaseReactionLocation = o[0] != 0; userBaseReactionX = Out(o[1], 0, 1); userBaseReactionY = Out(o[2], 0, 1); userBaseReactionZ = Out(o[3], 0, 1);
            isAllModes = o[4] != 0; startMode = (int)o[5]; endMode = (int)o[6]; isAllBucklingModes = o[7] != 0; startBucklingMode = (int)o[8]; endBucklingMode = (int)o[9];
            multistepStatic = (int)o[10]; nonlinearStatic = (int)o[11]; modalHistory = (int)o[12]; directHistory = (int)o[13]; combo = (int)o[14];
            return 0;
        }

        public int SetOutputOptionsForDisplay(bool isUserBaseReactionLocation, double userBaseReactionX, double userBaseReactionY, double userBaseReactionZ,
            bool isAllModes, int startMode, int endMode, bool isAllBucklingModes, int startBucklingMode, int endBucklingMode,
            int multistepStatic, int nonlinearStatic, int modalHistory, int directHistory, int combo)
        {
            if (startMode < 1 || endMode < startMode || startBucklingMode < 1 || endBucklingMode < startBucklingMode) return 1;
            M.OutputOptions = new double[] { isUserBaseReactionLocation ? 1 : 0, In(userBaseReactionX, 0, 1), In(userBaseReactionY, 0, 1), In(userBaseReactionZ, 0, 1),
                isAllModes ? 1 : 0, startMode, endMode, isAllBucklingModes ? 1 : 0, startBucklingMode, endBucklingMode, multistepStatic, nonlinearStatic, modalHistory, directHistory, combo };
            return 0;
        }
    }
}
