using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using EtabsPlugin.App.Services;

namespace EtabsPlugin.App.Views
{
    /// <summary>
    /// پاسخ‌های پروژه به بسته‌های هر گام (پیش‌فرض‌ها از بسته)؛ ذخیره در همان فایلِ پروژه و ادامهٔ زنجیره.
    /// </summary>
    public class SettingsPage : ScrollViewer
    {
        private readonly ShellWindow _shell;
        /// <summary>خوانندهٔ مقدارِ هر پرسش از کنترلِ خودش: بسته ← کلید ← خواننده.</summary>
        private readonly List<Tuple<string, string, Func<object>>> _read = new List<Tuple<string, string, Func<object>>>();

        public SettingsPage(ShellWindow shell)
        {
            _shell = shell;
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            var p = shell.Project;
            var col = new StackPanel { Margin = new Thickness(32, 22, 32, 28), MaxWidth = 840, HorizontalAlignment = HorizontalAlignment.Left };
            col.Children.Add(Ui.H1("تنظیماتِ پروژهٔ " + p.Name));
            col.Children.Add(Ui.Muted(p.Drawing != null ? "نقشه: " + Path.GetFileName(p.Drawing) : p.OwnModel != null ? "مدل: " + Path.GetFileName(p.OwnModel) : "این پروژه هنوز نقشه یا مدل ندارد.", 13));

            foreach (var pack in shell.Settings.Packs)
            {
                var values = shell.Settings.ValuesFor(pack, p);
                var card = new StackPanel();
                card.Children.Add(Ui.H2(pack.Title));
                foreach (var f in pack.Fields)
                {
                    var v = values[f.Key];
                    FrameworkElement input;
                    Func<object> read;
                    if (f.Default is bool)
                    {
                        var cb = new CheckBox { Content = f.Label, IsChecked = (v as bool?) ?? false, Margin = new Thickness(0, 6, 0, 6) };
                        input = cb; read = () => cb.IsChecked == true;
                    }
                    else
                    {
                        card.Children.Add(new TextBlock { Text = f.Label, Margin = new Thickness(0, 8, 0, 4) });
                        if (f.Options != null)
                        {
                            var combo = new ComboBox { ItemsSource = f.Options, SelectedItem = Convert.ToString(v), MinWidth = 320, HorizontalAlignment = HorizontalAlignment.Left };
                            input = combo; read = () => combo.SelectedItem;
                        }
                        else
                        {
                            var tb = new TextBox { Text = Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture), MinWidth = 200, HorizontalAlignment = HorizontalAlignment.Left };
                            input = tb; read = () => tb.Text;
                        }
                    }
                    card.Children.Add(input);
                    _read.Add(Tuple.Create(pack.Id, f.Key, read));
                }
                col.Children.Add(Ui.Card(card));
            }

            var go = Ui.Primary("ذخیره و ادامه ←", () => { if (Save()) _shell.ShowRunning(_shell.Project.NextIndex); });
            col.Children.Add(Ui.Footer(Ui.Outline("→ بازگشت", _shell.ShowDrawing), Ui.Buttons(go)));
            Content = col;
        }

        /// <summary>پاسخ‌ها در پروژه و فایلش نوشته می‌شود.</summary>
        private bool Save()
        {
            var p = _shell.Project;
            foreach (var r in _read)
            {
                if (!p.Answers.TryGetValue(r.Item1, out var answers)) p.Answers[r.Item1] = answers = new Dictionary<string, object>();
                answers[r.Item2] = r.Item3();
            }
            try { p.Save(); return true; }
            catch (Exception e) { Ui.Say(_shell, "پروژه ذخیره نشد: " + e.Message); return false; }
        }
    }
}
