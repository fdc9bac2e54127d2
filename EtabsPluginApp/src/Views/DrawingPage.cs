using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ETABS.Core.Services;
using EtabsPlugin.App.Services;

namespace EtabsPlugin.App.Views
{
    /// <summary>
    /// First step: choose where to start from — an AutoCAD drawing (DWG / DXF), an ETABS
    /// model (.EDB) the user already has, or a saved .ePP project.
    /// </summary>
    public class DrawingPage : ScrollViewer
    {
        private readonly ShellWindow _shell;
        private readonly StackPanel _col = new StackPanel { Margin = new Thickness(32, 22, 32, 28), MaxWidth = 900, HorizontalAlignment = HorizontalAlignment.Left };
        private readonly ContentControl _chosen = new ContentControl();
        private readonly ContentControl _chosenModel = new ContentControl(); // "model selected" badge
        private readonly Button _next;
        private string _drawing;
        private string _selectedModel;     // EDB the user picked once and reuses for every control
        private bool _sample;
        private int _checkId;

        public DrawingPage(ShellWindow shell)
        {
            _shell = shell;
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            // Until an English rule set has been signed off, the Canadian code mode changes nothing:
            // say so plainly instead of letting the user poke at controls that do not work.
            if (CodeProfile.Current.IsCanada && !CodeProfile.ControlsReady)
                _col.Children.Add(Ui.Note("Canadian checks are not ready yet.\n\nThis mode (English · Canada) keeps its settings, projects and runs separate from the Iranian mode. The NBC / CSA checks will appear here as soon as they are installed.\n\nTo work with the Iranian codes, choose “فارسی · ایران” from the language button at the top of the window.", Theme.Warn, Theme.WarnSoft));

            var unfinished = ProjectState.LatestUnfinished();
            // The resume card goes in first, so it sits above the page heading.
            if (unfinished != null) _col.Children.Add(ResumeCard(unfinished));

            _col.Children.Add(Ui.H1("شروع کار با etabsplugin"));
            _col.Children.Add(Ui.Muted("فایل اصلی شما هیچ تغییری نمی‌کند؛ همهٔ کنترل‌ها، بهینه‌سازی و نقشه‌ها روی کپی امن انجام می‌شود.", 13.2));
            _col.Children.Add(HowItWorksStrip());

            _next = Ui.Primary("ادامه به تنظیمات و ساخت مدل ←", Next);
            // The button stays disabled and hidden until Choose runs. Next also checks the file
            // again.
            _next.IsEnabled = false;
            _next.Visibility = Visibility.Collapsed;   // appears once a drawing is actually chosen

            // Parallel companions: the existing-model path sits beside the DWG start,
            // so "I already have a model" is a real alternative, not a hidden option.
            var companions = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            // The two start cards get equal widths with a 14-pixel gap, in columns 0 and 2.
            companions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            companions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            companions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // OwnModelCard hosts _chosenModel and AutoCadCard hosts _chosen and _next. Each shared
            // control can sit in only one parent, so each card must be built once.
            var ownUi = OwnModelCard();
            // AutoCadCard places _next, so it has to run after _next is created above.
            var autoUi = AutoCadCard();
            Grid.SetColumn(ownUi, 0);
            Grid.SetColumn(autoUi, 2);
            companions.Children.Add(ownUi);
            companions.Children.Add(autoUi);
            _col.Children.Add(companions);

            _col.Children.Add(FirstTimeCard());
            _col.Children.Add(ProjectFileCard());

            Content = _col;

            // Reopen what the user was working on: either the drawing of the current project
            // that has no finished step yet, or the last own model they picked.
            if (shell.Project != null
                && File.Exists(shell.Project.Drawing ?? "") && shell.Project.Done.Count == 0)
                Choose(shell.Project.Drawing, shell.Project.IsSample);
            // This reselects the model that was kept on the shell. SelectOwnModel writes the same
            // path back to LastOwnModel.
            if (!string.IsNullOrWhiteSpace(shell.LastOwnModel) && File.Exists(shell.LastOwnModel))
                SelectOwnModel(shell.LastOwnModel, false);
        }

