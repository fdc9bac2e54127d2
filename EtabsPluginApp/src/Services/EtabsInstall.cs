using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using EtabsPlugin.App.Services;

namespace ETABS.Core.Services
{
    /// <summary>
    /// ایتبسِ نصب‌شده: مسیری که در تنظیمات آمده، وگرنه پوشه‌های معمولِ نصبِ ایتبس.
    /// </summary>
    public static class CsiInstall
    {
        public class Install
        {
            /// <summary>مسیرِ ETABS.exe؛ null یعنی پیدا نشد.</summary>
            public string Path;
        }

        public static Install ResolveEtabs()
        {
            var set = AppSettings.Load().EtabsPath;
            if (!string.IsNullOrWhiteSpace(set) && File.Exists(set))
                return new Install { Path = set };
            // The newest "ETABS NN" folder that holds ETABS.exe wins.
            foreach (var root in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
            {
                var csi = Path.Combine(Environment.GetFolderPath(root), "Computers and Structures");
                if (!Directory.Exists(csi)) continue;
                var exe = Directory.GetDirectories(csi, "ETABS*")
                    .Select(d => Path.Combine(d, "ETABS.exe"))
                    .Where(File.Exists)
                    .OrderByDescending(MajorOf)
                    .FirstOrDefault();
                if (exe != null) return new Install { Path = exe };
            }
            return new Install();
        }

        /// <summary>
        /// The major version of an ETABS.exe: from its folder name ("ETABS 21"), else from the
        /// file's version information. 0 when neither tells.
        /// </summary>
        internal static int MajorOf(string exe)
        {
            if (string.IsNullOrWhiteSpace(exe)) return 0;
            var m = Regex.Match(Path.GetFileName(Path.GetDirectoryName(exe)) ?? "", @"ETABS\s*(\d+)", RegexOptions.IgnoreCase);
            if (m.Success) return int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            try { return File.Exists(exe) ? FileVersionInfo.GetVersionInfo(exe).FileMajorPart : 0; }
            catch { return 0; }
        }
    }

    public static class EtabsPath
    {
        public static string Resolve() { return CsiInstall.ResolveEtabs().Path; }
    }

    public static class EtabsErrorText
    {
        /// <summary>
        /// The sentence for a model saved by a newer ETABS than the one at etabsPath, else null.
        /// The version is read from the header as TemplateInspector reads it.
        /// </summary>
        public static string NewerModel(string edb, string etabsPath)
        {
            int installed = CsiInstall.MajorOf(etabsPath);
            int version;
            try { version = TemplateInspector.HeaderVersion(TemplateInspector.Head(edb)); }
            catch { return null; }
            if (installed == 0 || version <= installed) return null;
            return "این مدل با ایتبس " + version + " ذخیره شده و ایتبسِ نصب‌شده روی این دستگاه (" + installed
                + ") فایلِ نسخهٔ تازه‌تر را باز نمی‌کند. مدل را در ایتبس " + installed + " (یا قدیمی‌تر) بسازید و ذخیره کنید، یا ایتبس را به‌روز کنید.";
        }
    }
}
