using System;
using System.IO;
using System.Windows;
using EtabsPlugin.App.Services;

namespace EtabsPlugin.App.Views
{
    /// <summary>فایل‌های نمونهٔ همراهِ برنامه، کپی‌شده به جایی که کاربر می‌گوید.</summary>
    public static class SampleDownloads
    {
        public const string VersionNote = "مدلِ نمونه و قالبِ ایتبس با ایتبس ۲۱ ذخیره شده‌اند و در ایتبس ۲۱ یا تازه‌تر باز می‌شوند؛ نقشهٔ نمونه و قالبِ لایه‌ها DXF هستند و در هر نسخهٔ اتوکد باز می‌شوند.";

        static string SampleEdb => Path.Combine(AppPaths.Samples, "etabsplugin-sample-model.EDB");

        public static void Drawing(Window owner) => SaveCopy(owner, AppPaths.SampleDrawing, Path.GetFileName(AppPaths.SampleDrawing), "نقشهٔ اتوکد (*.dxf)|*.dxf");

        public static void SampleModel(Window owner) => SaveCopy(owner, SampleEdb, Path.GetFileName(SampleEdb), "مدل ایتبس (*.EDB)|*.EDB");

        /// <summary>قالبِ ایتبس: مقطع‌ها، مصالح و بارهای مدلِ نمونه، با نامِ قالب.</summary>
        public static void Template(Window owner) => SaveCopy(owner, SampleEdb, "etabsplugin-template.EDB", "مدل ایتبس (*.EDB)|*.EDB");

        /// <summary>کپی با پنجرهٔ ذخیره؛ فایلِ متنیِ همراهِ مدل (.$et) با همان نام کنارش می‌رود.</summary>
        static void SaveCopy(Window owner, string source, string name, string filter)
        {
            if (!File.Exists(source)) { Ui.Say(owner, "فایلِ نمونه در پوشهٔ برنامه پیدا نشد."); return; }
            var dlg = new Microsoft.Win32.SaveFileDialog { FileName = name, Filter = filter };
            if (dlg.ShowDialog(owner) != true) return;
            try
            {
                File.Copy(source, dlg.FileName, true);
                var et = Path.ChangeExtension(source, ".$et");
                if (File.Exists(et)) File.Copy(et, Path.ChangeExtension(dlg.FileName, ".$et"), true);
                Ui.Reveal(dlg.FileName);
            }
            catch (Exception e) { Ui.Say(owner, "ذخیره نشد: " + e.Message); }
        }
    }

    /// <summary>باز کردنِ فایلِ پروژه (.ePP) با پنجرهٔ انتخاب.</summary>
    public static class ProjectFileUi
    {
        public static void Pick(ShellWindow shell)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "پروژهٔ etabsplugin (*.epp)|*.epp", Title = "باز کردن فایل پروژه" };
            if (dlg.ShowDialog(shell) == true) shell.OpenProjectFile(dlg.FileName);
        }
    }
}
