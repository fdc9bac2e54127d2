using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using EtabsPlugin.App.Services;

namespace EtabsPlugin.App.Views
{
    /// <summary>
    /// زنجیرهٔ پروژه با وضعِ هر گام؛ گامِ index از همین‌جا آغاز می‌شود.
    /// </summary>
    public class RunningPage : ScrollViewer
    {
        public RunningPage(ShellWindow shell, int index)
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            var p = shell.Project;
            var col = new StackPanel { Margin = new Thickness(32, 22, 32, 28), MaxWidth = 840, HorizontalAlignment = HorizontalAlignment.Left };
            col.Children.Add(Ui.H1("پروژهٔ " + p.Name));

            var steps = new StackPanel();
            foreach (var s in ChainStep.All)
            {
                bool done = p.Done.Any(d => d.Index == s.Index);
                string state = done ? "✓ انجام شد" : s.Index == 0 && p.IsSingle ? "— لازم نیست (مدل آماده)" : s.Index == index ? "▶ اکنون" : "در انتظار";
                var row = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
                var tag = new TextBlock { Text = state, FontSize = 12.5, Foreground = Theme.B(done ? Theme.Ok : s.Index == index ? Theme.Pri : Theme.Muted), FontWeight = FontWeights.SemiBold };
                DockPanel.SetDock(tag, Dock.Right);
                row.Children.Add(tag);
                row.Children.Add(new TextBlock { Text = ChainRunner.Num(s.Index + 1) + ". " + s.Title, FontSize = 14 });
                steps.Children.Add(row);
            }
            col.Children.Add(Ui.Card(steps));

            string model = p.OwnModel;
            bool hasModel = !string.IsNullOrWhiteSpace(model) && File.Exists(model);
            if (index >= ChainStep.All.Length)
                col.Children.Add(Ui.Note("همهٔ گام‌های این پروژه انجام شده است.", Theme.Ok, Theme.OkSoft));
            else if (index == 0 || !hasModel)
                col.Children.Add(Ui.Note(!string.IsNullOrWhiteSpace(model) && !hasModel
                    ? "مدلِ این پروژه (" + Path.GetFileName(model) + ") دیگر سرِ جایش نیست؛ از صفحهٔ نخست دوباره انتخابش کنید."
                    : "این پروژه هنوز مدلِ ایتبس ندارد. ساختِ مدل از نقشهٔ اتوکد در این نسخهٔ برنامه نیست؛ مدل را در ایتبس بسازید و از صفحهٔ نخست با «مدل ایتبس آماده دارم» ادامه دهید.",
                    Theme.Warn, Theme.WarnSoft));
            else
            {
                var step = ChainStep.All[index];
                var start = Ui.Primary("شروع «" + step.Short + "»", () =>
                {
                    if (index == 1) shell.ShowControlPick(model, false);
                    else shell.ShowOptimize(model);
                });
                col.Children.Add(Ui.Card(new StackPanel { Children = { Ui.H2(step.Title), Ui.Muted("مدل: " + Path.GetFileName(model), 13), start } }));
            }
            col.Children.Add(Ui.Footer(Ui.Outline("→ صفحهٔ نخست", shell.ShowDrawing), Ui.Buttons(Ui.Outline("تنظیمات پروژه", shell.ShowSettings))));
            Content = col;
        }
    }
}
