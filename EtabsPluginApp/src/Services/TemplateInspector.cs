/*
 * Decides whether an ETABS model can serve as a template by reading its file header and then the
 * plain-text companion file saved beside it. Inspect checks, in order, that the file exists, that
 * it reads, that it carries the ETABS signature, and that its major version is not newer than
 * CodeProfile.Current.EtabsMajor. If the companion is missing, the model is accepted without
 * counts. Otherwise Parse walks the companion's sections and counts rectangular concrete frame
 * sections, walls, slab kinds, load patterns, combinations and members into a Report. It then
 * writes a Headline and Notes, and Overrides appends the closing notes on both accepted paths.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace EtabsPlugin.App.Services
{
    /// <summary>
    /// نسخهٔ مناسبِ برنامه برای مدلی که کاربر خودش می‌سازد: شمارشِ مقاطع و مصالح و
    /// الگوهای بار از روی همان فایلِ ایتبس، نه چشم به دستِ نام‌های پیش‌فرض.
    ///
    /// توانایی نه با نام تعیین می‌شود نه با جایِ ردیف: در فایلِ واقعی الگوی «Dead»
    /// نقشِ زنده دارد و مقطعِ کم‌بود سرِ جایِ تیر جا خوش کرده بود.
    /// </summary>
    public static class TemplateInspector
    {
        /// <summary>
        /// Result of Inspect: a rejection leaves Usable false and Problem set, while Headline and
        /// Notes are filled only on the accepted paths.
        /// </summary>
        public class Report
        {
            public bool Usable;
            /// <summary>چرا به‌درد نمی‌خورد.</summary>
            public string Problem;
            /// <summary>خطِ وضعیت.</summary>
            public string Headline;
            /// <summary>
            /// Major version from the header, 0 when none is found; 0 never exceeds the installed
            /// version, so such a file is not rejected on version.
            /// </summary>
            public int Version;
            /// <summary>
            /// The counts below are set only by Parse and stay 0 when the companion file is absent;
            /// Columns, Beams and Untyped count only sections that pass the usable filter.
            /// </summary>
            public int Columns;
            public int Beams;
            public int Untyped;
            public int Walls;
            /// <summary>
            /// Distinct combination names, compared case-insensitively.
            /// </summary>
            public int Combos;
            /// <summary>
            /// Every LOADPATTERN line counts, duplicates included.
            /// </summary>
            public int Patterns;
            /// <summary>
            /// Line and area connectivities counted together.
            /// </summary>
            public int Members;
            public List<string> Notes = new List<string>();
        }

        /// <summary>
        /// Captures the text between a pair of double quotes; Q uses it to take the nth quoted
        /// field of a line.
        /// </summary>
        static readonly Regex Quoted = new Regex(@"""([^""]*)""");

        // ───────── فایلِ باز باید کافی باشد ─────────

        /// <summary>The start of the file, where the program name and version stand.</summary>
        internal static string Head(string edb)
        {
            // Only the first 64 bytes are read; the ASCII decode turns any non-ASCII byte into
            // '?'.
            var buffer = new byte[64];
            int real;
            // ReadWrite sharing lets the header be read while the model is still open for writing
            // elsewhere.
            using (var fs = new FileStream(edb, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                real = fs.Read(buffer, 0, buffer.Length);
            return Encoding.ASCII.GetString(buffer, 0, real);
        }

        /// <summary>The major version in a header, 0 when it holds none.</summary>
        internal static int HeaderVersion(string head)
        {
            // Two digits, a dot, one or two digits, with no digit or dot just before and no digit
            // just after: "ETABS 21.0.1" gives 21, while "9.5" or "121.0" gives no match.
            var version = Regex.Match(head, @"(?<![\d.])(\d{2})\.\d{1,2}(?![\d])");
            return version.Success ? int.Parse(version.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
        }

        /// <summary>
        /// Each failed check returns early with Problem set and Usable left false; later checks
        /// assume the earlier ones passed.
        /// </summary>
        public static Report Inspect(string edb)
        {
            var report = new Report();
            // A null path is treated as missing rather than throwing.
            if (!File.Exists(edb ?? ""))
            {
                report.Problem = "فایل پیدا نشد.";
                return report;
            }

            // از اوّلِ فایل می‌خوانیم.
            string head;
            try
            {
                head = Head(edb);
            }
            catch (Exception exc)
            {
                report.Problem = "فایل خوانده نشد: " + exc.Message;
                return report;
            }

            // A SAFE header gets its own wording in the problem text.
            if (!head.StartsWith("ETABS", StringComparison.OrdinalIgnoreCase))
            {
                report.Problem = "این فایل مدلِ ایتبس نیست"
                    + (head.StartsWith("SAFE", StringComparison.OrdinalIgnoreCase) ? " (فایلِ SAFE است)." : ".");
                return report;
            }

            report.Version = HeaderVersion(head);

            int installed = CodeProfile.Current.EtabsMajor;
            if (report.Version > installed)
            {
                report.Problem = "این فایل با ایتبس " + report.Version + " ذخیره شده و ایتبس " + installed
                    + " آن را باز نمی‌کند. قالب را در ایتبس " + installed + " (یا قدیمی‌تر) بسازید و ذخیره کنید.";
                return report;
            }

            // The companion shares the model's name with its extension replaced by ".$et".
            var companionPath = Path.ChangeExtension(edb, ".$et");
            // No section count is possible here, so the model is accepted on header alone;
            // Overrides still runs so the closing notes match the parsed path.
            if (!File.Exists(companionPath))
            {
                report.Usable = true;
                // The version number is left out of the headline when the header held none.
                report.Headline = "مدلِ ایتبس " + (report.Version > 0 ? report.Version.ToString(CultureInfo.InvariantCulture) : "") + " — قابل باز شدن";
                report.Notes.Add("⚠ فایلِ متنیِ همراهِ مدل (" + Path.GetFileName(companionPath) + ") کنارش نیست، پس مقطع‌ها اینجا شمرده نشد. وارسیِ کامل هنگامِ ساخت مدل انجام می‌شود؛ اگر مقطعِ مستطیلیِ بتنی نداشته باشد، همان‌جا گفته می‌شود.");
                Overrides(report);
                return report;
            }

            string[] lines;
            try
            {
                // Splitting on '\n' leaves any '\r' on each line; Parse trims it.
                using (var fs = new FileStream(companionPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new StreamReader(fs, Encoding.UTF8))
                    lines = reader.ReadToEnd().Split('\n');
            }
            catch (Exception exc)
            {
                report.Problem = "فایلِ متنیِ همراهِ مدل خوانده نشد: " + exc.Message;
                return report;
            }

            // Parse can still reject the model, setting Problem and leaving Usable false.
            Parse(lines, report);

            try
            {
                // A model written more than five minutes after its companion may have stale
                // counts, so the warning goes first among the notes; timestamp errors are ignored.
                if (File.GetLastWriteTime(edb) - File.GetLastWriteTime(companionPath) > TimeSpan.FromMinutes(5))
                    report.Notes.Insert(0, "⚠ فایلِ متنیِ همراه قدیمی‌تر از خودِ مدل است؛ شمارش‌ها ممکن است دقیق نباشد (در ایتبس یک بار Save کنید).");
            }
            catch { }
            return report;
        }

        /// <summary>
        /// Zero-based nth quoted value, or null when the line has fewer: for `MATERIAL "C30" TYPE
        /// "Concrete"`, index 0 gives C30 and index 1 gives Concrete.
        /// </summary>
        static string Q(string line, int index)
        {
            var all = Quoted.Matches(line);
            return index < all.Count ? all[index].Groups[1].Value : null;
        }

        /// <summary>
        /// The word boundary keeps MATERIAL from matching inside LONGBARMATERIAL and TYPE from
        /// matching inside SLABTYPE.
        /// </summary>
        static string After(string line, string key)
        {
            var m = Regex.Match(line, @"\b" + key + @"\s+""([^""]*)""");
            return m.Success ? m.Groups[1].Value : null;
        }

        /// <summary>
        /// Unquoted number after a keyword, with an optional exponent, parsed with the invariant
        /// culture; a run such as "1.2.3" fails TryParse and gives null.
        /// </summary>
        static double? Num(string line, string key)
        {
            var m = Regex.Match(line, @"\b" + key + @"\s+(-?[\d.]+(?:E[-+]?\d+)?)", RegexOptions.IgnoreCase);
            double v;
            return m.Success && double.TryParse(m.Groups[1].Value,
                NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : (double?)null;
        }

        // ───────── نوع شناسی ─────────

        static void Parse(string[] lines, Report r)
        {
            // Holds the current "$ " heading upper-cased; every data line is read only in light of
            // the section it falls in.
            string section = "";
            // Factors stay at 1 (N, mm) until a UNITS line is seen, and each conversion uses the
            // factors in effect when its line is read.
            double forceToN = 1, lenToMm = 1;
            var matType = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var matFc = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            var matFy = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            var frames = new Dictionary<string, Frame>(StringComparer.OrdinalIgnoreCase);
            // Case-sensitive, but every entry is lower-cased before it is added.
            var slabKinds = new HashSet<string>();
            var combos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int wallShells = 0, patterns = 0, members = 0, storiesN = 0;
            bool seismic = false, dead = false, live = false;

            foreach (var raw in lines)
            {
                var line = raw.TrimEnd('\r');

                // Only lines beginning with "$ " at the very start open a section.
                if (line.StartsWith("$ "))
                {
                    section = line.Substring(2).Trim().ToUpperInvariant();
                    continue;
                }
                var t = line.Trim();
                if (t.Length == 0)
                    continue;

                // The first quoted token is the force unit and the second the length unit; an
                // unknown or missing unit gives factor 1.
                if (section == "CONTROLS" && t.StartsWith("UNITS"))
                {
                    forceToN = ForceToN(Q(t, 0));
                    lenToMm = LengthToMm(Q(t, 1));
                    continue;
                }
                if (section == "STORIES - IN SEQUENCE FROM TOP" && t.StartsWith("STORY")) { storiesN++; continue; }

                if (section == "MATERIAL PROPERTIES" && t.StartsWith("MATERIAL"))
                {
                    var name = Q(t, 0);
                    var type = After(t, "TYPE");
                    if (type != null) matType[name] = type;
                    var fc = Num(t, "FC");
                    // Force over length squared gives N/mm², i.e. MPa: with KN and M, FC 30000
                    // becomes 30000 × 1000 / (1000 × 1000) = 30.
                    if (fc != null) matFc[name] = fc.Value * forceToN / (lenToMm * lenToMm);
                    var fy = Num(t, "FY");
                    if (fy != null) matFy[name] = fy.Value * forceToN / (lenToMm * lenToMm);
                    continue;
                }

                // فقط مقطعِ مستطیلیِ بتنی: برنامه به هیئتِ دیگر مولِّد ندارد.
                if (section == "FRAME SECTIONS" && t.StartsWith("FRAMESECTION"))
                {
                    // Only Concrete Rectangular sections are kept, with dimensions in mm; a
                    // missing D or B becomes 0 and is later filtered out.
                    if (string.Equals(After(t, "SHAPE"), "Concrete Rectangular", StringComparison.OrdinalIgnoreCase))
                        frames[Q(t, 0)] = new Frame { Name = Q(t, 0), Material = After(t, "MATERIAL") ?? "", D = (Num(t, "D") ?? 0) * lenToMm, B = (Num(t, "B") ?? 0) * lenToMm };
                    continue;
                }
                // Design type is attached only to sections already recorded from FRAME SECTIONS,
                // so that section must come first; sections with no CONCRETESECTION line keep Kind
                // "none".
                if (section == "CONCRETE SECTIONS" && t.StartsWith("CONCRETESECTION"))
                {
                    Frame f;
                    if (frames.TryGetValue(Q(t, 0), out f))
                    {
                        var type = After(t, "TYPE") ?? "";
                        f.Kind = type.Equals("Column", StringComparison.OrdinalIgnoreCase) ? "column"
                               : type.Equals("Beam", StringComparison.OrdinalIgnoreCase) ? "beam" : "none";
                        f.LongBar = After(t, "LONGBARMATERIAL");
                    }
                    continue;
                }
                if (section == "WALL PROPERTIES" && t.StartsWith("SHELLPROP") && t.Contains("WALLTHICKNESS")) { wallShells++; continue; }
                if (section == "SLAB PROPERTIES" && t.StartsWith("SHELLPROP") && t.Contains("SLABTYPE"))
                {
                    // Membrane slabs are skipped; SLABTYPE values such as Slab, Waffle or Ribbed
                    // are stored lower-cased for the checks below.
                    if (!string.Equals(After(t, "MODELINGTYPE"), "Membrane", StringComparison.OrdinalIgnoreCase))
                        slabKinds.Add((After(t, "SLABTYPE") ?? "").ToLowerInvariant());
                    continue;
                }
                if (section == "DECK PROPERTIES" && t.StartsWith("SHELLPROP") && t.Contains("DECKTYPE")) { slabKinds.Add("deck"); continue; }

                // The role comes from TYPE, not the name: dead needs a positive SELFWEIGHT, live
                // is any type containing "live" but not "roof", and seismic is any type starting
                // with "seismic".
                if (section == "LOAD PATTERNS" && t.StartsWith("LOADPATTERN"))
                {
                    patterns++;
                    var type = (After(t, "TYPE") ?? "").ToLowerInvariant();
                    if (type.StartsWith("seismic")) seismic = true;
                    if (type == "dead" && (Num(t, "SELFWEIGHT") ?? 0) > 0) dead = true;
                    if (type.Contains("live") && !(type.Contains("roof"))) live = true;
                    continue;
                }
                if (section == "LOAD COMBINATIONS" && t.StartsWith("COMBO"))
                { combos.Add(Q(t, 0) ?? ""); continue; }

                if (section == "LINE CONNECTIVITIES" && t.StartsWith("LINE")) { members++; continue; }
                if (section == "AREA CONNECTIVITIES" && t.StartsWith("AREA")) { members++; continue; }
            }

            // A section qualifies when both dimensions exceed 10 mm and its material is either
            // untyped or Concrete: 500×300 in a Concrete material passes, while a Steel material
            // or a 5 mm side fails.
            var usable = frames.Values.Where(f =>
                f.D > 10 && f.B > 10 &&
                (!matType.ContainsKey(f.Material) || matType[f.Material].Equals("Concrete", StringComparison.OrdinalIgnoreCase))).ToList();

            r.Columns = usable.Count(f => f.Kind == "column");
            r.Beams = usable.Count(f => f.Kind == "beam");
            r.Untyped = usable.Count(f => f.Kind == "none");
            r.Walls = wallShells;
            r.Combos = combos.Count;
            r.Patterns = patterns;
            r.Members = members;

            // The counts are already stored, but a rejected model gets no Headline, Notes or
            // Overrides.
            if (usable.Count == 0)
            {
                r.Problem = "این فایل قابلِ استفاده نیست، چون هیچ مقطعِ مستطیلیِ بتنی (ستون یا تیر) ندارد. "
                          + "برنامه مقطعِ خیالی نمی‌سازد؛ مقطع‌های ستون و تیر را در ایتبس تعریف کنید "
                          + "(Define ← Section Properties ← Frame Sections).";
                return;
            }

            r.Usable = true;

            // ───── گزارش چیزهایی که در این فایل هست و همچنان به کار می‌رود ─────

            var parts = new List<string>();
            if (r.Columns > 0) parts.Add(Num(r.Columns) + " مقطع ستون");
            if (r.Beams > 0) parts.Add(Num(r.Beams) + " تیر");
            if (r.Untyped > 0) parts.Add(Num(r.Untyped) + " مقطع بی‌نوع");
            // The most frequent concrete materials among usable sections, named as in the file.
            var concreteGrades = Grades(usable.Select(f => f.Material), matFc, "بتن ");
            if (concreteGrades != null) parts.Add(concreteGrades);
            // Sections with no LONGBARMATERIAL are left out of the bar grades.
            var barGrades = Grades(usable.Where(f => f.LongBar != null).Select(f => f.LongBar), matFy, "آرماتور ");
            if (barGrades != null) parts.Add(barGrades);
            r.Headline = string.Join("، ", parts);

            // Only one of these warnings is added; in the single-type cases the wording also says
            // whether untyped sections remain to stand in.
            if (r.Columns == 0 && r.Beams == 0)
                r.Notes.Add("⚠ مقطع‌ها نوعِ ستون یا تیر ندارند (Design Type)؛ برنامه هر کدام را از روی ابعاد برای ستون و تیر به کار می‌برد.");
            else if (r.Columns == 0)
                r.Notes.Add("⚠ هیچ مقطعی نوعِ «ستون» ندارد؛ ستون‌ها از مقطع‌های بی‌نوع انتخاب می‌شوند" + (r.Untyped == 0 ? " — و چون مقطعِ بی‌نوع هم نیست، ستون ساخته نمی‌شود." : "."));
            else if (r.Beams == 0)
                r.Notes.Add("⚠ هیچ مقطعی نوعِ «تیر» ندارد؛ تیرها از مقطع‌های بی‌نوع انتخاب می‌شوند" + (r.Untyped == 0 ? " — و چون مقطعِ بی‌نوع هم نیست، تیر ساخته نمی‌شود." : "."));

            if (wallShells == 0)
                r.Notes.Add("⚠ مقطعِ دیوار ندارد؛ اگر نقشه دیوارِ برشی دارد، دیوارها ساخته نمی‌شوند.");

            var systems = new List<string>();
            if (slabKinds.Contains("slab")) systems.Add("دال");
            if (slabKinds.Contains("waffle")) systems.Add("وافل");
            // Deck and ribbed both count as the same system, so at most three systems can be
            // listed.
            if (slabKinds.Contains("deck") || slabKinds.Contains("ribbed")) systems.Add("تیرچه");
            if (systems.Count == 0)
                r.Notes.Add("⚠ مقطعِ سقف ندارد؛ سقف‌ها ساخته نمی‌شوند.");
            else if (systems.Count < 3)
                r.Notes.Add("⚠ سقف فقط از نوعِ " + string.Join(" و ", systems) + " دارد؛ اگر سیستمِ سقفِ نقشه چیز دیگری است، آن سقف‌ها ساخته نمی‌شوند.");
            else
                r.Notes.Add("✓ سقف: " + string.Join("، ", systems) + (wallShells > 0 ? "؛ " + Num(wallShells) + " مقطعِ دیوار" : ""));

            // Counts existing stories only to decide whether this note applies.
            if (storiesN > 0 || members > 0)
                r.Notes.Add("✓ طبقه‌ها و اعضای فعلیِ فایل" + (members > 0 ? " (" + Num(members) + " عضو)" : "") + " فقط در کپی پاک و از روی نقشه دوباره ساخته می‌شوند؛ فایلِ شما دست نمی‌خورد.");
            // When roles are missing, only the first of dead, live and seismic is named.
            if (!dead || !live || !seismic)
                r.Notes.Add("✓ " + Num(patterns) + " الگوی بار؛ نقشِ هر الگو از محتوایش شناخته می‌شود و الگوی کم‌بود"
                    + (!dead ? " (مرده با وزنِ خود)" : !live ? " (زنده)" : " (زلزله)") + " خودکار ساخته می‌شود.");
            else
                r.Notes.Add("✓ " + Num(patterns) + " الگوی بار؛ نقشِ هر الگو از محتوایش شناخته می‌شود (نه از نامش).");

            r.Notes.Add("✓ مقطعِ تازه‌ای که در ارتقا لازم شود با نام‌گذاریِ برنامه (مثلاً C55X50-16T20) و با مصالحِ همین قالب ساخته می‌شود.");

            Overrides(r);
        }

        /// <summary>
        /// Appends two fixed notes; with Combos at 0, as when no companion was read, the wording
        /// speaks of combinations in general.
        /// </summary>
        static void Overrides(Report r)
        {
            r.Notes.Add("✓ " + (r.Combos > 0 ? Num(r.Combos) + " ترکیبِ بار" : "ترکیب‌های بار") +
                "، ضریبِ زلزله، طیف، منبعِ جرم، P-Delta و تنظیم‌های طراحیِ همین فایل بی‌تغییر به کار می‌رود؛ درستیِ آن‌ها با شماست. نامِ الگوها و ترکیب‌ها را مثلِ قالبِ برنامه نگه دارید.");
            r.Notes.Add("↻ کنترل‌های بعد از ساخت (دورهٔ تناوب، همپایه‌سازی، دریفت…) مثلِ همیشه در صورتِ لزوم ضریبِ زلزله را اصلاح می‌کنند.");
        }

        /// <summary>یک یا دو مصالحِ پرکاربرد، با نامِ خودِ کاربر.</summary>
        static string Grades(IEnumerable<string> names, Dictionary<string, double> strength, string prefix)
        {
            // Blank names are dropped, the rest grouped case-insensitively, and the two most
            // frequent kept; the ordering is stable, so ties keep their first-seen order.
            var top = names.Where(n => !string.IsNullOrWhiteSpace(n))
                           .GroupBy(n => n, StringComparer.OrdinalIgnoreCase)
                           .OrderByDescending(g => g.Count())
                           .Select(g => g.Key)
                           .Take(2)
                           .ToList();
            if (top.Count == 0) return null;
            return prefix + string.Join(" و ", top.Select(n =>
            {
                // Strength is shown only when known, positive, and the name has no run of two or
                // three digits: "C30" stays bare, while an untagged name with fc 27.6 becomes
                // "Name (28 MPa)".
                double s;
                // اگر درجه در نام نیست، مقاومت کنارِ نام نوشته می‌شود.
                return Ui(strength.TryGetValue(n, out s) && s > 0 && !Regex.IsMatch(n, @"\d{2,3}") ? n + " (" + Math.Round(s).ToString(CultureInfo.InvariantCulture) + " MPa)" : n);
            }));
        }

        /// <summary>
        /// Left-to-right marks keep Latin names in their order inside right-to-left text.
        /// </summary>
        static string Ui(string latin) { return "\u200E" + latin + "\u200E"; }
        static string Num(int n) { return ChainRunner.Num(n); }

        // ───────── واحد ─────────

        static double ForceToN(string unit)
        {
            // Factor to newtons; KGF gives 9.80665, and any unlisted unit falls back to 1.
            switch ((unit ?? "").ToUpperInvariant())
            {
                case "KN": return 1e3;
                case "KGF": return 9.80665;
                case "TONF": return 9.80665e3;
                case "LB": return 4.4482216;
                case "KIP": return 4448.2216;
                default: return 1; // N
            }
        }

        /// <summary>
        /// Factor to millimetres; CM gives 10, and any unlisted unit falls back to 1.
        /// </summary>
        static double LengthToMm(string unit)
        {
            switch ((unit ?? "").ToUpperInvariant())
            {
                case "CM": return 10;
                case "M": return 1000;
                case "IN": return 25.4;
                case "FT": return 304.8;
                default: return 1; // mm
            }
        }

        /// <summary>
        /// Working record for one rectangular concrete section, with dimensions in mm, that Parse
        /// builds up across two sections of the companion file.
        /// </summary>
        class Frame
        {
            public string Name;
            public string Material;
            public double D;
            public double B;
            public string Kind = "none";
            /// <summary>
            /// Null unless a CONCRETESECTION line names a longitudinal bar material.
            /// </summary>
            public string LongBar;
        }
    }
}
