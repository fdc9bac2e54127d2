using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EtabsPlugin.App.Services;

namespace EtabsPlugin.App.Views
{
    /// <summary>
    /// پنجرهٔ اصلی: نوارِ بالا (نام برنامه و دکمهٔ آیین‌نامه و زبان) و صفحهٔ جاری زیرِ آن.
    /// </summary>
    public class ShellWindow : Window
    {
        private readonly ContentControl _page = new ContentControl();
        private readonly Button _code;
        private AppSettings _app = AppSettings.Load();

        /// <summary>پروژهٔ جاری (یا هیچ).</summary>
        public ProjectState Project { get; set; }
        /// <summary>بسته‌های تنظیمِ گام‌های زنجیره.</summary>
        public Settings Settings { get; } = Settings.Load();
        /// <summary>در میانهٔ اجرا بستنِ پنجره و رفتن از صفحه پذیرفته نمی‌شود.</summary>
        public bool Running { get; set; }

        /// <summary>آخرین مدلِ انتخاب‌شدهٔ کاربر؛ در فایلِ تنظیمات می‌ماند.</summary>
        public string LastOwnModel
        {
            get => _app.LastOwnModel;
            set
            {
                _app.LastOwnModel = value;
                try { _app.Save(); } catch (Exception e) { AppLog.Write("settings: " + e.Message); }
            }
        }

        public ShellWindow()
        {
            Title = "etabsplugin";
            Width = 1040; Height = 760; MinWidth = 760; MinHeight = 520;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = new FontFamily("Tahoma");
            Background = Theme.B(Theme.Bg);

            var bar = new DockPanel { Background = Theme.B(Theme.Win), LastChildFill = false };
            var title = new TextBlock { Text = "etabsplugin  " + AppServices.Version, FontWeight = FontWeights.Bold, FontSize = 15, Foreground = Theme.B(Theme.Pri), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(18, 10, 18, 10) };
            DockPanel.SetDock(title, Dock.Left);
            bar.Children.Add(title);
            _code = Ui.Outline(CodeTitle(CodeProfile.Current.IsCanada), () => _code.ContextMenu.IsOpen = true);
            _code.Margin = new Thickness(12, 8, 12, 8);
            _code.ContextMenu = new ContextMenu { PlacementTarget = _code };
            foreach (var canada in new[] { false, true })
            {
                var item = new MenuItem { Header = CodeTitle(canada) };
                item.Click += (_, __) => SwitchCode(canada);
                _code.ContextMenu.Items.Add(item);
            }
            DockPanel.SetDock(_code, Dock.Right);
            bar.Children.Add(_code);

            var root = new DockPanel();
            var top = new Border { BorderBrush = Theme.B(Theme.Line), BorderThickness = new Thickness(0, 0, 0, 1), Child = bar };
            DockPanel.SetDock(top, Dock.Top);
            root.Children.Add(top);
            root.Children.Add(_page);
            Content = root;

            Closing += (_, e) =>
            {
                if (!Running) return;
                e.Cancel = true;
                Ui.Say(this, "اجرا هنوز تمام نشده است؛ صبر کنید یا آن را متوقف کنید و بعد پنجره را ببندید.");
            };
            ShowDrawing();
        }

        static string CodeTitle(bool canada) => canada ? "English · Canada" : "فارسی · ایران";

        /// <summary>آیین‌نامه و زبان عوض می‌شود؛ پوشهٔ داده، تنظیمات و پروژه‌ها هم با آن.</summary>
        private void SwitchCode(bool canada)
        {
            if (!Show(null) || CodeProfile.Current.IsCanada == canada) return;
            CodeProfile.Current = new CodeProfile { IsCanada = canada };
            _app = AppSettings.Load();
            Project = null;
            ((TextBlock)_code.Content).Text = CodeTitle(canada);
            ShowDrawing();
        }

        /// <summary>صفحهٔ تازه؛ در میانهٔ اجرا پذیرفته نمی‌شود. page = null فقط همین را می‌پرسد.</summary>
        private bool Show(UIElement page)
        {
            if (Running)
            {
                Ui.Say(this, "اجرا هنوز تمام نشده است؛ پیش از رفتن به صفحهٔ دیگر صبر کنید یا آن را متوقف کنید.");
                return false;
            }
            if (page != null) _page.Content = page;
            return true;
        }

        public void ShowDrawing() => Show(new DrawingPage(this));

        public void ShowOptimize(string edb)
        {
            if (!Running) UseModel(edb);
            Show(new OptimizePage(this, edb));
        }

        public void ShowSettings()
        {
            if (Project == null) ShowDrawing();
            else Show(new SettingsPage(this));
        }

        public void ShowRunning(int index)
        {
            if (Project == null) ShowDrawing();
            else Show(new RunningPage(this, index));
        }

        /// <summary>پروژهٔ تک‌مدلی، از گامِ کنترل‌هایش.</summary>
        public void ShowTask(string edb)
        {
            if (Running) { Show(null); return; }
            UseModel(edb);
            ShowRunning(Project.NextIndex);
        }

        public void ShowControlPick(string edb, bool single)
        {
            if (!Running) UseModel(edb);
            Show(new ControlPage(this, edb, single));
        }

        /// <summary>کارِ روی یک مدل، پروژهٔ همان مدل را جاری می‌کند (پاسخ‌ها و گام‌های انجام‌شده‌اش).</summary>
        private void UseModel(string edb)
        {
            if (Project != null && string.Equals(Project.OwnModel, edb, StringComparison.OrdinalIgnoreCase)) return;
            try { Project = ProjectState.ForModel(edb); }
            catch (Exception e) { AppLog.Write("project for " + edb + ": " + e.Message); }
        }

        /// <summary>فایلِ .ePP (از صفحه، از خطِ فرمان یا از اجرای دوم) با تنظیمات و نقشه‌اش باز می‌شود.</summary>
        public void OpenProjectFile(string path)
        {
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
            if (!Show(null)) return;
            try { Project = ProjectState.Open(path); }
            catch (Exception e) { Ui.Say(this, "فایل پروژه باز نشد: " + Path.GetFileName(path) + "\n(" + e.Message + ")"); return; }
            ShowSettings();
        }
    }
}
