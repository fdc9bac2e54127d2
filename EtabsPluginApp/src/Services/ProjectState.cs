using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace EtabsPlugin.App.Services
{
    /// <summary>
    /// زنجیرهٔ کارِ هر پروژه: ساخت مدل ← کنترل‌ها ← بهینه‌سازی. هر گام بستهٔ تنظیمِ خودش را دارد.
    /// </summary>
    public class ChainStep
    {
        public int Index;
        public string Title;
        public string Short;
        public string PackId;

        public static readonly ChainStep[] All =
        {
            new ChainStep { Index = 0, Title = "ساخت مدل ایتبس از نقشه", Short = "ساخت مدل", PackId = "model" },
            new ChainStep { Index = 1, Title = "کنترل‌های آیین‌نامه‌ای", Short = "کنترل‌ها", PackId = "controls" },
            new ChainStep { Index = 2, Title = "بهینه‌سازی سازه (دلتا)", Short = "بهینه‌سازی", PackId = "optimize" },
        };
    }

    /// <summary>گامی از زنجیره که انجام شده است.</summary>
    public class DoneStep
    {
        public int Index { get; set; }
        public DateTime At { get; set; }
    }

    /// <summary>
    /// پروژه: یک فایلِ JSON با پسوند .epp زیر پوشهٔ داده (projects)؛ از هر جای دیگر هم باز می‌شود
    /// و همان‌جا ذخیره می‌شود.
    /// </summary>
    public class ProjectState
    {
        public string Name { get; set; }
        public string Drawing { get; set; }
        public bool IsSample { get; set; }
        /// <summary>پروژهٔ یک مدلِ آمادهٔ کاربر (بدون نقشه)؛ گامِ ساخت مدل ندارد.</summary>
        public bool IsSingle { get; set; }
        public string OwnModel { get; set; }
        public string SiteId { get; set; }
        public List<DoneStep> Done { get; set; } = new List<DoneStep>();
        /// <summary>پاسخ‌های کاربر به هر بسته: شناسهٔ بسته ← کلید ← مقدار.</summary>
        public Dictionary<string, Dictionary<string, object>> Answers { get; set; } = new Dictionary<string, Dictionary<string, object>>();

        [JsonIgnore]
        public string FilePath { get; private set; }

        static string Folder => Path.Combine(AppPaths.Data, "projects");

        /// <summary>نخستین گامِ انجام‌نشده؛ برابرِ طولِ زنجیره وقتی همه انجام شده‌اند.</summary>
        [JsonIgnore]
        public int NextIndex
        {
            get
            {
                int i = IsSingle ? 1 : 0;
                while (i < ChainStep.All.Length && Done.Any(d => d.Index == i)) i++;
                return i;
            }
        }

        public static ProjectState Create(string name, string drawing, bool sample)
        {
            var p = new ProjectState { Name = name, Drawing = drawing, IsSample = sample };
            foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            p.FilePath = Path.Combine(Folder, name + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".epp");
            p.Save();
            return p;
        }

        /// <summary>پروژهٔ تک‌مدلیِ همین مدل: آخرین پروژهٔ ذخیره‌شدهٔ آن، وگرنه تازه.</summary>
        public static ProjectState ForModel(string edb)
        {
            var p = Saved().FirstOrDefault(s => s.IsSingle && string.Equals(s.OwnModel, edb, StringComparison.OrdinalIgnoreCase));
            if (p != null) return p;
            p = Create(Path.GetFileNameWithoutExtension(edb), null, false);
            p.IsSingle = true;
            p.OwnModel = edb;
            p.Save();
            return p;
        }

        public static ProjectState Open(string path)
        {
            var p = JsonConvert.DeserializeObject<ProjectState>(File.ReadAllText(path, Encoding.UTF8));
            if (p == null) throw new InvalidDataException("فایل پروژه خالی است.");
            p.FilePath = Path.GetFullPath(path);
            return p;
        }

        /// <summary>تازه‌ترین پروژهٔ ذخیره‌شده که زنجیره‌اش تمام نشده است.</summary>
        public static ProjectState LatestUnfinished() => Saved().FirstOrDefault(p => p.NextIndex < ChainStep.All.Length);

        /// <summary>پروژه‌های پوشهٔ داده، تازه‌ترین اول؛ فایلِ خراب کنار گذاشته می‌شود.</summary>
        static IEnumerable<ProjectState> Saved()
        {
            if (!Directory.Exists(Folder)) yield break;
            foreach (var f in new DirectoryInfo(Folder).GetFiles("*.epp").OrderByDescending(f => f.LastWriteTimeUtc))
            {
                ProjectState p = null;
                try { p = Open(f.FullName); }
                catch (Exception e) { AppLog.Write("project " + f.Name + ": " + e.Message); }
                if (p != null) yield return p;
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(this, Formatting.Indented), new UTF8Encoding(false));
        }

        /// <summary>شناسهٔ ثابتِ پروژه (برای سرور)؛ نخستین بار ساخته و ذخیره می‌شود.</summary>
        public string EnsureSiteId()
        {
            if (string.IsNullOrWhiteSpace(SiteId))
            {
                SiteId = Guid.NewGuid().ToString("N").Substring(0, 12);
                Save();
            }
            return SiteId;
        }

        public void MarkDone(int index)
        {
            if (!Done.Any(d => d.Index == index)) Done.Add(new DoneStep { Index = index, At = DateTime.Now });
            Save();
        }
    }
}