        private UIElement AutoCadCard()
        {
            var col = new StackPanel
            {
                Children =
                {
                    Ui.H2("نقشهٔ اتوکد دارم (.dwg / .dxf)"),
                    Ui.Muted("فایل اتوکد روی لایه‌های S- را بدهید تا برنامه خودش مدل ایتبس بسازد و کنترل‌ها را خودکار انجام دهد.", 12.6),
                },
            };
            col.Children.Add(new Border { Height = 8 });
            col.Children.Add(DropZone());
            col.Children.Add(_chosen);
            // _next was built in the constructor before this card is made. If the constructor
            // order changes, this line meets a null field.
            _next.Margin = new Thickness(0, 6, 0, 0);
            _next.HorizontalAlignment = HorizontalAlignment.Stretch;
            col.Children.Add(_next);
            var c = Ui.Card(col, Theme.Win, Theme.Hex("#A8D5B5"));
            c.Margin = new Thickness(0);
            return c;
        }

        private UIElement DropZone()
        {
            var hint = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            hint.Children.Add(new TextBlock
            {
                Text = "نقشهٔ اتوکد (.dwg / .dxf) را اینجا بکشید",
                FontWeight = FontWeights.SemiBold, FontSize = 12.8,
                HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap,
            });
            var pick = Ui.Outline("انتخاب نقشهٔ اتوکد…", Pick);
            pick.HorizontalAlignment = HorizontalAlignment.Center;
            pick.Margin = new Thickness(0, 8, 0, 0);
            hint.Children.Add(pick);

            var box = new Border
            {
                CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 16, 14, 16),
                Margin = new Thickness(0, 0, 0, 8),
                Background = Brushes.Transparent, // hit-testable area
                AllowDrop = true,
                Child = hint,
                BorderBrush = DashBrush(), BorderThickness = new Thickness(1.5),
            };
            box.DragOver += (s, e) =>
            {
                // The cursor accepts a drop if it holds either a drawing or a project, matching
                // the two branches of Drop.
                e.Effects = DroppedFile(e) != null || DroppedProject(e) != null ? DragDropEffects.Copy : DragDropEffects.None;
                e.Handled = true;
            };
            box.Drop += (s, e) =>
            {
                // An .ePP dropped here is the same as opening it with "open": the project wins,
                // whatever else was lying in the drag.
                var project = DroppedProject(e);
                // A drop carrying both an .ePP and a drawing opens the project and ignores the
                // drawing.
                if (project != null) { _shell.OpenProjectFile(project); return; }
                var f = DroppedFile(e);
                if (f != null) Choose(f, false);
            };
            return box;
        }

