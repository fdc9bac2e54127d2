using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ETABS.Desktop.Platform;
using EtabsPlugin.App.Services;

namespace EtabsPlugin.App.Views
{
    /// <summary>
    /// صفحهٔ کنترل‌ها: کنترلِ برش چشمه روی کپیِ مدل (فایلِ کاربر نوشته نمی‌شود)، با گزارشِ اجرا
    /// در همین صفحه و نشان دادنِ کپیِ کنترل‌شده.
    /// </summary>
    public class ControlPage : ScrollViewer
    {
        private readonly ShellWindow _shell;
        private readonly string _model;
        private readonly bool _single;
        private readonly Button _run;
        private readonly Button _back;
        private readonly TextBox _log = new TextBox
        {
            IsReadOnly = true, TextWrapping = TextWrapping.Wrap, FontSize = 12, Height = 220,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Visibility = Visibility.Collapsed,
        };
        private readonly ContentControl _result = new ContentControl();

        public ControlPage(ShellWindow shell, string model, bool single)
        {
            _shell = shell;
            _model = model;
            _single = single;
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            var col = new StackPanel { Margin = new Thickness(32, 22, 32, 28), MaxWidth = 840, HorizontalAlignment = HorizontalAlignment.Left };
            var pill = Ui.Pill("مدل انتخاب\u200Cشده: " + Path.GetFileName(model), Theme.Pri, Theme.PriSoft);
            pill.HorizontalAlignment = HorizontalAlignment.Left;
            col.Children.Add(pill);
            col.Children.Add(Ui.H1("کنترل‌های آیین‌نامه‌ای"));
            col.Children.Add(Ui.Muted("کنترل روی یک کپی از مدل انجام می‌شود؛ فایلِ اصلیِ شما هیچ تغییری نمی‌کند.", 13.5));

            var card = new StackPanel();
            card.Children.Add(Ui.H2("برشِ چشمهٔ اتصالِ تیر و ستون"));
            card.Children.Add(Ui.Muted("ایتبس مدل را تحلیل و طراحی می‌کند و نسبتِ برشِ چشمهٔ هر اتصال خوانده می‌شود؛ ستونی که رد شود (با ستون‌های زیرش) یک پله بزرگ‌تر می‌شود و دوباره کنترل می‌شود. ستون‌های داخلِ دیوارِ برشی طبقِ تنظیماتِ پروژه معاف‌اند.", 12.8));
            _run = Ui.Primary("اجرای کنترل", () => _ = RunAsync());
            card.Children.Add(Ui.Buttons(_run));
            card.Children.Add(_log);
            col.Children.Add(Ui.Card(card));
            col.Children.Add(_result);

            _back = Ui.Outline("→ بازگشت", () =>
            {
                if (_single || _shell.Project == null) _shell.ShowDrawing();
                else _shell.ShowRunning(_shell.Project.NextIndex);
            });
            col.Children.Add(Ui.Footer(_back, new Border()));
            Content = col;
        }

        private async Task RunAsync()
        {
            if (_shell.Running) return;
            var project = _shell.Project;
            var pack = _shell.Settings.Pack(ChainStep.All[1].PackId);
            var values = pack != null ? _shell.Settings.ValuesFor(pack, project) : null;
            string work = Path.Combine(AppPaths.Data, "checks", DateTime.Now.ToString("yyyyMMdd-HHmmss"));

            _shell.Running = true;
            _run.IsEnabled = _back.IsEnabled = false;
            _result.Content = null;
            _log.Text = "";
            _log.Visibility = Visibility.Visible;
            var res = await Task.Run(() => PluginRunner.RunJointShear(_model, work, values,
                line => Dispatcher.BeginInvoke(new Action(() => { _log.AppendText(line + "\n"); _log.ScrollToEnd(); }))));
            _shell.Running = false;
            _run.IsEnabled = _back.IsEnabled = true;

            if (res.Error != null)
            {
                _result.Content = Ui.Note(res.Error, Theme.Warn, Theme.WarnSoft);
                return;
            }
            // A finished run marks the checks step of the project done.
            try { project?.MarkDone(ChainStep.All[1].Index); }
            catch (Exception e) { AppLog.Write("project: " + e.Message); }
            var col = new StackPanel();
            col.Children.Add(Ui.H2("گزارشِ برشِ چشمه"));
            foreach (var l in res.Report)
                col.Children.Add(new TextBlock { Text = l, TextWrapping = TextWrapping.Wrap, FontSize = 13, Margin = new Thickness(0, 2, 0, 2) });
            var buttons = Ui.Buttons(Ui.Outline("نمایش کپیِ کنترل‌شده", () => Ui.Reveal(res.Copy)));
            if (!_single && project != null)
                buttons.Children.Add(Ui.Primary("ادامه ←", () => _shell.ShowRunning(project.NextIndex)));
            col.Children.Add(buttons);
            _result.Content = Ui.Card(col, res.Passed ? Theme.OkSoft : Theme.WarnSoft, res.Passed ? Theme.Hex("#A8D5B5") : Theme.Hex("#EAD9A6"));
        }
    }
}
