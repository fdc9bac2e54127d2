using System;
using System.Windows;
using System.Windows.Controls;
using EtabsPlugin.App.Services;

namespace EtabsPlugin.App.Views
{
    /// <summary>آنچه اجرا برای مکث از کاربر می‌خواهد.</summary>
    public class PauseRequest
    {
        /// <summary>نوعِ مکث (walldesign).</summary>
        public string Kind;
        /// <summary>نامِ فایلِ مدلِ کپی.</summary>
        public string Model;
        public string ModelPath;
        /// <summary>شمارِ دیوارها (پیرها)؛ ۰ یعنی نامعلوم.</summary>
        public int Piers;
        public int Attempt;
        /// <summary>کاربر پس از طراحی باید ذخیره کند و ایتبس را ببندد.</summary>
        public bool SaveAndClose;
    }

    /// <summary>
    /// پنجرهٔ مکث برای طراحیِ دیوار در ایتبسی که روی کپیِ مدل باز شده است.
    /// پاسخ «done» از «اتمام طراحی دیوار» است و «stop» از دکمهٔ توقف (یا بستنِ پنجره).
    /// </summary>
    public class WallDesignPauseWindow : Window
    {
        private string _answer = "stop";

        public static string Ask(PauseRequest req)
        {
            var d = Application.Current.Dispatcher;
            if (!d.CheckAccess()) return (string)d.Invoke(new Func<string>(() => Ask(req)));
            var w = new WallDesignPauseWindow(req) { Owner = Application.Current.MainWindow };
            w.ShowDialog();
            return w._answer;
        }

        private WallDesignPauseWindow(PauseRequest req)
        {
            Title = "طراحی دیوار در ایتبس";
            Width = 520; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            FlowDirection = FlowDirection.RightToLeft;
            var col = new StackPanel { Margin = new Thickness(22, 18, 22, 16) };
            col.Children.Add(Ui.H2("ایتبس روی کپیِ مدل (" + req.Model + ") باز شد"));
            col.Children.Add(Ui.Muted((req.Piers > 0 ? "مدل " + ChainRunner.Num(req.Piers) + " دیوار دارد. " : "")
                + "در همان پنجرهٔ ایتبس طراحیِ دیوارهای برشی را اجرا کنید (Design ← Shear Wall Design ← Start Design)"
                + (req.SaveAndClose ? "، سپس مدل را ذخیره کنید (Ctrl+S) و ایتبس را ببندید" : "")
                + "؛ بعد «اتمام طراحی دیوار» را بزنید." + (req.Attempt > 1 ? " (تلاشِ " + ChainRunner.Num(req.Attempt) + ")" : ""), 13.5));
            col.Children.Add(Ui.Muted(req.ModelPath, 11.5));
            col.Children.Add(Ui.Buttons(
                Ui.Primary("اتمام طراحی دیوار", () => { _answer = "done"; Close(); }),
                Ui.Outline("توقف", () => { _answer = "stop"; Close(); })));
            Content = col;
        }
    }
}