        /// <summary>An .ePP project among the dropped files, if the drop carried one.</summary>
        private static string DroppedProject(DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return null;
            // Only the first .ePP counts, and the extension match ignores case. The result is null
            // when the drop holds no file list or no .ePP.
            return (e.Data.GetData(DataFormats.FileDrop) as string[])
                ?.FirstOrDefault(f => f.EndsWith(".epp", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>An existing-project hand-off: open an .ePP made by etabsplugin (drop or pick).</summary>
        private UIElement ProjectFileCard()
        {
            // The card itself handles DragOver and Drop for .ePP files.
            var grid = new Grid { AllowDrop = true };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var text = new StackPanel { Margin = new Thickness(0, 0, 14, 0) };
            text.Children.Add(Ui.H2("فایل پروژهٔ etabsplugin دارم (پسوند epp)"));
            text.Children.Add(Ui.Muted("پروژه‌ای که قبلاً ذخیره کرده‌اید یا پشتیبانی برایتان فرستاده است، با همهٔ تنظیمات و نقشه باز می‌شود. می‌توانید فایل را به اینجا هم بکشید.", 13.5));
            grid.Children.Add(text);
            var open = Ui.Outline("باز کردن فایل پروژه…", () => ProjectFileUi.Pick(_shell));
            open.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(open, 1);
            grid.Children.Add(open);
            var card = Ui.Card(grid);
            card.AllowDrop = true;
            card.DragOver += (o, e) => { e.Effects = DroppedProject(e) != null ? DragDropEffects.Copy : DragDropEffects.None; e.Handled = true; };
            // This card opens only projects. A drawing dropped here does nothing.
            card.Drop += (o, e) => { var p = DroppedProject(e); if (p != null) _shell.OpenProjectFile(p); };
            return card;
        }

        /// <summary>Dashed brush for the drop area.</summary>
        private static Brush DashBrush()
        {
            // One 6×6 filled square and one transparent square sit in a 12×12 tile. Only a quarter
            // of each tile is painted, which is what makes the border look dashed.
            var db = new DrawingBrush(new DrawingGroup
            {
                Children =
                {
                    new GeometryDrawing(Theme.B(Theme.Line), null, new RectangleGeometry(new Rect(0, 0, 6, 6))),
                    new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(6, 6, 6, 6))),
                },
            });
            db.TileMode = TileMode.Tile;
            db.Viewport = new Rect(0, 0, 12, 12);
            // With absolute units, dash size stays at 12 device-independent pixels however large
            // the drop area grows.
            db.ViewportUnits = BrushMappingMode.Absolute;
            // A frozen brush cannot change, and WPF can share it without tracking changes.
            db.Freeze();
            return db;
        }

        private static string DroppedFile(DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return null;
            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            // Only the first .dwg or .dxf counts. Any other files in the same drop are ignored.
            return files?.FirstOrDefault(f => f.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".dxf", StringComparison.OrdinalIgnoreCase));
        }

