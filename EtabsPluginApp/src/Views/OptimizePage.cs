/*
 * Lets the user choose between a full package-repair optimization (mode "optimize") and an
 * own-model run (mode "dominance"), enter concrete and steel prices, and then start or resume a
 * DeltaVerify job whose progress is shown on a five-step stepper. RunAsync checks the model, the
 * plan gate and the tools, makes a timestamped work folder, and hooks the run's log, phase and
 * job-id callbacks back onto the UI thread through the Dispatcher. ResumeAsync does the same for a
 * job that CheckPendingAsync finds on the first Loaded. Both end in FinishRun, which paints
 * cancellation, failure or success, reveals the report and save buttons, and builds KPI cards from
 * summary.csv. The shared _running flag blocks overlapping runs, mode changes and back navigation,
 * and _cachedBundle keeps the last prepared bundle so a failed send can be retried without
 * preparing the model again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ETABS.Desktop.Platform;
using EtabsPlugin.App.Services;

namespace EtabsPlugin.App.Views
{
    /// <summary>Option Optimize as a 5-step visual flowchart:
    /// preparing → sending → cloud optimization → applying in ETABS → final report. Supports clear user
    /// choice between "Automatic package repair + Optimize" (the recommended default) and
    /// "Own Model Optimization" (lighter guarantee, lower price), plus concrete/steel price
    /// inputs.</summary>
    public class OptimizePage : ScrollViewer
    {
        /// <summary>
        /// The host window supplies Project, Settings, the Running flag and ShowDrawing for going
        /// back.
        /// </summary>
        private readonly ShellWindow _shell;
        /// <summary>
        /// The model path passed in; CurrentModelPath falls back to it when the project has no
        /// existing own model.
        /// </summary>
        private readonly string _model;
        /// <summary>
        /// Only the mode cards change it, and only while no run is active; RunAsync maps it to
        /// DeltaVerify.Mode.
        /// </summary>
        private bool _isDom;   // false = full package repair + optimize, true = own model only

        // --- Mode picker ---
        private readonly Border _cardPack;
        private readonly Border _cardDom;
        /// <summary>
        /// These wrap the two cards; SetBusy disables them during a run, and their click handlers
        /// also check _running.
        /// </summary>
        private readonly Button _btnPickPack;
        private readonly Button _btnPickDom;

        // --- Price inputs ---
        private readonly TextBox _tbConc = new TextBox
        {
            Text = "5000000", Width = 140, FontSize = 13.5, Padding = new Thickness(8, 5, 8, 5),
            FlowDirection = FlowDirection.LeftToRight,
        };
        /// <summary>
        /// The initial texts of both price boxes equal the fallbacks RunAsync gives ParsePrice, so
        /// blank, unparseable or non-positive input behaves like the default.
        /// </summary>
        private readonly TextBox _tbSteel = new TextBox
        {
            Text = "105000", Width = 140, FontSize = 13.5, Padding = new Thickness(8, 5, 8, 5),
            FlowDirection = FlowDirection.LeftToRight,
        };

        // --- Flowchart: 5 steps ---
        private readonly ContentControl _pendingBanner = new ContentControl();
        /// <summary>
        /// These are parallel per-step arrays (index 0..4) filled by BuildStepper and recoloured by
        /// PaintStepper; the static StepTitles is initialised before any instance, so its Length is
        /// available here.
        /// </summary>
        private readonly Border[] _stepDots = new Border[StepTitles.Length];
        private readonly TextBlock[] _stepNums = new TextBlock[StepTitles.Length];
        private readonly TextBlock[] _stepLabels = new TextBlock[StepTitles.Length];
        /// <summary>
        /// Percent scale: the code sets fixed milestones (10, 15, 45, 60, 82, 92, 100), and
        /// AddCleanEvent nudges it up by 2 for each server line, never past 80.
        /// </summary>
        private readonly ProgressBar _progress = new ProgressBar { Minimum = 0, Maximum = 100, Value = 0, Height = 8, Margin = new Thickness(0, 6, 0, 12) };
        private readonly TextBlock _status = new TextBlock { Text = "آمادهٔ شروع", FontWeight = FontWeights.SemiBold, FontSize = 14, TextWrapping = TextWrapping.Wrap };
        private readonly TextBlock _subStatus = Ui.Muted("روش بهینه\u200Cسازی و قیمت مصالح را بررسی کرده و روی «شروع بهینه\u200Cسازی» کلیک کنید.", 12.8);
        private readonly TextBlock _trackText = new TextBlock { FontSize = 12, FontFamily = new FontFamily("Consolas"), FlowDirection = FlowDirection.LeftToRight };
        /// <summary>
        /// Stays collapsed until SetTrackCode gets a non-blank track code.
        /// </summary>
        private readonly Border _trackPill;
        /// <summary>
        /// A rolling list of at most five filtered log messages, managed by AddCleanEvent.
        /// </summary>
        private readonly StackPanel _events = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        /// <summary>
        /// Holds the three result cards from BuildKpiCards and is cleared at the start of every
        /// run.
        /// </summary>
        private readonly ContentControl _kpiHost = new ContentControl();
        /// <summary>
        /// Holds the failure note from ShowFail and is cleared at the start of every run.
        /// </summary>
        private readonly ContentControl _verdict = new ContentControl();
        private readonly Button _back;
        private readonly Button _start;
        private readonly Button _retrySend;
        private readonly Button _open;
        private readonly Button _saveModel;
        private readonly Button _stop;

        /// <summary>
        /// WPF can raise Loaded again each time the page re-enters the visual tree, so this flag
        /// keeps the pending check to one call.
        /// </summary>
        private bool _checkedPending;
        /// <summary>
        /// Set at the start of RunAsync or ResumeAsync and cleared in FinishRun (or in
        /// ResumeAsync's own folder-failure path).
        /// </summary>
        private bool _running;
        /// <summary>
        /// The current run; RunAsync reads its LastBundleDir after the await.
        /// </summary>
        private DeltaVerify _run;
        /// <summary>
        /// Set by FinishRun; OpenReport and SaveModel check again that these files exist before
        /// using them.
        /// </summary>
        private string _report;
        private string _finalModel;
        /// <summary>
        /// Bundle folder of the last prepared run. It is kept after a failure so the retry button
        /// can pass it back as CachedBundle, and it is cleared on success.
        /// </summary>
        private string _cachedBundle;
        /// <summary>
        /// The last non-blank track code; ShowFail quotes it in the support hint.
        /// </summary>
        private string _lastTrackCode;

        /// <summary>
        /// Builds the whole page in code: a header, a slot for the pending banner, the mode and
        /// price card, then the flow card with stepper, progress bar, status box, KPI and verdict
        /// hosts, and footer buttons.
        /// </summary>
        public OptimizePage(ShellWindow shell, string model)
        {
            _shell = shell;
            _model = model;
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;

            var stack = new StackPanel { Margin = new Thickness(32, 24, 32, 32), MaxWidth = 840, HorizontalAlignment = HorizontalAlignment.Left };

            var head = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            // Shows only the file name of the model passed in, not its full path.
            var pill = Ui.Pill("مدل انتخاب\u200Cشده: " + Path.GetFileName(model), Theme.Pri, Theme.PriSoft);
            DockPanel.SetDock(pill, Dock.Left);
            head.Children.Add(pill);
            var titles = new StackPanel();
            titles.Children.Add(Ui.H1("بهینه\u200Cسازی هوشمند سازه"));
            titles.Children.Add(Ui.Muted("فایل اصلی شما هیچ تغییری نمی\u200Cکند؛ نتیجه روی یک کپی تازه از مدل اعمال می\u200Cشود.", 13.5));
            head.Children.Add(titles);
            stack.Children.Add(head);

            stack.Children.Add(_pendingBanner);

            // --- Mode picker ---
            var modeCard = new StackPanel();
            modeCard.Children.Add(new TextBlock { Text = "۱. انتخاب روش بهینه\u200Cسازی و قیمت مصالح", FontWeight = FontWeights.Bold, FontSize = 14.5, Margin = new Thickness(0, 0, 0, 10) });
            // Two equal star columns with a 12-pixel gutter; the cards go in columns 0 and 2.
            var modeGrid = new Grid();
            modeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            modeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            modeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _cardPack = BuildModeCard("بهینه\u200Cسازی کامل آیین\u200Cنامه\u200Cای", "پیشنهادی", Theme.Pri, Theme.PriSoft,
                "ایرادهای آیین\u200Cنامه\u200Cای و پک را برطرف می\u200Cکند و سپس کل سازه را با کمترین هزینه سبک\u200Cسازی می\u200Cکند.");
            _cardDom = BuildModeCard("سبک\u200Cسازی بر مبنای فایل خودم", "تضمینی ارزان\u200Cتر", Theme.Ok, Theme.OkSoft,
                "بدون اینکه هیچ کنترلی از فایل فعلی شما بدتر شود، هزینهٔ بتن و میلگرد را کاهش می\u200Cدهد.");
            // Clicks are ignored while a run is active, so the mode sent to the server cannot
            // change under it.
            _btnPickPack = WrapCardButton(_cardPack, () => { if (!_running) { _isDom = false; PaintModeCards(); } });
            _btnPickDom = WrapCardButton(_cardDom, () => { if (!_running) { _isDom = true; PaintModeCards(); } });
            Grid.SetColumn(_btnPickPack, 0);
            Grid.SetColumn(_btnPickDom, 2);
            modeGrid.Children.Add(_btnPickPack);
            modeGrid.Children.Add(_btnPickDom);
            modeCard.Children.Add(modeGrid);
            modeCard.Children.Add(new Border { Height = 1, Background = Theme.B(Theme.Line), Margin = new Thickness(0, 12, 0, 12) });
            var priceRow = new WrapPanel();
            priceRow.Children.Add(new TextBlock { Text = "قیمت هر مترمکعب بتن (تومان):", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0), FontSize = 13, Foreground = Theme.B(Theme.Muted) });
            priceRow.Children.Add(_tbConc);
            priceRow.Children.Add(new TextBlock { Text = "   قیمت هر کیلوگرم میلگرد (تومان):", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 8, 0), FontSize = 13, Foreground = Theme.B(Theme.Muted) });
            priceRow.Children.Add(_tbSteel);
            modeCard.Children.Add(priceRow);
            stack.Children.Add(Ui.Card(modeCard));

            // --- Flowchart + progress + outcome ---
            var flow = new StackPanel();
            var flowHead = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
            _trackPill = new Border
            {
                Background = Theme.B(Theme.Bg), BorderBrush = Theme.B(Theme.Line), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 3, 10, 3),
                Visibility = Visibility.Collapsed, Child = _trackText, VerticalAlignment = VerticalAlignment.Center,
            };
            DockPanel.SetDock(_trackPill, Dock.Left);
            flowHead.Children.Add(_trackPill);
            flowHead.Children.Add(new TextBlock { Text = "۲. وضعیت اجرا و پیشرفت", FontWeight = FontWeights.Bold, FontSize = 14.5, VerticalAlignment = VerticalAlignment.Center });
            flow.Children.Add(flowHead);
            flow.Children.Add(BuildStepper());
            flow.Children.Add(_progress);
            var statusBox = new StackPanel();
            statusBox.Children.Add(_status);
            statusBox.Children.Add(_subStatus);
            statusBox.Children.Add(_events);
            flow.Children.Add(new Border
            {
                Background = Theme.B(Theme.Bg), BorderBrush = Theme.B(Theme.Line), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 10, 14, 10), Child = statusBox,
            });
            flow.Children.Add(_kpiHost);
            flow.Children.Add(_verdict);

            // Going back is ignored mid-run, since the run's callbacks still update this page.
            _back = Ui.Outline("→ بازگشت", () => { if (!_running) _shell.ShowDrawing(); });
            // Start does a full run. Retry calls RunAsync(true), which reuses _cachedBundle when
            // one is held.
            _start = Ui.Primary("شروع بهینه\u200Cسازی", () => RunAsync(false));
            _retrySend = Ui.Primary("تلاش مجدد برای ارسال", () => RunAsync(true));
            // Retry, report, save and stop start hidden; SetBusy and FinishRun show them as the
            // run state requires.
            _retrySend.Visibility = Visibility.Collapsed;
            _open = Ui.Primary("مشاهده گزارش مقایسه\u200Cای", OpenReport);
            _open.Visibility = Visibility.Collapsed;
            _saveModel = Ui.Outline("ذخیرهٔ فایل نهایی…", SaveModel);
            _saveModel.Visibility = Visibility.Collapsed;
            _stop = Ui.Outline("توقف", Stop);
            _stop.Visibility = Visibility.Collapsed;
            flow.Children.Add(Ui.Footer(_back, Ui.Buttons(_start, _retrySend, _open, _saveModel, _stop)));
            stack.Children.Add(Ui.Card(flow));

            Content = stack;
            // Initial paint: _isDom is false, so the full-repair card is highlighted;
            // PaintStepper(0, 0, false) greys every step because no step number is 0 or below.
            PaintModeCards();
            PaintStepper(0, 0, false);
            // An async lambda on Loaded; the flag is set before the await, so a second Loaded
            // during the check does not start another one.
            Loaded += async (_, __) => { if (_checkedPending) return; _checkedPending = true; await CheckPendingAsync(); };
        }

        /// <summary>
        /// The array order defines step numbers 1..5, which PaintStepper, OnPhase, ShowFail and the
        /// run methods all use.
        /// </summary>
        private static readonly string[] StepTitles =
        {
            "آماده\u200Cسازی مدل",
            "ارسال به سرور",
            "بهینه\u200Cسازی ابری",
            "اعمال در ایتبس",
            "گزارش نهایی",
        };

        /// <summary>
        /// The badge docks left and the title fills the rest. The 2-pixel border lets
        /// PaintModeCards show the selection by recolouring the border and fill alone.
        /// </summary>
        private static Border BuildModeCard(string title, string badgeText, Color badgeFg, Color badgeBg, string desc)
        {
            var stack = new StackPanel();
            var head = new DockPanel { Margin = new Thickness(0, 0, 0, 5) };
            var badge = Ui.Pill(badgeText, badgeFg, badgeBg);
            badge.Margin = new Thickness(0);
            DockPanel.SetDock(badge, Dock.Left);
            head.Children.Add(badge);
            head.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.Bold, FontSize = 14, VerticalAlignment = VerticalAlignment.Center });
            stack.Children.Add(head);
            stack.Children.Add(Ui.Muted(desc, 12.5));
            return new Border
            {
                Background = Theme.B(Theme.Win), BorderBrush = Theme.B(Theme.Line), BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 12, 14, 12), Child = stack,
            };
        }

        /// <summary>
        /// FindResource throws if "LinkButtonStyle" is not in the application resources. The
        /// stretch alignments make the card fill its grid column.
        /// </summary>
        private static Button WrapCardButton(Border card, Action click)
        {
            var b = new Button
            {
                Content = card, Style = (Style)Application.Current.FindResource("LinkButtonStyle"),
                HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch,
            };
            b.Click += (_, __) => click();
            return b;
        }

        /// <summary>
        /// The selected card gets the Pri border and PriSoft fill, and the other card gets Line and
        /// Win.
        /// </summary>
        private void PaintModeCards()
        {
            _cardPack.BorderBrush = Theme.B(_isDom ? Theme.Line : Theme.Pri);
            _cardPack.Background = Theme.B(_isDom ? Theme.Win : Theme.PriSoft);
            _cardDom.BorderBrush = Theme.B(_isDom ? Theme.Pri : Theme.Line);
            _cardDom.Background = Theme.B(_isDom ? Theme.PriSoft : Theme.Win);
        }

        /// <summary>The 5-step flowchart: numbered dots in a row with a label under
        /// each. All steps are always visible and simply fill in as the run progresses.</summary>
        private UIElement BuildStepper()
        {
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            // One star column per title, so the five steps share the width evenly; each cell's dot
            // and label references are kept for PaintStepper.
            for (int i = 0; i < StepTitles.Length; i++)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var cell = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
                var numText = new TextBlock { Text = ChainRunner.Num(i + 1), FontSize = 12, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                var dot = new Border
                {
                    Width = 28, Height = 28, CornerRadius = new CornerRadius(14),
                    Background = Theme.B(Theme.Line), Child = numText, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 4),
                };
                var label = new TextBlock { Text = StepTitles[i], FontSize = 11.5, Foreground = Theme.B(Theme.Muted), TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap };
                _stepDots[i] = dot; _stepNums[i] = numText; _stepLabels[i] = label;
                cell.Children.Add(dot);
                cell.Children.Add(label);
                Grid.SetColumn(cell, i);
                grid.Children.Add(cell);
            }
            return grid;
        }

        /// <summary>
        /// Step i+1 is done when it is at most doneCount, active when it equals activeIndex, and
        /// idle otherwise; done wins over active. For example, (2, 3, false) ticks steps 1–2,
        /// highlights 3 and greys 4–5, and (5, 0, false) ticks all five.
        /// </summary>
        private void PaintStepper(int doneCount, int activeIndex, bool isError)
        {
            for (int i = 0; i < StepTitles.Length; i++)
            {
                int stepNum = i + 1;
                if (stepNum <= doneCount)
                {
                    _stepDots[i].Background = Theme.B(Theme.Ok);
                    _stepNums[i].Foreground = Brushes.White;
                    _stepNums[i].Text = "✓";
                    _stepLabels[i].Foreground = Theme.B(Theme.Ok);
                    _stepLabels[i].FontWeight = FontWeights.SemiBold;
                }
                else if (stepNum == activeIndex)
                {
                    // In the error case the active dot and label use the same red hex colour, and
                    // the number is replaced by "!".
                    _stepDots[i].Background = Theme.B(isError ? Theme.Hex("#B3261E") : Theme.Pri);
                    _stepNums[i].Foreground = Brushes.White;
                    _stepNums[i].Text = isError ? "!" : ChainRunner.Num(stepNum);
                    _stepLabels[i].Foreground = Theme.B(isError ? Theme.Hex("#B3261E") : Theme.Pri);
                    _stepLabels[i].FontWeight = FontWeights.Bold;
                }
                else
                {
                    _stepDots[i].Background = Theme.B(Theme.Line);
                    _stepNums[i].Foreground = Theme.B(Theme.Muted);
                    // Restores the numeral, because an earlier paint may have left "✓" or "!" on
                    // this dot.
                    _stepNums[i].Text = ChainRunner.Num(stepNum);
                    _stepLabels[i].Foreground = Theme.B(Theme.Muted);
                    _stepLabels[i].FontWeight = FontWeights.Normal;
                }
            }
        }

        /// <summary>
        /// Derives the short code from the job id; a blank code leaves both the pill and
        /// _lastTrackCode unchanged.
        /// </summary>
        private void SetTrackCode(string jobId)
        {
            string code = DeltaVerify.TrackCodeOf(jobId);
            if (string.IsNullOrWhiteSpace(code)) return;
            _lastTrackCode = code;
            _trackText.Text = "کد پیگیری: " + code;
            _trackPill.Visibility = Visibility.Visible;
        }

        /// <summary>Detects an in-flight/finished optimization and offers
        /// to pick up where it left off instead of starting a new run.</summary>
        private async Task CheckPendingAsync()
        {
            // Resuming works only through the server, so without it no banner is shown.
            if (!DeltaServerClient.Configured) return;
            // Two sources: jobs recorded locally, and the server's pending list for this install,
            // which is queried only when a licence is present.
            var localList = DeltaPendingStore.Load();
            var lic = AppServices.CurrentLicense;
            var serverPending = lic != null
                ? await DeltaServerClient.PendingAsync(lic.InstallId)
                : new List<DeltaJobStatus>();

            // Defaults: the model is the current one and the kind is "optimize", unless a matching
            // job supplies better values.
            string foundJobId = null, foundModel = CurrentModelPath(), foundKind = "optimize", foundMsg = "";
            foreach (var st in serverPending)
            {
                // The first server job whose status is done, running or queued wins, and the loop
                // stops there; any other status is skipped.
                if (st.Status == "done" || st.Status == "running" || st.Status == "queued")
                {
                    foundJobId = st.Id;
                    foundKind = st.Kind ?? "optimize";
                    foundMsg = st.Status == "done"
                        ? "نتیجهٔ بهینه\u200Cسازی قبلی (" + (st.ModelName ?? DeltaVerify.TrackCodeOf(st.Id)) + ") روی سرور آمادهٔ دریافت است."
                        : "یک کار بهینه\u200Cسازی قبلی (" + (st.ModelName ?? DeltaVerify.TrackCodeOf(st.Id)) + ") روی سرور در حال اجراست.";
                    // A local record with the same job id (case-insensitive) and an existing model
                    // file overrides the model path; if several match, the last one wins.
                    foreach (var pj in localList)
                        if (string.Equals(pj.JobId, st.Id, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(pj.ModelPath) && File.Exists(pj.ModelPath))
                            foundModel = pj.ModelPath;
                    break;
                }
            }
            // The fallback asks the server about the first local entry only. An inactive status
            // removes it from the store, and an exception keeps it for a later check.
            if (foundJobId == null && localList.Count > 0)
            {
                var first = localList[0];
                try
                {
                    var st = await DeltaServerClient.StatusAsync(first.JobId);
                    if (st.Status == "done" || st.Status == "running" || st.Status == "queued")
                    {
                        foundJobId = first.JobId;
                        foundKind = first.Kind ?? "optimize";
                        if (!string.IsNullOrWhiteSpace(first.ModelPath) && File.Exists(first.ModelPath)) foundModel = first.ModelPath;
                        foundMsg = st.Status == "done"
                            ? "نتیجهٔ بهینه\u200Cسازی قبلی (" + Path.GetFileName(foundModel) + ") روی سرور آمادهٔ دریافت است."
                            : "یک کار بهینه\u200Cسازی قبلی روی سرور در حال اجراست.";
                    }
                    else DeltaPendingStore.Remove(first.JobId);
                }
                catch { /* offline — keep it */ }
            }
            if (foundJobId == null) return;

            var row = new DockPanel();
            // The button captures the found id, model and kind, so the resume uses the values
            // found here even if the page state changes later.
            var getBtn = Ui.Primary("دریافت و اعمال نتیجه", () => ResumeAsync(foundJobId, foundModel, foundKind));
            DockPanel.SetDock(getBtn, Dock.Left);
            row.Children.Add(getBtn);
            var col = new StackPanel { Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
            col.Children.Add(new TextBlock { Text = foundMsg, FontSize = 13.5, FontWeight = FontWeights.SemiBold, Foreground = Theme.B(Theme.Ok), TextWrapping = TextWrapping.Wrap });
            // Shows the short track code under the message.
            col.Children.Add(Ui.Muted("کد پیگیری: " + DeltaVerify.TrackCodeOf(foundJobId) + " — تا ۴ روز روی سرور نگهداری می\u200Cشود.", 12));
            row.Children.Add(col);
            _pendingBanner.Content = new Border
            {
                Background = Theme.B(Theme.OkSoft), BorderBrush = Theme.B(Theme.Ok), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 11, 14, 11), Margin = new Thickness(0, 0, 0, 14), Child = row,
            };
        }

        /// <summary>
        /// Uses the project's OwnModel when it is set and the file exists, and otherwise the model
        /// passed to the constructor.
        /// </summary>
        private string CurrentModelPath()
        {
            var p = _shell.Project;
            return (p != null && !string.IsNullOrWhiteSpace(p.OwnModel) && File.Exists(p.OwnModel)) ? p.OwnModel : _model;
        }

        /// <summary>
        /// Removes Latin and Arabic commas, then parses with the invariant culture. For example,
        /// "5,000,000" gives 5000000, while "", "abc", "0" and "-3" all return the fallback,
        /// because only values above zero are accepted.
        /// </summary>
        private double ParsePrice(TextBox tb, double fallback)
        {
            if (double.TryParse((tb.Text ?? "").Replace(",", "").Replace("،", "").Trim(),
                NumberStyles.Float, CultureInfo.InvariantCulture, out double v) && v > 0) return v;
            return fallback;
        }

        /// <summary>
        /// Resumes a server job. _running is set before any await, the banner and old outputs are
        /// cleared, and the stepper shows steps 1–2 done and 3 active at 60%.
        /// </summary>
        private async Task ResumeAsync(string jobId, string model, string kind)
        {
            if (_running) return;
            _running = true;
            _pendingBanner.Content = null;
            _events.Children.Clear();
            _kpiHost.Content = null;
            _verdict.Content = null;
            SetTrackCode(jobId);
            // Clears a cancel request left over from an earlier Stop, so this run starts
            // uncancelled.
            PluginRunner.CancelRequested = false;
            SetBusy(true);
            PaintStepper(2, 3, false);
            _progress.Value = 60;
            _status.Text = "در حال دریافت نتیجه از سرور…";
            _subStatus.Text = "لطفاً کمی صبر کنید تا نتیجه دریافت و روی کپی مدل اعمال شود.";
            // A per-run folder under AppPaths.Data/delta, named from local time as
            // yyyyMMdd-HHmmss.
            string work = Path.Combine(AppPaths.Data, "delta", DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            try { Directory.CreateDirectory(work); }
            catch (Exception ex) { ShowFail("پوشهٔ کار ساخته نشد: " + ex.Message, 1); SetBusy(false); _running = false; return; }

            // Settings values come from the pack of the third chain step, the same lookup RunAsync
            // uses; a missing pack sends null values.
            var optPack = _shell.Settings.Pack(ChainStep.All[2].PackId);
            var values = optPack != null ? _shell.Settings.ValuesFor(optPack, _shell.Project) : null;
            // Log lines and phases can arrive off the UI thread, so each is queued onto the
            // Dispatcher before it touches controls.
            _run = new DeltaVerify(work, line => Dispatcher.BeginInvoke(new Action(() => AddCleanEvent(line))));
            _run.Phase += i => Dispatcher.BeginInvoke(new Action(() => OnPhase(i)));
            var res = await _run.ResumeJobAsync(jobId, model, values, kind);
            // allowRetry is false because a resumed job has no bundle prepared by this page to
            // resend.
            FinishRun(res, false);
        }

        /// <summary>
        /// Checks run in this order: no active run, model file exists, plan gate, export tool, then
        /// a local engine only when no server is configured, then the work folder. Each failure
        /// shows at step 1 and returns before _running is set, so there is no busy state to undo.
        /// </summary>
        private async Task RunAsync(bool retryUploadOnly)
        {
            if (_running) return;
            var project = _shell.Project;
            string model = CurrentModelPath();
            if (string.IsNullOrWhiteSpace(model) || !File.Exists(model)) { ShowFail("فایل مدل پیدا نشد.", 1); return; }
            // The gate receives the project's site id (or null) and a fresh id made of the first 8
            // of the 32 hex digits of a GUID in "N" format.
            var gate = await PlanGate.CheckOptimizeAsync(project == null ? null : project.EnsureSiteId(), Guid.NewGuid().ToString("N").Substring(0, 8));
            if (!gate.Allowed) { ShowFail(gate.Message, 1); return; }
            if (DeltaConnector.ExportExe == null) { ShowFail("ابزار آماده\u200Cسازی مدل پیدا نشد. لطفاً برنامه را دوباره نصب کنید.", 1); return; }
            // When the server is configured the optimization runs there, so no local
            // calculation engine is needed.
            if (!DeltaServerClient.Configured && DeltaConnector.DesignExe == null)
            { ShowFail(DeltaConnector.MissingMessage, 1); return; }

            var optPack = _shell.Settings.Pack(ChainStep.All[2].PackId);
            var values = optPack != null ? _shell.Settings.ValuesFor(optPack, project) : null;
            string work = Path.Combine(AppPaths.Data, "delta", DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            try { Directory.CreateDirectory(work); }
            catch (Exception ex) { ShowFail("پوشهٔ کار ساخته نشد: " + ex.Message, 1); return; }

            // From here the UI stays locked until FinishRun.
            _running = true;
            _events.Children.Clear();
            _kpiHost.Content = null;
            _verdict.Content = null;
            _retrySend.Visibility = Visibility.Collapsed;
            PluginRunner.CancelRequested = false;
            SetBusy(true);
            PaintStepper(0, 1, false);
            _progress.Value = 10;
            _status.Text = retryUploadOnly ? "در حال ارسال مجدد بستهٔ آماده به سرور…" : "در حال آماده\u200Cسازی مدل…";
            _subStatus.Text = retryUploadOnly ? "لطفاً چند لحظه صبر کنید." : "مدل در پس\u200Cزمینه (بدون باز شدن پنجرهٔ ایتبس) در حال آماده\u200Cسازی است؛ لطفاً کمی صبر کنید.";

            _run = new DeltaVerify(work, line => Dispatcher.BeginInvoke(new Action(() => AddCleanEvent(line))));
            _run.Phase += i => Dispatcher.BeginInvoke(new Action(() => OnPhase(i)));
            // Only a fresh run reports its job id this way; the track code shows as soon as the
            // server assigns one.
            _run.JobIdReady += id => Dispatcher.BeginInvoke(new Action(() => SetTrackCode(id)));
            _run.Mode = _isDom ? "dominance" : "optimize";
            // The prices are read at start, and SetBusy then disables the boxes, so edits cannot
            // reach a run already in progress.
            _run.ConcretePriceM3 = ParsePrice(_tbConc, 5000000);
            _run.SteelPriceKg = ParsePrice(_tbSteel, 105000);
            // The cached bundle is reused only on a retry; a normal start always prepares the
            // model again.
            if (retryUploadOnly && !string.IsNullOrWhiteSpace(_cachedBundle))
                _run.CachedBundle = _cachedBundle;
            // Gives the run a wall-design pause. It returns true only when the pause window
            // answers "done" (case-insensitive); any other answer, including null, gives false.
            _run.WallDesign = modelPath => string.Equals(
                WallDesignPauseWindow.Ask(new PauseRequest { Kind = "walldesign", Model = Path.GetFileName(modelPath), ModelPath = modelPath, Piers = 0, Attempt = 1, SaveAndClose = true }),
                "done", StringComparison.OrdinalIgnoreCase);
            var res = await _run.RunAsync(model, values);
            // Stored before FinishRun even when the run failed, so FinishRun can offer a retry.
            if (!string.IsNullOrWhiteSpace(_run.LastBundleDir)) _cachedBundle = _run.LastBundleDir;
            FinishRun(res, true);
        }

        /// <summary>
        /// There are three outcomes. Cancelled resets to idle. A non-null Reason is a failure shown
        /// at step 2, with step 1 ticked. Otherwise the run succeeded. Retry is offered only when
        /// allowed and the cached bundle still holds manifest.json.
        /// </summary>
        private void FinishRun(DeltaRunResult res, bool allowRetry)
        {
            _running = false;
            SetBusy(false);
            if (res.Cancelled)
            {
                PaintStepper(0, 0, false);
                _progress.Value = 0;
                _status.Text = "عملیات متوقف شد.";
                _subStatus.Text = "در صورت تمایل می\u200Cتوانید دوباره شروع کنید.";
                return;
            }
            if (res.Reason != null)
            {
                bool canRetry = allowRetry && !string.IsNullOrWhiteSpace(_cachedBundle) && File.Exists(Path.Combine(_cachedBundle, "manifest.json"));
                if (canRetry) _retrySend.Visibility = Visibility.Visible;
                ShowFail(res.Reason + (canRetry ? "\nبستهٔ مدل ذخیره مانده است؛ بدون بازکردن مجدد ETABS می\u200Cتوانید «تلاش مجدد برای ارسال» را بزنید." : ""), 2);
                return;
            }

            // A successful send makes the cached bundle unnecessary, so the retry button hides.
            _cachedBundle = null;
            _retrySend.Visibility = Visibility.Collapsed;
            // A finished run marks the optimization step of the project done.
            try { _shell.Project?.MarkDone(ChainStep.All[2].Index); }
            catch (Exception ex) { AppLog.Write("project: " + ex.Message); }
            // The report and summary are expected in the run's Design folder; each button appears
            // only if its file exists.
            _report = Path.Combine(res.Design ?? "", "report.html");
            _open.Visibility = File.Exists(_report) ? Visibility.Visible : Visibility.Collapsed;
            _finalModel = res.FinalModel;
            _saveModel.Visibility = !string.IsNullOrWhiteSpace(_finalModel) && File.Exists(_finalModel) ? Visibility.Visible : Visibility.Collapsed;
            PaintStepper(5, 0, false);
            _progress.Value = 100;
            // A missing verdict counts as passed.
            bool ok = res.Verdict == null || res.Verdict.Ok;
            _status.Text = ok ? "بهینه\u200Cسازی با موفقیت انجام شد!" : "بهینه\u200Cسازی انجام شد (با چند مورد نیازمند بررسی مهندس)";
            _subStatus.Text = "تغییرات روی کپی تازهٔ مدل اعمال شد. اکنون می\u200Cتوانید گزارش مقایسه\u200Cای را ببینید یا فایل نهایی را ذخیره کنید.";
            BuildKpiCards(Path.Combine(res.Design ?? "", "summary.csv"), ok);
        }

        /// <summary>
        /// Reads summary.csv as key,value lines split at the first comma. The "mode" line is kept
        /// as text; other values are parsed invariant, unparseable ones are skipped, and a repeated
        /// key keeps its last value. Missing keys read as 0.
        /// </summary>
        private void BuildKpiCards(string summaryCsv, bool ok)
        {
            if (!File.Exists(summaryCsv)) return;
            try
            {
                var map = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                string summaryMode = "";
                foreach (var l in File.ReadAllLines(summaryCsv))
                {
                    var kv = l.Split(new[] { ',' }, 2);
                    if (kv.Length < 2) continue;
                    if (kv[0].Trim() == "mode") { summaryMode = kv[1].Trim(); continue; }
                    if (double.TryParse(kv[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) map[kv[0].Trim()] = d;
                }
                Func<string, double> g = k => map.TryGetValue(k, out double v) ? v : 0.0;
                // Concrete totals include walls, and steel totals include ties and beam ties;
                // index 0 is before the run and 1 is after.
                double conc0 = g("concrete0") + g("walls0"), conc1 = g("concrete1") + g("walls1");
                double steel0 = g("steel0") + g("ties0") + g("beamties0"), steel1 = g("steel1") + g("ties1") + g("beamties1");
                double pc = g("concretePriceM3"), ps = g("steelPriceKg");
                double dSteelT = steel1 - steel0;
                // Steel is multiplied by 1000 before the per-kg price. Example: concrete 100→90 at
                // 5,000,000 and steel 10→9.5 at 105,000 gives 1,550,000,000 before and
                // 1,447,500,000 after, a saving of 102,500,000. A zero price gives 0.
                double savings = (pc > 0 && ps > 0) ? ((conc0 * pc + steel0 * 1000 * ps) - (conc1 * pc + steel1 * 1000 * ps)) : 0;
                var grid = new Grid { Margin = new Thickness(0, 12, 0, 4) };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                // A positive saving shows rounded with thousands separators, a negative one shows
                // the structural-fix text, and zero shows a dash.
                var k1 = MakeKpi("صرفه\u200Cجویی برآوردی مصالح", savings > 0 ? Math.Round(savings).ToString("#,0", CultureInfo.InvariantCulture) + " تومان" : (savings < 0 ? "اصلاح ایراد سازه" : "—"), savings > 0);
                // Zero or a decrease gets the minus sign, e.g. −0.5 t shows "−0.50 تن"; an
                // increase shows "+".
                var k2 = MakeKpi("تغییر مصرف فولاد", (dSteelT <= 0 ? "−" : "+") + Math.Abs(dSteelT).ToString("0.00", CultureInfo.InvariantCulture) + " تن", dSteelT <= 0);
                // The "dominance" mode, read from the summary and not from _isDom, picks its own
                // success wording.
                var k3 = MakeKpi("وضعیت نهایی", string.Equals(summaryMode, "dominance", StringComparison.OrdinalIgnoreCase)
                    ? (ok ? "غلبه تأیید شد ✓" : "نیازمند بررسی")
                    : (ok ? "کنترل\u200Cها تأیید شد ✓" : "نیازمند بررسی"), ok);
                Grid.SetColumn(k1, 0); Grid.SetColumn(k2, 2); Grid.SetColumn(k3, 4);
                grid.Children.Add(k1); grid.Children.Add(k2); grid.Children.Add(k3);
                _kpiHost.Content = grid;
            }
            catch { /* non-fatal */ }
        }

        /// <summary>
        /// Good values get the green text, fill and border; others use the neutral colours.
        /// </summary>
        private static Border MakeKpi(string label, string val, bool good)
        {
            var col = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            col.Children.Add(new TextBlock { Text = label, FontSize = 12, Foreground = Theme.B(Theme.Muted), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 4) });
            col.Children.Add(new TextBlock { Text = val, FontSize = 15.5, FontWeight = FontWeights.Bold, Foreground = Theme.B(good ? Theme.Ok : Theme.Ink), HorizontalAlignment = HorizontalAlignment.Center });
            return new Border
            {
                Background = Theme.B(good ? Theme.OkSoft : Theme.Bg), BorderBrush = Theme.B(good ? Theme.Hex("#A8D5B5") : Theme.Line),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 10, 12, 10), Child = col,
            };
        }

        /// <summary>
        /// Also sets the shell's Running flag. While busy, Start, the report and save buttons and
        /// the inputs are hidden or disabled, and Stop is shown; retry visibility is managed
        /// elsewhere.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _shell.Running = busy;
            _back.IsEnabled = !busy;
            _start.Visibility = busy ? Visibility.Collapsed : Visibility.Visible;
            _btnPickPack.IsEnabled = !busy;
            _btnPickDom.IsEnabled = !busy;
            _tbConc.IsEnabled = !busy;
            _tbSteel.IsEnabled = !busy;
            _stop.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            _stop.IsEnabled = busy;
            if (busy) { _open.Visibility = Visibility.Collapsed; _saveModel.Visibility = Visibility.Collapsed; }
        }

        /// <summary>
        /// Steps before the failed one are ticked and the failed one gets "!": failedStep 1 ticks
        /// none, and 2 ticks step 1. It does not clear _running; callers handle that.
        /// </summary>
        private void ShowFail(string text, int failedStep)
        {
            PaintStepper(Math.Max(0, failedStep - 1), failedStep, true);
            _status.Text = "فرآیند بهینه\u200Cسازی متوقف یا با خطا مواجه شد";
            _subStatus.Text = string.IsNullOrWhiteSpace(_lastTrackCode)
                ? "لطفاً دوباره تلاش کنید."
                : "در صورت نیاز، کد پیگیری «" + _lastTrackCode + "» را به پشتیبانی ارسال کنید.";
            _verdict.Content = Ui.Note(text, Theme.Warn, Theme.WarnSoft);
        }

        /// <summary>
        /// Maps run phases to the stepper and progress: 1 preparing, 2 cloud optimization with
        /// steps 1–2 done, 3 applying in ETABS, and 4 or more the report. Zero or negative phases
        /// change nothing.
        /// </summary>
        private void OnPhase(int i)
        {
            if (i == 1)
            {
                PaintStepper(0, 1, false);
                _progress.Value = 15;
                _status.Text = "در حال آماده\u200Cسازی مدل…";
                _subStatus.Text = "مدل در پس\u200Cزمینه (بدون باز شدن پنجرهٔ ایتبس) در حال آماده\u200Cسازی است؛ لطفاً کمی صبر کنید.";
            }
            else if (i == 2)
            {
                PaintStepper(2, 3, false);
                _progress.Value = 45;
                _status.Text = "در حال پردازش و بهینه\u200Cسازی روی سرور ابری…";
                _subStatus.Text = "لطفاً تا پایان پردازش سرور صبر کنید.";
            }
            else if (i == 3)
            {
                PaintStepper(3, 4, false);
                _progress.Value = 82;
                _status.Text = "در حال اعمال تغییرات روی کپی مدل در ETABS…";
                _subStatus.Text = "پنجرهٔ ETABS برای اعمال مقاطع جدید و تحلیل نهایی باز می\u200Cشود؛ لطفاً تا پایان کار آن را نبندید.";
            }
            else if (i >= 4)
            {
                PaintStepper(4, 5, false);
                _progress.Value = 92;
                // Only the main status changes here; the sub-status keeps the ETABS hint from
                // phase 3.
                _status.Text = "در حال نهایی\u200Cسازی گزارش…";
            }
        }

        /// <summary>
        /// Keeps only lines that start with one of the two five-character prefixes, and drops
        /// bundle, export-tool and local-path noise.
        /// </summary>
        private void AddCleanEvent(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return;
            string t = raw.Trim();
            if (!t.StartsWith("سرور:") && !t.StartsWith("دلتا:")) return;
            if (t.IndexOf("bundle ready", StringComparison.OrdinalIgnoreCase) >= 0 ||
                t.IndexOf("deltaexport", StringComparison.OrdinalIgnoreCase) >= 0 ||
                t.IndexOf("C:\\", StringComparison.OrdinalIgnoreCase) >= 0 ||
                t.IndexOf("بسته آماده است:", StringComparison.OrdinalIgnoreCase) >= 0) return;
            // Substring(5) removes the five-character prefix checked above.
            string msg = t.Substring(5).Trim();
            if (msg.Length == 0) return;
            if (t.StartsWith("سرور:"))
            {
                _status.Text = msg;
                // Server lines also become the main status and raise the bar by 2, up to 80: for
                // example 45→47 and 79→80, while 82 stays 82.
                if (_progress.Value < 80) _progress.Value = Math.Min(80, _progress.Value + 2);
            }
            // Drops the oldest entry so that at most five stay visible.
            if (_events.Children.Count >= 5) _events.Children.RemoveAt(0);
            _events.Children.Add(new TextBlock { Text = "•  " + DateTime.Now.ToString("HH:mm") + " — " + msg, FontSize = 12, Foreground = Theme.B(Theme.Muted), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
        }

        private void Stop()
        {
            // Sets the shared flag that each run clears at its start; the UI resets only when
            // FinishRun receives a Cancelled result.
            PluginRunner.CancelRequested = true;
            _status.Text = "در حال توقف…";
            // Disabled so repeated clicks do nothing while the stop takes effect.
            _stop.IsEnabled = false;
        }

        private void SaveModel()
        {
            // Does nothing unless FinishRun recorded a final model that still exists.
            if (string.IsNullOrWhiteSpace(_finalModel) || !File.Exists(_finalModel)) return;
            var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "مدل ایتبس (*.EDB)|*.EDB", FileName = "optimized.EDB", InitialDirectory = Path.GetDirectoryName(_finalModel) };
            if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
            // Overwrites the chosen file if it exists; copy errors go to a message box instead of
            // propagating.
            try { File.Copy(_finalModel, dlg.FileName, true); Ui.Reveal(dlg.FileName); }
            catch (Exception ex) { Ui.Say(Window.GetWindow(this), "ذخیره نشد: " + ex.Message); }
        }

        private void OpenReport()
        {
            // Checks that the report still exists, since it may have been removed after FinishRun.
            if (!string.IsNullOrWhiteSpace(_report) && File.Exists(_report)) Ui.Open(_report);
        }
    }
}
