using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace EtabsPlugin.App.Services
{
    /// <summary>یک پرسشِ بسته: کلید، برچسب، پیش‌فرض و (اگر باشد) گزینه‌ها.</summary>
    public class PackField
    {
        public string Key { get; set; }
        public string Label { get; set; }
        public object Default { get; set; }
        public string[] Options { get; set; }
    }

    /// <summary>بستهٔ تنظیمِ یک گامِ زنجیره.</summary>
    public class Pack
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public List<PackField> Fields { get; set; } = new List<PackField>();
    }

    /// <summary>
    /// بسته‌های تنظیم از Data/packs.json کنارِ برنامه؛ پاسخ‌های پروژه روی پیش‌فرض‌ها می‌نشیند.
    /// </summary>
    public class Settings
    {
        public List<Pack> Packs { get; private set; } = new List<Pack>();

        public static string DefaultFile => Path.Combine(AppPaths.InstallDir, "Data", "packs.json");

        public static Settings Load(string file = null)
        {
            var s = new Settings();
            try { s.Packs = JsonConvert.DeserializeObject<List<Pack>>(File.ReadAllText(file ?? DefaultFile, Encoding.UTF8)) ?? s.Packs; }
            catch (System.Exception e) { AppLog.Write("packs: " + e.Message); }
            return s;
        }

        public Pack Pack(string id) => Packs.FirstOrDefault(p => p.Id == id);

        /// <summary>پیش‌فرض‌های بسته، با پاسخ‌های پروژه (اگر باشد) به جایشان.</summary>
        public IDictionary<string, object> ValuesFor(Pack pack, ProjectState project)
        {
            var values = pack.Fields.ToDictionary(f => f.Key, f => f.Default);
            if (project != null && project.Answers.TryGetValue(pack.Id, out var answers))
                foreach (var kv in answers) values[kv.Key] = kv.Value;
            return values;
        }
    }
}