        private void Pick()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "نقشهٔ اتوکد (*.dwg;*.dxf)|*.dwg;*.dxf", Title = "نقشهٔ سازه" };
            if (dlg.ShowDialog(_shell) == true) Choose(dlg.FileName, false);
        }

        private void Choose(string file, bool sample)
        {
            _drawing = file;
            _sample = sample;

            var grid = new Grid();
            var text = new StackPanel();
            text.Children.Add(new TextBlock { Text = "✔  " + Path.GetFileName(file), FontWeight = FontWeights.SemiBold, FlowDirection = FlowDirection.RightToLeft });
            text.Children.Add(Ui.Muted(sample ? "نقشهٔ نمونهٔ برنامه: یک ساختمان کامل با ستون، دیوار، تیر و سقف." : "نقشه انتخاب شد.", 12.5));
            grid.Children.Add(text);
            var change = Ui.Outline("تغییر", Pick);
            // The button shares the single grid cell with the text and is aligned to the right
            // over it.
            change.HorizontalAlignment = HorizontalAlignment.Right;
            change.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(change);
            var stack = new StackPanel();
            stack.Children.Add(Ui.Card(grid, Theme.OkSoft, Theme.Hex("#A8D5B5")));

            var check = new ContentControl();
            stack.Children.Add(check);
            _chosen.Content = stack;
            _next.IsEnabled = true;
            _next.Visibility = Visibility.Visible;
            ScrollToTop();

            StartCheck(file, check);
        }

        /// <summary>Run the pre-run drawing validation in the background — the UI stays usable.</summary>
        private void StartCheck(string file, ContentControl host)
        {
            // Each pick bumps this counter, and the continuation compares against it. A slow check
            // on an earlier drawing therefore never overwrites the card of a later one.
            int id = ++_checkId;
            // The file type only changes the waiting message. The same check runs for .dwg and
            // .dxf.
            bool dwg = file.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase);
            host.Content = new TextBlock
            {
                Text = dwg ? "در حال خواندن نقشه با اتوکد… (می‌توانید ادامه دهید)" : "در حال خواندن نقشه…",
                Foreground = Theme.B(Theme.Muted), FontSize = 12.5,
                Margin = new Thickness(4, 0, 4, 12),
            };
            // The continuation runs off the UI thread. BeginInvoke moves it back onto the
            // dispatcher before it touches host.
            DrawingCheckRunner.RunAsync(file).ContinueWith(t =>
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    if (id != _checkId) return;   // a newer drawing was picked meanwhile
                    // A faulted or cancelled check counts as no result. The host is then emptied,
                    // so no card and no error are shown.
                    var lines = t.Status == System.Threading.Tasks.TaskStatus.RanToCompletion ? t.Result : null;
                    // CheckCard reads lines[0], so it must only get a non-empty array. This guard
                    // is what ensures that.
                    host.Content = lines == null || lines.Length == 0 ? null : CheckCard(lines);
                })));
        }

        private static UIElement CheckCard(string[] lines)
        {
            // The first line is the headline, and a leading ✖ marks the drawing as failed. Every
            // later line is a finding, with its ⚠ and spaces stripped so the prefix is not doubled
            // when the finding is shown.
            bool bad = lines[0].StartsWith("✖");
            var findings = lines.Skip(1).Select(l => l.TrimStart('⚠', ' ')).ToList();
            var col = new StackPanel();
            if (bad)
            {
                col.Children.Add(new TextBlock { Text = lines[0].TrimStart('✖', ' '), FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            }
            else
            {
                col.Children.Add(new TextBlock
                {
                    Text = lines[0] + (findings.Count == 0 ? " — ✓ آماده" : ""),
                    FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
                    Foreground = Theme.B(findings.Count == 0 ? Theme.Ok : Theme.Ink),
                });
            }
            // At most five findings are listed. For example, 8 findings show 5 lines plus a note
            // for the other 3.
            foreach (var f in findings.Take(5))
                col.Children.Add(new TextBlock { Text = "⚠  " + f, TextWrapping = TextWrapping.Wrap, FontSize = 12.5, Margin = new Thickness(0, 6, 0, 0) });
            if (findings.Count > 5)
                col.Children.Add(Ui.Muted($"و {findings.Count - 5} مورد دیگر — همه در گزارشِ «ساخت مدل» هم می‌آیند.", 12.5));
            else if (findings.Count > 0 && !bad)
                col.Children.Add(Ui.Muted("می‌توانید همین حالا نقشه را اصلاح کنید و دوباره انتخابش کنید، یا ادامه دهید؛ این موارد در گزارشِ «ساخت مدل» هم می‌آیند.", 12.5));
            // The card is green only when the headline did not fail and there are no findings.
            // Otherwise it uses the warning colours.
            bool ok = !bad && findings.Count == 0;
            return Ui.Card(col, ok ? Theme.OkSoft : Theme.WarnSoft, ok ? Theme.Hex("#A8D5B5") : Theme.Hex("#EAD9A6"));
        }

        private static UIElement HowItWorksStrip()
        {
            var grid = new Grid { Margin = new Thickness(0, 10, 0, 14) };
            for (int i = 0; i < 3; i++)
            {
                // Three star columns with 10-pixel gutters between them give five columns, so the
                // boxes go in columns 0, 2 and 4.
                if (i > 0) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            }
            var steps = new[]
            {
                new[] { "۱", "فایل را انتخاب کنید", "مدل ایتبس (.EDB) یا نقشه اتوکد (.DWG)" },
                new[] { "۲", "کار مورد نظر را بزنید", "بهینه‌سازی ابری، کنترل ۲۸۰۰ یا نقشه" },
                new[] { "۳", "نتیجه را تحویل بگیرید", "گزارش مقایسه‌ای + فایل نهایی آماده" },
            };
            for (int i = 0; i < 3; i++)
            {
                var dock = new DockPanel();
                var num = new Border
                {
                    Width = 26, Height = 26, CornerRadius = new CornerRadius(13),
                    Background = Theme.B(Theme.PriSoft), Margin = new Thickness(0, 0, 10, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock { Text = steps[i][0], Foreground = Theme.B(Theme.Pri), FontWeight = FontWeights.Bold, FontSize = 12.5,
                        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
                };
                // The number is docked first. The text stack, added last, fills the rest because
                // DockPanel lets its last child fill.
                DockPanel.SetDock(num, Dock.Right);
                dock.Children.Add(num);
                var texts = new StackPanel();
                texts.Children.Add(new TextBlock { Text = steps[i][1], FontWeight = FontWeights.SemiBold, FontSize = 13 });
                texts.Children.Add(Ui.Muted(steps[i][2], 11.5));
                dock.Children.Add(texts);
                var box = new Border
                {
                    Background = Theme.B(Theme.Win), BorderBrush = Theme.B(Theme.Line), BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 9, 12, 9), Child = dock,
                };
                Grid.SetColumn(box, i * 2);
                grid.Children.Add(box);
            }
            return grid;
        }


        /// <summary>
        /// Second entry point: an ETABS model (.EDB) the user already has. They can pick the
        /// file ONCE here and then trigger whichever control/step they want — the file is kept
        /// for the whole sitting, so they never have to choose it again for each control.
        /// </summary>
        private UIElement OwnModelCard()
        {
            var col = new StackPanel
            {
                Children =
                {
                    Ui.H2("مدل ایتبس آماده دارم (.EDB)"),
                    Ui.Muted("ابتدا فایل ایتبس را یک بار انتخاب کنید و سپس کار مورد نظرتان را بزنید (دیگر فایل دوباره پرسیده نمی‌شود).", 12.6),
                },
            };
            col.Children.Add(new Border { Height = 8 });

            // 1) pick the model — picked once, reused for every control below
            var pick = Ui.Outline("📂 انتخاب فایل ایتبس (.EDB)…", PickOwnModelOnly);
            pick.HorizontalAlignment = HorizontalAlignment.Stretch;
            pick.Margin = new Thickness(0, 0, 0, 8);
            col.Children.Add(pick);
            col.Children.Add(_chosenModel);            // shows the currently selected model

            // 2) the main action: one-click ETABS optimization
            var optimize = Ui.Primary("⚡ بهینه‌سازی سازه (دلتا)", RunOptimize);
            optimize.HorizontalAlignment = HorizontalAlignment.Stretch;
            optimize.Margin = new Thickness(0, 2, 0, 6);
            col.Children.Add(optimize);

            // 3) secondary actions
            var two = new Grid();
            two.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            two.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            two.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var control = Ui.Outline("🛡️ کنترل‌ها و مراحل", RunTask);
            control.HorizontalAlignment = HorizontalAlignment.Stretch;
            // one control behind its own button, on the same selected model
            var single = Ui.Outline("🎛️ ۲۳ کنترل تکی", RunSingleControl);
            single.HorizontalAlignment = HorizontalAlignment.Stretch;
            Grid.SetColumn(control, 0);
            Grid.SetColumn(single, 2);
            two.Children.Add(control);
            two.Children.Add(single);
            col.Children.Add(two);

            var ownCard = Ui.Card(col, Theme.Win, Theme.Hex("#93C5FD"));
            ownCard.Margin = new Thickness(0);
            return ownCard;
        }

        /// <summary>The model the user picked (or nothing if the dialog was cancelled).</summary>
        private string EnsureSelectedModel(string title)
        {
            // A model already picked in this sitting is reused without a dialog, as long as the
            // file still exists. If it was deleted or moved, the user is asked again.
            if (!string.IsNullOrWhiteSpace(_selectedModel) && File.Exists(_selectedModel))
                return _selectedModel;
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "مدل ایتبس (*.EDB)|*.EDB", Title = title };
            if (dlg.ShowDialog(_shell) != true) return null;
            var problem = OwnModelProblem(dlg.FileName);
            // A rejected file is never stored, so _selectedModel and LastOwnModel stay as they
            // were.
            if (problem != null) { Ui.Say(_shell, problem); return null; }
            SelectOwnModel(dlg.FileName, false);
            return _selectedModel;
        }

        private void PickOwnModelOnly()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "مدل ایتبس (*.EDB)|*.EDB", Title = "انتخاب مدل ایتبس" };
            if (dlg.ShowDialog(_shell) != true) return;
            var problem = OwnModelProblem(dlg.FileName);
            // On a rejected pick, the previously selected model stays selected.
            if (problem != null) { Ui.Say(_shell, problem); return; }
            SelectOwnModel(dlg.FileName, false);
        }

        /// <summary>Show the chosen model and remember it for every control in this sitting.</summary>
        private void SelectOwnModel(string edb, bool isSample)
        {
            _selectedModel = edb;
            // This is stored on the shell, so the constructor can restore it on a later load.
            _shell.LastOwnModel = edb;                       // survives restarts
            var badge = new StackPanel();
            badge.Children.Add(new TextBlock { Text = "✔  " + Path.GetFileName(edb) + (isSample ? " (نمونه)" : ""),
                FontWeight = FontWeights.SemiBold, FontSize = 12.8, TextWrapping = TextWrapping.Wrap });
            badge.Children.Add(Ui.Muted("فایل انتخاب شد — حالا روی یکی از دکمه‌های زیر کلیک کنید.", 11.8));
            _chosenModel.Content = Ui.Card(badge, Theme.OkSoft, Theme.Hex("#A8D5B5"));
            ScrollToTop();
        }

        private void RunOptimize()
        {
            var edb = EnsureSelectedModel("مدل ایتبس برای بهینه‌سازی");
            if (edb != null) _shell.ShowOptimize(edb);
        }

        private void RunTask()
        {
            var edb = EnsureSelectedModel("مدل ایتبس برای کنترل‌ها و مراحل");
            if (edb != null) _shell.ShowTask(edb);
        }

        private void RunSingleControl()
        {
            var edb = EnsureSelectedModel("مدل ایتبس برای اجرای یک کنترل تکی");
            if (edb != null) _shell.ShowControlPick(edb, true);
        }

        /// <summary>
        /// Validation for a model the USER supplies. Refusing early — with a plain explanation —
        /// keeps a SAFE file or anything else that is not an ETABS model out of a run.
        /// </summary>
        private static string OwnModelProblem(string edb)
        {
            // Which program wrote it: the file header names it.
            string head;
            try
            {
                // Only the header is needed. Up to 64 bytes are read, and a shorter file gives a
                // shorter head. An empty file gives an empty head, which then fails the ETABS
                // test.
                var buf = new byte[64];
                int n;
                // FileShare.ReadWrite lets the header be read even while another process has the
                // model open for writing.
                using (var fs = new FileStream(edb, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    n = fs.Read(buf, 0, buf.Length);
                head = System.Text.Encoding.ASCII.GetString(buf, 0, n);
            }
            catch (Exception e)
            {
                // Any read failure, such as a missing, locked or not-yet-downloaded file, becomes
                // a message rather than an exception. The system text is appended in brackets.
                return "فایلِ مدل خوانده نشد (شاید برنامهٔ دیگری قفلش کرده یا روی OneDrive هنوز دانلود نشده است). " +
                       "آن را در پوشه‌ای روی همین دستگاه کپی کنید و دوباره انتخاب کنید.\n(" + e.Message + ")";
            }
            // Only the leading program name is checked, ignoring case. A SAFE header gets its own
            // wording.
            if (!head.StartsWith("ETABS", StringComparison.OrdinalIgnoreCase))
                return "این فایل مدلِ ایتبس نیست" + (head.StartsWith("SAFE", StringComparison.OrdinalIgnoreCase) ? " (فایلِ SAFE است)." : ".") +
                       " یک فایلِ \u200E.EDB\u200E ِ ذخیره‌شده با ایتبس را انتخاب کنید.";
            // A model saved by a NEWER ETABS than this install: say THAT, with the reason —
            // the generic "نمی‌توان باز کرد" left users stuck. Skipped when a .$et or
            // .e2k sits beside the model.
            var version = EtabsErrorText.NewerModel(edb, CsiInstall.ResolveEtabs().Path);
            // A null result from NewerModel means no version problem. A version message is also
            // dropped when a .$et or .e2k file with the same base name sits beside the model.
            if (version != null && !File.Exists(Path.ChangeExtension(edb, ".$et")) && !File.Exists(Path.ChangeExtension(edb, ".e2k")))
                return version;
            return null;
        }

        /// <summary>
        /// Offer the bundled examples, the layer template and the layer guide — for a user who
        /// wants to learn the workflow before starting on a real project.
        /// </summary>
        private UIElement FirstTimeCard()
        {
            var col = new StackPanel();
            col.Children.Add(Ui.H2("🎓 فایل‌های نمونه و راهنما (برای یادگیری و بررسی الگو پیش از شروع)"));
            col.Children.Add(Ui.Muted("پیش از شروع روی پروژهٔ واقعی، می‌توانید فایل نمونهٔ اتوکد (برای دیدن نحوهٔ لایه‌بندی S-) و مدل نمونهٔ ایتبس را دانلود کنید یا مستقیم با آن‌ها تمرین کنید:", 13));
            col.Children.Add(Ui.Buttons(
                Ui.Outline("⬇ دانلود نقشهٔ نمونهٔ اتوکد (.dxf)", () => SampleDownloads.Drawing(_shell)),
                Ui.Outline("⬇ دانلود مدل نمونهٔ ایتبس (.EDB)", () => SampleDownloads.SampleModel(_shell)),
                Ui.Outline("⬇ دانلود قالب ایتبس", () => SampleDownloads.Template(_shell))));
            col.Children.Add(Ui.Buttons(
                Ui.Outline("امتحان با مدل نمونهٔ ایتبس", UseSampleModel),
                Ui.Outline("امتحان با نقشهٔ نمونهٔ اتوکد", UseSample),
                Ui.Outline("باز کردن قالب لایه‌ها", OpenTemplate),
                Ui.Outline("راهنمای لایه‌ها", OpenGuide)));
            col.Children.Add(Ui.Muted(SampleDownloads.VersionNote, 12));
            return Ui.Card(col, Theme.WarnSoft, Theme.Hex("#FDE68A"));
        }

        /// <summary>Same example, for the optimization model path: have a real model waiting.</summary>
        private void UseSampleModel()
        {
            try
            {
                // Only the SHIPPED file counts as the sample (never "any .EDB in Samples").
                var shipped = Path.Combine(AppPaths.Samples, "etabsplugin-sample-model.EDB");
                // The exact shipped file name is required, so any other .EDB in the samples folder
                // is never picked up.
                if (!File.Exists(shipped)) { Ui.Say(_shell, "مدل نمونهٔ ایتبس در پوشهٔ برنامه پیدا نشد."); return; }
                var dest = CopyToDocuments(shipped, "etabsplugin-sample-model.EDB");
                var sib = Path.ChangeExtension(shipped, ".$et");
                // The .$et companion is copied under the matching base name, so it sits beside the
                // model copy, where the check in OwnModelProblem looks for it.
                if (File.Exists(sib)) CopyToDocuments(sib, "etabsplugin-sample-model.$et");
                // A model the user can act on at once: the run buttons appear, no drawing flow.
                SelectOwnModel(dest, true);
            }
            catch (Exception e) { Ui.Say(_shell, "مدل نمونه باز نشد: " + e.Message); }
        }

        /// <summary>Copy a bundled file to a stable folder in the user's documents, unless it is already there.</summary>
        private string CopyToDocuments(string source, string name)
        {
            var dir = Path.Combine(AppPaths.UserDocuments, "Samples");
            Directory.CreateDirectory(dir);
            var dest = Path.Combine(dir, name);
            // An existing copy is never overwritten, so edits the user made to it are kept. It
            // also means a newer bundled file does not replace an older copy. File.Copy throws if
            // the source is missing, and every caller catches that.
            if (!File.Exists(dest)) File.Copy(source, dest);
            return dest;
        }

        private void OpenGuide()
        {
            // The PDF guide is tried first. The other guide is tried only if the PDF is missing or
            // will not open, and the message appears only when both fail.
            if (File.Exists(AppPaths.LayerGuidePdf) && Ui.Open(AppPaths.LayerGuidePdf)) return;
            if (!Ui.Open(AppPaths.LayerGuide)) Ui.Say(_shell, "راهنما پیدا نشد.");
        }

        private void UseSample()
        {
            try
            {
                // A stable, writable copy — never the Program Files folder (which can be read-only).
                var dest = CopyToDocuments(AppPaths.SampleDrawing, "etabsplugin-sample.dxf");
                // The copy is chosen with sample set, which later names the project "Sample".
                Choose(dest, true);
            }
            catch (Exception e) { Ui.Say(_shell, "نقشهٔ نمونه باز نشد: " + e.Message); }
        }

        private void OpenTemplate()
        {
            try
            {
                // Copy the template somewhere the user can always use it, then open (or reveal) that.
                var dest = CopyToDocuments(AppPaths.LayerTemplate, "etabsplugin-layers.dxf");
                // If the file cannot be opened, its location is shown instead.
                if (!Ui.Open(dest)) Ui.Reveal(dest);
            }
            catch (Exception e) { Ui.Say(_shell, "قالب باز نشد: " + e.Message); }
        }

        private void Next()
        {
            // The file may have been moved or deleted since it was picked. In that case the button
            // does nothing.
            if (string.IsNullOrWhiteSpace(_drawing) || !File.Exists(_drawing)) return;
            // Sample runs always get the project name "Sample", whatever the copied file is
            // called.
            var name = _sample ? "Sample" : Path.GetFileNameWithoutExtension(_drawing);
            var p = _shell.Project;
            // Hold the chosen drawing on a pending project that has none yet; otherwise start a
            // new project when work was already done or the drawing is a different one.
            if (p != null && !p.IsSingle && p.Done.Count == 0 && string.IsNullOrWhiteSpace(p.Drawing))
            { p.Drawing = _drawing; p.IsSample = _sample; }
            else if (p == null || p.Done.Count > 0
                || !string.Equals(p.Drawing, _drawing, StringComparison.OrdinalIgnoreCase))
                _shell.Project = ProjectState.Create(name, _drawing, _sample);
            _shell.ShowSettings();
        }

        private UIElement ResumeCard(ProjectState p)
        {
            // The step index is clamped to the last step for display only. For example, with 6
            // steps a NextIndex of 6 shows step 5. ShowRunning below still receives the raw
            // NextIndex.
            var step = ChainStep.All[Math.Min(p.NextIndex, ChainStep.All.Length - 1)];
            var col = new StackPanel();
            col.Children.Add(Ui.H2("پروژهٔ نیمه‌تمام: " + p.Name));
            var doneShort = p.Done.Count > 0
                ? "«" + string.Join("»، «", p.Done.OrderBy(d => d.Index).Select(d => ChainStep.All[d.Index].Short)) + "» به پایان رسیده است. "
                : "";
            col.Children.Add(Ui.Muted(doneShort + "اجرا از «" + step.Title + "» ادامه می‌یابد؛ مراحل انجام‌شده تکرار نمی‌شوند.", 13.5));
            col.Children.Add(Ui.Buttons(
                Ui.Primary("ادامه از «" + step.Short + "»", () =>
                {
                    // The project must be set on the shell before the page switches, because the
                    // next page works on _shell.Project.
                    _shell.Project = p;
                    _shell.ShowRunning(p.NextIndex);
                }),
                Ui.Outline("تنظیمات همین پروژه", () => { _shell.Project = p; _shell.ShowSettings(); })));
            return Ui.Card(col, Theme.WarnSoft, Theme.Hex("#EAD9A6"));
        }
    }
}
