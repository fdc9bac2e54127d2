/*
 * Checks a drawing before a model is built from it. A DWG is first turned into a temporary DXF by
 * running the AutoCAD console with a generated script. The DXF's ENTITIES section is then counted
 * per layer and compared with the S- layers of the layer template. Run returns either a single ✖
 * line when the drawing cannot be used, or a summary line followed by ⚠ findings. Pairs feeds both
 * Entities and Layers by reading the file as alternating code and value lines.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace EtabsPlugin.App.Services
{
    /// <summary>
    /// وارسیِ نقشه پیش از ساخت مدل: لایه‌ها و اعضای DXF در برابرِ لایه‌های S- قالب.
    /// سطرِ نخست خلاصه است (با ✖ اگر نقشه به کار نمی‌آید) و بقیه یافته‌های ⚠.
    /// DWG را کنسولِ اتوکد (accoreconsole، مسیرش در تنظیمات) به یک کپیِ DXF برمی‌گرداند.
    /// </summary>
    public static class DrawingCheckRunner
    {
        /// <summary>
        /// Task.Run keeps the file reading and the console wait, which can last two minutes, off
        /// the caller's thread.
        /// </summary>
        public static Task<string[]> RunAsync(string file) => Task.Run(() => Run(file));

        static string[] Run(string file)
        {
            string dxf = file;
            if (file.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase))
            {
                // DxfCopy sets why only when it returns null, and the ✖ line reports that reason.
                dxf = DxfCopy(file, out string why);
                if (dxf == null) return new[] { "✖ نقشه خوانده نشد: " + why };
            }
            Dictionary<string, int> drawing;
            try { drawing = Entities(dxf); }
            catch (Exception e) { return new[] { "✖ نقشه خوانده نشد: " + e.Message }; }

            // The prefix test ignores case, so a layer named "s-col" also counts as an S- layer.
            var used = drawing.Where(kv => kv.Key.StartsWith("S-", StringComparison.OrdinalIgnoreCase)).ToList();
            if (used.Count == 0)
                return new[] { "✖ روی هیچ لایهٔ S- چیزی کشیده نشده است؛ ستون‌ها، دیوارها، تیرها و سقف را روی لایه‌های S- قالب بکشید (راهنمای لایه‌ها)." };

            // For example, 12 members on S-COL and 8 on S-BEAM give a summary of 20 members on 2
            // layers.
            var lines = new List<string> { "نقشه خوانده شد: " + ChainRunner.Num(used.Sum(kv => kv.Value)) + " عضو روی " + ChainRunner.Num(used.Count) + " لایهٔ S-" };
            // The template's S- layers; without the shipped template nothing is compared.
            List<string> template;
            try { template = Layers(AppPaths.LayerTemplate).Where(l => l.StartsWith("S-", StringComparison.OrdinalIgnoreCase)).ToList(); }
            catch (Exception e) { AppLog.Write("layer template: " + e.Message); template = new List<string>(); }
            // ContainsKey uses the drawing dictionary's case-insensitive comparer, so a difference
            // in case alone is not reported.
            foreach (var t in template)
                if (!drawing.ContainsKey(t))
                    lines.Add("⚠ روی لایهٔ «" + t + "» چیزی کشیده نشده است؛ اعضای این لایه در مدل ساخته نمی‌شوند.");
            // Extra layers are reported only against a non-empty template; without it, every drawn
            // layer would be flagged.
            if (template.Count > 0)
                foreach (var kv in used)
                    if (!template.Contains(kv.Key, StringComparer.OrdinalIgnoreCase))
                        lines.Add("⚠ لایهٔ «" + kv.Key + "» در قالب لایه‌ها نیست و " + ChainRunner.Num(kv.Value) + " عضوِ آن خوانده نمی‌شود.");
            return lines.ToArray();
        }

        /// <summary>جفت‌های «کد/مقدار» یک DXF متنی؛ اگر متن DXF نباشد خطا می‌دهد.</summary>
        static IEnumerable<KeyValuePair<int, string>> Pairs(string dxf)
        {
            var all = File.ReadAllLines(dxf);
            // Lines are taken two at a time, a code line and then its value line; an odd trailing
            // line is skipped. The thrown error gives the 1-based line of the bad code.
            for (int i = 0; i + 1 < all.Length; i += 2)
            {
                if (!int.TryParse(all[i].Trim(), out int code))
                    throw new InvalidDataException("این فایل DXF متنی نیست (سطر " + (i + 1) + ").");
                yield return new KeyValuePair<int, string>(code, all[i + 1].Trim());
            }
        }

        /// <summary>شمارِ اعضای بخشِ ENTITIES در هر لایه.</summary>
        static Dictionary<string, int> Entities(string dxf)
        {
            // section is the name of the current section, and entity is the type of an entity
            // whose layer is still unread. Each entity is counted once, at its first group 8.
            var count = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            string section = null, entity = null;
            bool readSection = false, any = false;
            foreach (var p in Pairs(dxf))
            {
                any = true;
                if (p.Key == 0)
                {
                    // After a 0/SECTION pair, the next group 2 value is taken as the section's
                    // name.
                    readSection = p.Value == "SECTION";
                    if (p.Value == "ENDSEC") section = null;
                    // Vertices and sequence ends belong to their polyline, not members of their own.
                    entity = section == "ENTITIES" && p.Value != "VERTEX" && p.Value != "SEQEND" ? p.Value : null;
                }
                else if (p.Key == 2 && readSection) { section = p.Value; readSection = false; }
                else if (p.Key == 8 && entity != null)
                {
                    // entity is cleared here, so any further group 8 codes before the next 0 do
                    // not add to the count again.
                    count[p.Value] = count.TryGetValue(p.Value, out int n) ? n + 1 : 1;
                    entity = null;
                }
            }
            // A file with fewer than two lines gives no pairs, and it is rejected as not DXF
            // rather than read as an empty drawing.
            if (!any) throw new InvalidDataException("این فایل DXF متنی نیست.");
            return count;
        }

        /// <summary>نام‌های جدولِ لایه‌ها (TABLES/LAYER).</summary>
        static List<string> Layers(string dxf)
        {
            var names = new List<string>();
            bool layer = false;
            foreach (var p in Pairs(dxf))
            {
                // Only the first group 2 after each 0/LAYER record is kept as that layer's name.
                if (p.Key == 0) layer = p.Value == "LAYER";
                else if (p.Key == 2 && layer) { names.Add(p.Value); layer = false; }
            }
            return names;
        }

        /// <summary>
        /// کنسولِ اتوکد نقشه را باز می‌کند و با DXFOUT یک کپیِ DXF در پوشهٔ موقت می‌نویسد.
        /// </summary>
        static string DxfCopy(string dwg, out string why)
        {
            string exe = AcadConsole();
            if (exe == null)
            {
                why = "اتوکد (accoreconsole.exe) روی این دستگاه پیدا نشد؛ نقشه را در اتوکد با قالب DXF ذخیره کنید و همان را بدهید.";
                return null;
            }
            // A new GUID folder for each call keeps separate checks from overwriting each other's
            // script or DXF.
            string dir = Path.Combine(Path.GetTempPath(), "etabsplugin-dwg-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string dxf = Path.Combine(dir, Path.GetFileNameWithoutExtension(dwg) + ".dxf");
            string script = Path.Combine(dir, "dxfout.scr");
            // FILEDIA 0 makes DXFOUT read its path from the script instead of opening a dialog.
            // The final Y answers QUIT so that the console exits.
            File.WriteAllText(script, "FILEDIA\n0\n_.DXFOUT\n\"" + dxf + "\"\n16\n_.QUIT\nY\n");
            try
            {
                // On timeout the process is killed and the outcome is judged, as usual, by whether
                // the DXF exists.
                using (var p = Process.Start(new ProcessStartInfo(exe, "/i \"" + dwg + "\" /s \"" + script + "\"") { UseShellExecute = false, CreateNoWindow = true }))
                    if (!p.WaitForExit(120000)) { try { p.Kill(); } catch { } }
            }
            catch (Exception e) { why = "اتوکد اجرا نشد: " + e.Message; return null; }
            // The exit code is not read; only the presence of the written DXF decides success.
            why = File.Exists(dxf) ? null : "اتوکد این فایل را باز نکرد یا کپیِ DXF آن را نساخت.";
            return why == null ? dxf : null;
        }

        /// <summary>مسیرِ کنسولِ اتوکد: از تنظیمات، وگرنه تازه‌ترین نسخهٔ نصب‌شده.</summary>
        static string AcadConsole()
        {
            var set = AppSettings.Load().AcadConsolePath;
            // A configured path is used alone, so a wrong path means no console, and no search is
            // made.
            if (!string.IsNullOrWhiteSpace(set)) return File.Exists(set) ? set : null;
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Autodesk");
            if (!Directory.Exists(root)) return null;
            // Folder names are sorted in descending order, and the first one that holds
            // accoreconsole.exe is used.
            return Directory.GetDirectories(root, "AutoCAD*").OrderByDescending(d => d)
                .Select(d => Path.Combine(d, "accoreconsole.exe")).FirstOrDefault(File.Exists);
        }
    }
}
