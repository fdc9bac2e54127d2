using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EtabsPlugin.App.Services;
using EtabsPlugin.App.Views;

namespace EtabsPlugin.App
{
    /// <summary>
    /// آغازِ برنامه: یک نمونه در هر کاربر؛ اجرای دوم فایلش را به اولی می‌دهد و بیرون می‌رود.
    /// </summary>
    public class App : Application
    {
        [STAThread]
        public static void Main(string[] args)
        {
            var file = AppInstance.FileArgument(args);
            if (!AppInstance.TryBecomePrimary())
            {
                // SendToPrimary takes no null; the first window ignores an empty message.
                AppInstance.SendToPrimary(file ?? "");
                return;
            }
            FileAssociation.EnsureRegistered();
            AppServices.Connect(AppSettings.Load().ServerUrl);

            var app = new App();
            // A button that shows only its content (the clickable cards of the optimize page).
            var link = new Style(typeof(Button));
            link.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(Button)) { VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)) }));
            link.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Hand));
            app.Resources["LinkButtonStyle"] = link;

            var shell = new ShellWindow();
            AppInstance.Listen(f => shell.Dispatcher.BeginInvoke(new Action(() => shell.OpenProjectFile(f))));
            if (file != null) shell.OpenProjectFile(file);
            app.Run(shell);
        }
    }
}
