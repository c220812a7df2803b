/*
 * Edits one sync job taken from DataContext: it pushes the job's values into the controls, writes
 * user edits back to the job, and keeps a summary and a detail panel of the automation settings
 * current. On Loaded, and after every DataContext change (deferred to Loaded priority),
 * HookEverythingUi drops any earlier subscription and subscribes to the current job's
 * PropertyChanged. It then fills each section while that section's silent flag is set, so the
 * controls' change handlers do not echo values back, and rebuilds the daily time rows. Edits
 * return through LostFocus and SelectionChanged handlers that parse the input, assign the model,
 * and re-push it so the controls show the stored value. Model changes refresh the summary and
 * detail text, and LogText changes auto-scroll the activity log while the user sits at its bottom.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace QuabeLio
{
    /// <summary>
    /// Main pane for ONE <see cref="SyncJobModel"/> (bound to the selected Job). Scroll through settings.
    /// </summary>
    public partial class SyncJobEditor : UserControl
    {
        /// <summary>
        /// Caps the number of daily time rows. AppendScheduleRow also uses it as the count of hour
        /// entries, so changing it changes the hour list as well.
        /// </summary>
        private const int MaxScheduleRowsUi = 24;
        /// <summary>
        /// True while HookEverythingUi sets ModeCombo's selection, so ModeCombo_OnSelectionChanged
        /// does not write the same mode back to the job.
        /// </summary>
        private bool _modeSilent;
        /// <summary>
        /// Each of these silent flags is raised by the matching Push…FromModel method while it
        /// fills controls. The handlers for that section return at once while it is set.
        /// </summary>
        private bool _watchUiSilent;
        private bool _manualDeferUiSilent;
        private bool _automationIdleUiSilent;
        private bool _twoWayUiSilent;
        /// <summary>
        /// True when the activity log is scrolled to, or within 4 units of, its bottom. Only then
        /// does new log text scroll it to the end.
        /// </summary>
        private bool _activityLogTailPin = true;
        /// <summary>
        /// While true, FlushScheduleTimesToModelFromUi and the row SelectionChanged handlers do
        /// nothing, so a half-built row list is never written to the job.
        /// </summary>
        private bool _suppressScheduleWrites;
        /// <summary>
        /// The job that actually holds our PropertyChanged subscription. Unhooking uses this
        /// instance, because DataContext may already point at a different job when unhooking runs.
        /// </summary>
        private SyncJobModel? _schedulePropsSubscribedJob;
        /// <summary>
        /// Created once in the constructor, so subscribing and unsubscribing use the same delegate.
        /// </summary>
        private readonly PropertyChangedEventHandler _schedulePropsChangedHandler;
        /// <summary>
        /// The ScrollViewer from the log TextBox's template, cached once found.
        /// ActivityLogScroll_Changed is attached to it.
        /// </summary>
        private ScrollViewer? _activityLogScrollViewer;
        /// <summary>
        /// Records whether TbActivityLog.Loaded is subscribed, so repeated hooks do not add the
        /// handler twice.
        /// </summary>
        private bool _activityLogScrollHookSubscribed;
        /// <summary>
        /// Used only as a comparison set. Excludes count as the default when they hold these same
        /// lines, ignoring case and order.
        /// </summary>
        private const string StockDefaultExcludePatternsText = "node_modules\r\n.git\r\nbin\r\nobj\r\n*.tmp\r\nThumbs.db";

        /// <summary>
        /// When the busy flag changes, the callback re-evaluates the Clear log and Swap buttons.
        /// Both are enabled only when not busy and a job is present.
        /// </summary>
        public static readonly DependencyProperty IsSyncOrAnalyzeBusyProperty =
            DependencyProperty.Register(
                nameof(IsSyncOrAnalyzeBusy),
                typeof(bool),
                typeof(SyncJobEditor),
                new PropertyMetadata(
                    false,
                    static (d, _) =>
                    {
                        if (d is SyncJobEditor editor)
                        {
                            editor.UpdateClearLogButtonEnabled();
                        }
                    }));

        public SyncJobEditor()
        {
            // The handler must be stored before anything can subscribe, and a readonly field can
            // only be assigned here.
            _schedulePropsChangedHandler = OnJobUiPropsChanged;
            InitializeComponent();

            // The order of these items is the index mapping used by ModeToIndex and IndexToMode.
            // Reordering them without changing both switches selects the wrong mode.
            ModeCombo.Items.Add("One-way backup");
            ModeCombo.Items.Add("One-way mirror");
            ModeCombo.Items.Add("Two-way merge");
            ModeCombo.Items.Add("Move (verify, delete source)");

            Loaded += (_, _) =>
            {
                HookEverythingUi();
                // forceDefaultWhenEmpty makes a job with no valid times show one 09:00 row. The
                // follow-up flush also writes that row into the job.
                RebuildDailyScheduleTimesUi(forceDefaultWhenEmpty: true);
                UpdateClearLogButtonEnabled();
            };
            // Unloading drops the job subscription and the log scroll hooks, so the job stops
            // calling into this control while it is not shown. Loaded hooks again.
            Unloaded += (_, _) => UnhookScheduleProps();
            DataContextChanged += (_, _) =>
            {
                // Runs at Loaded priority rather than inside the change notification. By then the
                // bindings for the new job have been applied and the log TextBox can be laid out.
                Dispatcher.BeginInvoke(
                    (Action)(() =>
                    {
                        HookEverythingUi();
                        RebuildDailyScheduleTimesUi(forceDefaultWhenEmpty: true);
                    }),
                    DispatcherPriority.Loaded);
            };
        }

        /// <summary>
        /// Negative offsets are clamped to 0. UpdateLayout forces layout right away, so a caller
        /// can read positions straight after the call.
        /// </summary>
        internal void SandboxScrollTo(double verticalOffset)
        {
            EditorScrollViewer.ScrollToVerticalOffset(Math.Max(0d, verticalOffset));
            UpdateLayout();
        }

        internal void SandboxSetQuickSettingsExpanded(bool expanded)
        {
            ExpQuickSettings.IsExpanded = expanded;
            UpdateLayout();
        }

        public bool IsSyncOrAnalyzeBusy
        {
            get => (bool)GetValue(IsSyncOrAnalyzeBusyProperty);
            set => SetValue(IsSyncOrAnalyzeBusyProperty, value);
        }

        /// <summary>
        /// Null whenever DataContext is not a SyncJobModel, which is why nearly every handler
        /// checks it first.
        /// </summary>
        private SyncJobModel? Job => DataContext as SyncJobModel;

        /// <summary>
        /// Reacts to changes on the subscribed job. LogText triggers a tail scroll. The listed
        /// settings rebuild the summary and detail panel. Every other property is ignored.
        /// </summary>
        private void OnJobUiPropsChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(SyncJobModel.LogText))
            {
                // Background priority lets the TextBox take the new text and lay it out first, so
                // ScrollToEnd sees the grown ScrollableHeight.
                Dispatcher.BeginInvoke(
                    (Action)MaybeTailScrollActivityLog,
                    DispatcherPriority.Background);
                return;
            }

            switch (e.PropertyName)
            {
                case nameof(SyncJobModel.ScheduleEnabled):
                case nameof(SyncJobModel.ScheduleTimesText):
                case nameof(SyncJobModel.WatchEnabled):
                case nameof(SyncJobModel.WatchPollMinutes):
                case nameof(SyncJobModel.WatchPollingInactiveMode):
                case nameof(SyncJobModel.TwoWayConflictResolution):
                case nameof(SyncJobModel.WatchMinChangeBytes):
                case nameof(SyncJobModel.ExcludePatternsText):
                case nameof(SyncJobModel.WatchInactiveQuietSeconds):
                case nameof(SyncJobModel.TwoWayTrashFolderName):
                case nameof(SyncJobModel.AllowlistPatternsText):
                case nameof(SyncJobModel.AutomationRunOnlyWhenIdleEnabled):
                case nameof(SyncJobModel.PostSyncIntegrityManifestEnabled):
                case nameof(SyncJobModel.AutomationMinUserIdleSeconds):
                case nameof(SyncJobModel.AutomationDeferCpuMaxPercent):
                case nameof(SyncJobModel.ManualDeferRecentSourceWrites):
                case nameof(SyncJobModel.ManualDeferRecentWriteSeconds):
                case nameof(SyncJobModel.ExcludeTempNamedFolders):
                case nameof(SyncJobModel.AllowlistExtensionsEnabled):
                case nameof(SyncJobModel.PostSyncIntegrityManifestFolderName):
                case nameof(SyncJobModel.Mode):
                case nameof(SyncJobModel.DisplayName):
                    // Queued at DataBind priority rather than run inline, so the job's own
                    // notification finishes before the panel is rebuilt from its properties.
                    Dispatcher.BeginInvoke(
                        (Action)(() =>
                        {
                            RefreshScheduleBubble();
                            RefreshAutomationExpandedDetail();
                        }),
                        DispatcherPriority.DataBind);
                    break;
            }
        }

        /// <summary>
        /// Removes the handler from the job stored at subscribe time, which may no longer be Job,
        /// then detaches the activity-log scroll hooks too.
        /// </summary>
        private void UnhookScheduleProps()
        {
            if (_schedulePropsSubscribedJob != null)
            {
                _schedulePropsSubscribedJob.PropertyChanged -= _schedulePropsChangedHandler;
                _schedulePropsSubscribedJob = null;
            }

            UnhookActivityLogScrollSurface();
        }

        /// <summary>
        /// Does not check for an existing subscription. Callers must run UnhookScheduleProps first,
        /// as HookEverythingUi does, or the handler fires twice per change.
        /// </summary>
        private void HookScheduleProps()
        {
            if (Job == null)
            {
                return;
            }

            Job.PropertyChanged += _schedulePropsChangedHandler;
            _schedulePropsSubscribedJob = Job;
        }

        /// <summary>
        /// Time schedule takes precedence. With both ScheduleEnabled and WatchEnabled true the
        /// result is "Time Schedule". Watch text is chosen by polling mode, and any mode other than
        /// WaitUntilRequirementsMet reads as run on inactive files.
        /// </summary>
        internal static string ScheduleModeSummaryText(SyncJobModel? j)
        {
            if (j == null)
            {
                return "Not Scheduled";
            }

            if (j.ScheduleEnabled)
            {
                return "Time Schedule";
            }

            if (j.WatchEnabled)
            {
                return j.WatchPollingInactiveMode == WatchPollingInactiveMode.WaitUntilRequirementsMet
                    ? "Folder Watch — Wait until requirements met"
                    : "Folder Watch — Run on inactive files";
            }

            return "Not Scheduled";
        }

        /// <summary>
        /// Builds the one-line header. For example, a watch job in RunOnInactiveFiles mode with
        /// idle gating on shows "Automation — Folder Watch — Run on inactive files · Idle-gated".
        /// </summary>
        private void RefreshScheduleBubble()
        {
            if (TbScheduleModeSummary == null)
            {
                return;
            }

            var summary = ScheduleModeSummaryText(Job);
            if (Job?.AutomationRunOnlyWhenIdleEnabled == true)
            {
                summary += " · Idle-gated";
            }

            TbScheduleModeSummary.Text = "Automation — " + summary;
        }

        private void ExpAutomationSummary_OnExpanded(object sender, RoutedEventArgs e)
        {
            RefreshAutomationExpandedDetail();
        }

        private void RefreshAutomationExpandedDetail()
        {
            RebuildAutomationActiveDetailPanel(Job);
        }

        private void EnsureAutomationExpanderExpanded()
        {
            if (ExpAutomationSummary != null)
            {
                ExpAutomationSummary.IsExpanded = true;
            }
        }

        /// <summary>
        /// Clears and rebuilds the detail panel. The mode line always comes first. Each enabled
        /// feature then adds a line, and related pairs (idle and defer, exclude and allowlist,
        /// manifest and two-way) share one two-column row when both are present.
        /// </summary>
        private void RebuildAutomationActiveDetailPanel(SyncJobModel? j)
        {
            if (PanelAutomationActiveDetails == null)
            {
                return;
            }

            PanelAutomationActiveDetails.Children.Clear();

            // Falls back to a fixed grey when no FgMutedBrush resource is found, so detail text is
            // never left without a foreground.
            var muted = TryFindResource("FgMutedBrush") as Brush
                        ?? new SolidColorBrush(Color.FromRgb(0x9A, 0x9E, 0xAA));

            TextBlock NewDetailTb(string text)
            {
                return new TextBlock
                {
                    Text = text,
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 12,
                    Foreground = muted
                };
            }

            void AddFull(string text)
            {
                var tb = NewDetailTb(text);
                tb.Margin = new Thickness(0, 0, 0, 8);
                PanelAutomationActiveDetails.Children.Add(tb);
            }

            // Two equal star columns split the row in half. The left text gets a 10-unit right
            // margin as a gutter.
            void AddPair(string left, string right)
            {
                var grid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var a = NewDetailTb(left);
                a.Margin = new Thickness(0, 0, 10, 0);
                var b = NewDetailTb(right);
                Grid.SetColumn(a, 0);
                Grid.SetColumn(b, 1);
                grid.Children.Add(a);
                grid.Children.Add(b);
                PanelAutomationActiveDetails.Children.Add(grid);
            }

            // Without a job only this line is added. The fallback hint at the end is never
            // reached.
            if (j == null)
            {
                AddFull("No profile loaded.");
                return;
            }

            AddFull("Sync mode: " + FormatModeLabel(j.Mode));

            if (j.ScheduleEnabled)
            {
                AddFull(BuildScheduleDetail(j));
            }

            if (j.WatchEnabled)
            {
                AddFull(BuildWatchDetail(j));
            }

            var idleDetail = j.AutomationRunOnlyWhenIdleEnabled ? BuildIdleDetail(j) : null;
            // Deferring counts only when the flag is on and the window is above 0 seconds. A zero
            // window shows nothing, even with the flag on.
            var deferDetail = j.ManualDeferRecentSourceWrites && j.ManualDeferRecentWriteSeconds > 0
                ? BuildManualDeferDetail(j)
                : null;
            if (idleDetail != null && deferDetail != null)
            {
                AddPair(idleDetail, deferDetail);
            }
            else if (idleDetail != null)
            {
                AddFull(idleDetail);
            }
            else if (deferDetail != null)
            {
                AddFull(deferDetail);
            }

            // Exclusions are listed only when they differ from the defaults: temp-named folders
            // not skipped, or a pattern set other than the stock one.
            var excludeInteresting = ExcludeFiltersInteresting(j);
            var excludeDetail = excludeInteresting ? BuildExcludeDetail(j) : null;
            var allowlistDetail = j.AllowlistExtensionsEnabled ? BuildAllowlistDetail(j) : null;
            if (allowlistDetail != null && excludeDetail != null)
            {
                AddPair(excludeDetail, allowlistDetail);
            }
            else if (allowlistDetail != null)
            {
                // If exclude wasn't "interesting" but we still had patterns, surface a short note instead.
                if (!excludeInteresting && ExcludePatternLineCount(j) > 0)
                {
                    // For example, 3 allowlist patterns and 6 default exclude lines give
                    // "Allowlist: 3 pattern(s) — only matching files sync · 6 exclusion line(s)
                    // still apply".
                    allowlistDetail += $" · {ExcludePatternLineCount(j)} exclusion line(s) still apply";
                }
                AddFull(allowlistDetail);
            }
            else if (excludeDetail != null)
            {
                AddFull(excludeDetail);
            }

            var manifestDetail = j.PostSyncIntegrityManifestEnabled ? BuildManifestDetail(j) : null;
            var twoWayDetail = j.Mode == SyncMode.TwoWayMerge ? BuildTwoWayDetail(j) : null;
            if (manifestDetail != null && twoWayDetail != null)
            {
                AddPair(manifestDetail, twoWayDetail);
            }
            else if (manifestDetail != null)
            {
                AddFull(manifestDetail);
            }
            else if (twoWayDetail != null)
            {
                AddFull(twoWayDetail);
            }

            // A count of 1 means only the mode line was added, so no optional feature was active
            // and the hint is shown instead.
            if (PanelAutomationActiveDetails.Children.Count == 1)
            {
                AddFull("No optional automation, allowlist, integrity manifest, or custom exclusions beyond defaults — use Quick Settings below for schedule, watch, idle gating, filters, and more.");
            }
        }

        /// <summary>
        /// Order and case do not matter. "OBJ\nbin" matches "bin\nobj". A duplicated line adds an
        /// extra entry, so it no longer matches.
        /// </summary>
        private static bool SamePatternSetAsStock(string? text)
        {
            return ExcludePatternSignature(text) == ExcludePatternSignature(StockDefaultExcludePatternsText);
        }

        private static string ExcludePatternSignature(string? text)
        {
            // U+001F is the unit separator control character. Joining on it keeps different line
            // splits from producing the same signature.
            return string.Join(
                '\u001F',
                SyncJobEditorParsing.SplitPatternLines(text)
                    .Select(s => s.ToUpperInvariant())
                    .OrderBy(s => s));
        }

        private static int ExcludePatternLineCount(SyncJobModel j)
        {
            return SyncJobEditorParsing.SplitPatternLines(j.ExcludePatternsText).Count;
        }

        /// <summary>
        /// For example, the stock patterns with ExcludeTempNamedFolders true are not interesting.
        /// Clearing that flag, or adding one pattern, makes them interesting.
        /// </summary>
        private static bool ExcludeFiltersInteresting(SyncJobModel j)
        {
            return !j.ExcludeTempNamedFolders || !SamePatternSetAsStock(j.ExcludePatternsText);
        }

        /// <summary>
        /// n counts the entries ParseScheduleLines yields. Zero still reports the schedule as
        /// enabled and points the user to Quick Settings.
        /// </summary>
        private static string BuildScheduleDetail(SyncJobModel j)
        {
            var n = SyncJobEditorParsing.ParseScheduleLines(j.ScheduleTimesText).ToList().Count;
            return n > 0
                ? $"Time schedule: {n} daily run time(s)"
                : "Time schedule: enabled (no valid times — add times in Quick Settings)";
        }

        /// <summary>
        /// The minimum change is shown as "any" when 0 or below. The quiet-time segment is added
        /// only when WatchInactiveQuietSeconds is positive.
        /// </summary>
        private static string BuildWatchDetail(SyncJobModel j)
        {
            var modeText = j.WatchPollingInactiveMode == WatchPollingInactiveMode.WaitUntilRequirementsMet
                ? "wait until stable"
                : "run on inactive files";
            var bytesText = FormatByteAmount(j.WatchMinChangeBytes);
            var parts = $"Folder watch: every {j.WatchPollMinutes} min · {modeText} · min change {bytesText}";
            if (j.WatchInactiveQuietSeconds > 0)
            {
                SyncJobEditorParsing.ToDurationDisplay(j.WatchInactiveQuietSeconds, out var v, out var u);
                // v is formatted with up to three decimals using the current culture. The unit
                // text u comes straight from ToDurationDisplay.
                parts += $" · quiet ≥ {v:0.###}{u}";
            }

            return parts;
        }

        /// <summary>
        /// A CPU percent of 0 or below means no CPU ceiling. The idle seconds are printed as
        /// stored.
        /// </summary>
        private static string BuildIdleDetail(SyncJobModel j)
        {
            var cpu = j.AutomationDeferCpuMaxPercent <= 0
                ? "CPU ceiling off"
                : $"defer if total CPU > {j.AutomationDeferCpuMaxPercent}%";
            return $"Idle-gated automation: idle ≥ {j.AutomationMinUserIdleSeconds}s · {cpu}";
        }

        /// <summary>
        /// Called only when the defer window is positive, so the duration always has a value to
        /// show.
        /// </summary>
        private static string BuildManualDeferDetail(SyncJobModel j)
        {
            SyncJobEditorParsing.ToDurationDisplay(
                j.ManualDeferRecentWriteSeconds,
                out var v,
                out var u);
            return $"Skip busy sources: ignore if newer than {v:0.###}{u}";
        }

        private static string BuildExcludeDetail(SyncJobModel j)
        {
            var n = ExcludePatternLineCount(j);
            var temp = j.ExcludeTempNamedFolders ? "temp-named folders skipped" : "temp-named folders not skipped";
            return $"Exclusions: {n} pattern line(s) · {temp}";
        }

        private static string BuildAllowlistDetail(SyncJobModel j)
        {
            var n = SyncJobEditorParsing.SplitPatternLines(j.AllowlistPatternsText).Count;
            return $"Allowlist: {n} pattern(s) — only matching files sync";
        }

        private static string BuildManifestDetail(SyncJobModel j)
        {
            return $"Integrity manifest: folder \"{j.PostSyncIntegrityManifestFolderName}\"";
        }

        private static string BuildTwoWayDetail(SyncJobModel j)
        {
            return $"Two-way conflicts: {FormatTwoWayConflict(j.TwoWayConflictResolution)} · trash \"{j.TwoWayTrashFolderName}\"";
        }

        /// <summary>
        /// Labels match ModeCombo's items. An enum value not listed falls back to its name.
        /// </summary>
        private static string FormatModeLabel(SyncMode m) =>
            m switch
            {
                SyncMode.OneWayBackup => "One-way backup",
                SyncMode.OneWayMirror => "One-way mirror",
                SyncMode.TwoWayMerge => "Two-way merge",
                SyncMode.OneWayMove => "Move (verify, delete source)",
                _ => m.ToString()
            };

        /// <summary>
        /// An enum value without a label here is shown by its name.
        /// </summary>
        private static string FormatTwoWayConflict(TwoWayConflictResolution r) =>
            r switch
            {
                TwoWayConflictResolution.Overwrite => "overwrite in place",
                TwoWayConflictResolution.MoveLoserToTrash => "move replaced file to trash",
                TwoWayConflictResolution.MoveLoserToTrashVersioned => "move to trash (versioned names)",
                _ => r.ToString()
            };

        /// <summary>
        /// Returns "any" for 0 or below. Otherwise ToAmountAndUnit picks the unit index ui: 2 is
        /// GB, 1 is MB, anything else is KB. PushWatchFieldsFromModel uses the same index for the
        /// unit combo.
        /// </summary>
        private static string FormatByteAmount(long bytes)
        {
            if (bytes <= 0)
            {
                return "any";
            }

            SyncJobEditorParsing.ToAmountAndUnit(bytes, out var v, out var ui);
            var unit = ui switch
            {
                2 => "GB",
                1 => "MB",
                _ => "KB"
            };
            return v.ToString("0.###", SyncJobEditorParsing.NumberCulture) + " " + unit;
        }

        /// <summary>
        /// Subscribes to the log TextBox's Loaded only once, then tries to attach the scroll
        /// watcher right away. Loaded repeats the attach after the TextBox is (re)loaded.
        /// </summary>
        private void HookActivityLogScrollSurface()
        {
            if (TbActivityLog == null)
            {
                return;
            }

            if (!_activityLogScrollHookSubscribed)
            {
                TbActivityLog.Loaded += TbActivityLog_OnLoadedForScrollHook;
                _activityLogScrollHookSubscribed = true;
            }

            AttachActivityLogScrollWatcher();
        }

        /// <summary>
        /// Re-attaches, since the ScrollViewer can only be found after load, and then pins the view
        /// to the end if the user was at the bottom.
        /// </summary>
        private void TbActivityLog_OnLoadedForScrollHook(object sender, RoutedEventArgs e)
        {
            AttachActivityLogScrollWatcher();
            if (_activityLogTailPin)
            {
                MaybeTailScrollActivityLog();
            }
        }

        /// <summary>
        /// Reverses HookActivityLogScrollSurface and drops the cached ScrollViewer.
        /// </summary>
        private void UnhookActivityLogScrollSurface()
        {
            if (TbActivityLog != null && _activityLogScrollHookSubscribed)
            {
                TbActivityLog.Loaded -= TbActivityLog_OnLoadedForScrollHook;
                _activityLogScrollHookSubscribed = false;
            }

            DetachActivityLogScrollWatcher();
        }

        private void AttachActivityLogScrollWatcher()
        {
            // The TextBox template's ScrollViewer does not exist before the template applies, and
            // layout never applies it while the TextBox is collapsed or unloaded, so the template is
            // applied here. The lookup retries at Loaded priority until it is found. It stops once
            // one is attached or the TextBox is gone.
            void TryHook()
            {
                if (TbActivityLog == null || _activityLogScrollViewer != null)
                {
                    return;
                }

                TbActivityLog.ApplyTemplate();
                var sv = FindVisualChildScrollViewer(TbActivityLog);
                if (sv == null)
                {
                    Dispatcher.BeginInvoke((Action)TryHook, DispatcherPriority.Loaded);
                    return;
                }

                _activityLogScrollViewer = sv;
                sv.ScrollChanged += ActivityLogScroll_Changed;
                // Seeds the pin from the viewer's current position, so the first tail decision
                // reflects where the log really is.
                UpdateActivityLogTailPinFromScrollViewer(sv);
            }

            // Always detaches first, so at most one ScrollViewer carries our ScrollChanged
            // handler.
            DetachActivityLogScrollWatcher();

            if (TbActivityLog == null)
            {
                return;
            }

            TryHook();
        }

        /// <summary>
        /// Clearing the cache lets the next attach search the template again.
        /// </summary>
        private void DetachActivityLogScrollWatcher()
        {
            if (_activityLogScrollViewer == null)
            {
                return;
            }

            _activityLogScrollViewer.ScrollChanged -= ActivityLogScroll_Changed;
            _activityLogScrollViewer = null;
        }

        /// <summary>
        /// Every scroll, whether by the user or by code, recomputes the pin.
        /// </summary>
        private void ActivityLogScroll_Changed(object sender, ScrollChangedEventArgs e)
        {
            if (sender is ScrollViewer sv)
            {
                UpdateActivityLogTailPinFromScrollViewer(sv);
            }
        }

        /// <summary>
        /// Pinned when there is almost nothing to scroll or the offset is within 4 units of the
        /// end. For example, ScrollableHeight 300 with offset 297 is pinned, and offset 290 is not.
        /// NaN or infinite values leave the pin unchanged.
        /// </summary>
        private void UpdateActivityLogTailPinFromScrollViewer(ScrollViewer sv)
        {
            if (double.IsNaN(sv.ScrollableHeight) || double.IsInfinity(sv.ScrollableHeight) ||
                double.IsNaN(sv.VerticalOffset) || double.IsInfinity(sv.VerticalOffset))
            {
                return;
            }

            _activityLogTailPin = sv.ScrollableHeight <= 4 ||
                                  sv.VerticalOffset >= sv.ScrollableHeight - 4;
        }

        /// <summary>
        /// Acts only when pinned. It uses the cached viewer or searches the visual tree for one,
        /// scrolls to the end, and recomputes the pin from the new position.
        /// </summary>
        private void MaybeTailScrollActivityLog()
        {
            if (!_activityLogTailPin)
            {
                return;
            }

            var sv = _activityLogScrollViewer
                     ?? (TbActivityLog != null ? FindVisualChildScrollViewer(TbActivityLog) : null);
            if (sv == null)
            {
                return;
            }

            sv.ScrollToEnd();
            UpdateActivityLogTailPinFromScrollViewer(sv);
        }

        private void ActivityLogScrollTop_OnClick(object sender, RoutedEventArgs e)
        {
            // Unpins before scrolling, so new log lines do not pull the view back to the bottom.
            _activityLogTailPin = false;
            var sv = _activityLogScrollViewer
                     ?? (TbActivityLog != null ? FindVisualChildScrollViewer(TbActivityLog) : null);
            if (sv == null)
            {
                return;
            }

            sv.ScrollToHome();
            UpdateActivityLogTailPinFromScrollViewer(sv);
        }

        private void ActivityLogScrollBottom_OnClick(object sender, RoutedEventArgs e)
        {
            // Re-pins, so later log text keeps the view at the end.
            _activityLogTailPin = true;
            var sv = _activityLogScrollViewer
                     ?? (TbActivityLog != null ? FindVisualChildScrollViewer(TbActivityLog) : null);
            if (sv == null)
            {
                return;
            }

            sv.ScrollToEnd();
            UpdateActivityLogTailPinFromScrollViewer(sv);
        }

        /// <summary>
        /// Depth-first search that returns the first ScrollViewer in child order, or null when the
        /// subtree has none.
        /// </summary>
        private static ScrollViewer? FindVisualChildScrollViewer(DependencyObject root)
        {
            var n = VisualTreeHelper.GetChildrenCount(root);
            for (var i = 0; i < n; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is ScrollViewer sv)
                {
                    return sv;
                }

                var found = FindVisualChildScrollViewer(child);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        /// <summary>
        /// Both buttons follow the same rule: enabled only when a job is present and no sync or
        /// analyze is running.
        /// </summary>
        private void UpdateClearLogButtonEnabled()
        {
            if (BtnClearActivityLog != null)
            {
                BtnClearActivityLog.IsEnabled = !IsSyncOrAnalyzeBusy && Job != null;
            }

            if (BtnSwapSourceDestination != null)
            {
                BtnSwapSourceDestination.IsEnabled = !IsSyncOrAnalyzeBusy && Job != null;
            }
        }

        /// <summary>
        /// Order matters. It unhooks first, so the previous job's subscription is dropped even when
        /// the new DataContext is not a job. With no job it still refreshes the summary and detail
        /// text and disables the buttons.
        /// </summary>
        private void HookEverythingUi()
        {
            UnhookScheduleProps();

            if (Job == null)
            {
                RefreshScheduleBubble();
                RefreshAutomationExpandedDetail();
                EnsureAutomationExpanderExpanded();
                UpdateClearLogButtonEnabled();
                return;
            }

            HookScheduleProps();
            RefreshScheduleBubble();
            RefreshAutomationExpandedDetail();
            EnsureAutomationExpanderExpanded();

            // Each newly bound job starts with the log pinned to the bottom.
            _activityLogTailPin = true;
            // Deferred to Loaded priority so the log TextBox and its template are ready when the
            // scroll watcher attaches.
            Dispatcher.BeginInvoke(
                (Action)(() =>
                {
                    HookActivityLogScrollSurface();
                    MaybeTailScrollActivityLog();
                }),
                DispatcherPriority.Loaded);

            _modeSilent = true;
            ModeCombo.SelectedIndex = ModeToIndex(Job.Mode);
            _modeSilent = false;

            // Pushes each section under its own silent flag, then shows or hides the two-way panel
            // for the current mode.
            PushWatchFieldsFromModel();
            PushAutomationIdleFromModel();
            PushManualDeferFromModel();
            PushTwoWayConflictFromModel();
            RefreshAuxPanels();
            UpdateClearLogButtonEnabled();
        }

        // --- Folder watch (quiet + aggregate) — Job must be set ---
        private void PushWatchFieldsFromModel()
        {
            if (Job == null)
            {
                return;
            }

            // The try/finally clears the flag even if a push throws. A flag left set would block
            // every watch edit after that.
            _watchUiSilent = true;
            try
            {
                TbWatchPollMinutes.Text = Job.WatchPollMinutes.ToString(SyncJobEditorParsing.NumberCulture);

                // 0 or below means no threshold. It shows as an empty amount with unit index 1
                // selected.
                if (Job.WatchMinChangeBytes <= 0)
                {
                    TbWatchMinChangeAmt.Text = string.Empty;
                    CbWatchMinChangeUnit.SelectedIndex = 1;
                }
                else
                {
                    SyncJobEditorParsing.ToAmountAndUnit(Job.WatchMinChangeBytes, out var v, out var ui);
                    TbWatchMinChangeAmt.Text = v.ToString("0.###", SyncJobEditorParsing.NumberCulture);
                    // Clamped to 0..2, the only indices WatchMinChange_OnLostFocus accepts.
                    CbWatchMinChangeUnit.SelectedIndex = Math.Clamp(ui, 0, 2);
                }

                // The combo items' tags hold the enum's integer value as text, so the mode is
                // matched by its number.
                SelectComboByTag(
                    CbWatchPollingInactiveMode,
                    ((int)Job.WatchPollingInactiveMode).ToString(SyncJobEditorParsing.NumberCulture));

                var qsRun = Job.WatchInactiveQuietSeconds;
                // A quiet time of 0 or below shows as an empty box with seconds selected.
                if (qsRun > 0)
                {
                    SyncJobEditorParsing.ToDurationDisplay(qsRun, out var qv, out var qu);
                    TbWatchInactiveVal.Text = qv.ToString("0.###", SyncJobEditorParsing.NumberCulture);
                    SelectComboByTag(CbWatchInactiveUnit, qu);
                }
                else
                {
                    TbWatchInactiveVal.Text = string.Empty;
                    SelectComboByTag(CbWatchInactiveUnit, "s");
                }

                WatchInactivePanel.IsEnabled = true;

                ApplyWatchAggregatePanelForMode();
            }
            finally
            {
                _watchUiSilent = false;
            }
        }

        private void PushManualDeferFromModel()
        {
            if (Job == null)
            {
                return;
            }

            // Same silent-flag pattern as the watch fields, so the unit selection made here does
            // not re-enter ManualDeferInactiveUnit_OnSelectionChanged.
            _manualDeferUiSilent = true;
            try
            {
                var md = Job.ManualDeferRecentWriteSeconds;
                if (md <= 0)
                {
                    TbManualDeferInactiveVal.Text = string.Empty;
                    SelectComboByTag(CbManualDeferInactiveUnit, "s");
                }
                else
                {
                    SyncJobEditorParsing.ToDurationDisplay(md, out var mv, out var mu);
                    TbManualDeferInactiveVal.Text = mv.ToString("0.###", SyncJobEditorParsing.NumberCulture);
                    SelectComboByTag(CbManualDeferInactiveUnit, mu);
                }
            }
            finally
            {
                _manualDeferUiSilent = false;
            }
        }

        private void ManualDeferWrites_OnChecked(object sender, RoutedEventArgs e)
        {
            if (_manualDeferUiSilent || Job == null)
            {
                return;
            }

            // Turning the option on with no stored window and an empty box gives it a starting
            // window of 120 seconds. A typed value is left to the lost-focus handler.
            if (Job.ManualDeferRecentWriteSeconds <= 0)
            {
                if (string.IsNullOrWhiteSpace(TbManualDeferInactiveVal?.Text))
                {
                    Job.ManualDeferRecentWriteSeconds = 120;
                }
            }

            PushManualDeferFromModel();
        }

        private void ManualDeferInactive_OnLostFocus(object sender, RoutedEventArgs e)
        {
            if (_manualDeferUiSilent || Job == null)
            {
                return;
            }

            // A blank box stores 0. The detail panel treats 0 as off even when the flag is set.
            if (string.IsNullOrEmpty(TbManualDeferInactiveVal.Text?.Trim()))
            {
                Job.ManualDeferRecentWriteSeconds = 0;
                PushManualDeferFromModel();
                return;
            }

            // Falls back to seconds when the selected unit item has no string tag.
            var unitTag = CbManualDeferInactiveUnit.SelectedItem is ComboBoxItem { Tag: string tag }
                ? tag
                : "s";
            Job.ManualDeferRecentWriteSeconds =
                SyncJobEditorParsing.ParseDurationToSeconds(TbManualDeferInactiveVal.Text ?? string.Empty, unitTag);
            // Re-pushing makes the box show the stored seconds as ToDurationDisplay formats them,
            // rather than the raw text typed.
            PushManualDeferFromModel();
        }

        private void ManualDeferInactiveUnit_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_manualDeferUiSilent || Job == null)
            {
                return;
            }

            // The number already in the box is read again under the newly selected unit.
            ManualDeferInactive_OnLostFocus(sender, e);
        }

        private void ApplyWatchAggregatePanelForMode()
        {
            if (Job == null)
            {
                return;
            }

            // The aggregate threshold controls apply only in WaitUntilRequirementsMet mode, so
            // they are disabled in the other mode.
            WatchAggregateThresholdPanel.IsEnabled =
                Job.WatchPollingInactiveMode == WatchPollingInactiveMode.WaitUntilRequirementsMet;
        }

        /// <summary>
        /// Selects the first item whose Tag string equals tag. If none matches it falls back to
        /// index 0, so an unknown stored value shows the first option.
        /// </summary>
        private static void SelectComboByTag(ComboBox cb, string tag)
        {
            for (var i = 0; i < cb.Items.Count; i++)
            {
                if (cb.Items[i] is ComboBoxItem itm && itm.Tag is string t && t == tag)
                {
                    cb.SelectedIndex = i;
                    return;
                }
            }

            cb.SelectedIndex = 0;
        }

        private void PushAutomationIdleFromModel()
        {
            if (Job == null)
            {
                return;
            }

            // Fills the checkbox and both boxes without letting their handlers write back.
            _automationIdleUiSilent = true;
            try
            {
                ChkJobAutomationIdle.IsChecked = Job.AutomationRunOnlyWhenIdleEnabled;
                TbJobAutomationIdleSec.Text =
                    Job.AutomationMinUserIdleSeconds.ToString(SyncJobEditorParsing.NumberCulture);
                TbJobAutomationCpuMax.Text =
                    Job.AutomationDeferCpuMaxPercent.ToString(SyncJobEditorParsing.NumberCulture);
            }
            finally
            {
                _automationIdleUiSilent = false;
            }
        }

        private void JobAutomationIdle_OnChanged(object sender, RoutedEventArgs e)
        {
            if (_automationIdleUiSilent || Job == null)
            {
                return;
            }

            var enabled = ChkJobAutomationIdle.IsChecked == true;
            Job.AutomationRunOnlyWhenIdleEnabled = enabled;
            // Enabling idle gating with no positive idle time sets 120 seconds, so the gate has a
            // threshold.
            if (enabled && Job.AutomationMinUserIdleSeconds <= 0)
            {
                Job.AutomationMinUserIdleSeconds = 120;
            }
        }

        private void JobAutomationIdleSec_OnLostFocus(object sender, RoutedEventArgs e)
        {
            if (_automationIdleUiSilent || Job == null)
            {
                return;
            }

            // Accepts a trimmed integer in NumberCulture. Unparsable text such as "abc" keeps the
            // current model value, and the box is rewritten from the model either way.
            if (!int.TryParse(
                    TbJobAutomationIdleSec.Text.Trim(),
                    NumberStyles.Integer,
                    SyncJobEditorParsing.NumberCulture,
                    out var v))
            {
                v = Job.AutomationMinUserIdleSeconds;
            }

            Job.AutomationMinUserIdleSeconds = v;
            TbJobAutomationIdleSec.Text =
                Job.AutomationMinUserIdleSeconds.ToString(SyncJobEditorParsing.NumberCulture);
        }

        private void JobAutomationCpuMax_OnLostFocus(object sender, RoutedEventArgs e)
        {
            if (_automationIdleUiSilent || Job == null)
            {
                return;
            }

            // Same pattern as the idle seconds. No range check is made here, so any integer
            // reaches the model.
            if (!int.TryParse(
                    TbJobAutomationCpuMax.Text.Trim(),
                    NumberStyles.Integer,
                    SyncJobEditorParsing.NumberCulture,
                    out var v))
            {
                v = Job.AutomationDeferCpuMaxPercent;
            }

            Job.AutomationDeferCpuMaxPercent = v;
            TbJobAutomationCpuMax.Text =
                Job.AutomationDeferCpuMaxPercent.ToString(SyncJobEditorParsing.NumberCulture);
        }

        private void WatchPollMinutes_OnLostFocus(object sender, RoutedEventArgs e)
        {
            if (_watchUiSilent || Job == null)
            {
                return;
            }

            // Same parse-or-keep pattern for the poll interval. For example, " 15 " becomes 15.
            if (!int.TryParse(
                    TbWatchPollMinutes.Text.Trim(),
                    NumberStyles.Integer,
                    SyncJobEditorParsing.NumberCulture,
                    out var v))
            {
                v = Job.WatchPollMinutes;
            }

            Job.WatchPollMinutes = v;
            TbWatchPollMinutes.Text = Job.WatchPollMinutes.ToString(SyncJobEditorParsing.NumberCulture);
        }

        private void WatchMinChange_OnLostFocus(object sender, RoutedEventArgs e)
        {
            if (_watchUiSilent || Job == null)
            {
                return;
            }

            // Any unit index outside 0..2 (such as -1 when nothing is selected) is read as 1. The
            // amount text is converted to bytes by FromAmountAndUnit.
            var idx = CbWatchMinChangeUnit.SelectedIndex;
            var unitIdx = idx is >= 0 and <= 2 ? CbWatchMinChangeUnit.SelectedIndex : 1;
            Job.WatchMinChangeBytes = SyncJobEditorParsing.FromAmountAndUnit(TbWatchMinChangeAmt.Text, unitIdx);
            PushWatchFieldsFromModel();
        }

        private void WatchMinChangeUnit_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_watchUiSilent || Job == null)
            {
                return;
            }

            // Reinterprets the typed amount under the new unit and stores it.
            WatchMinChange_OnLostFocus(sender, e);
        }

        private void WatchPollingInactiveMode_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_watchUiSilent || Job == null || CbWatchPollingInactiveMode.SelectedItem == null)
            {
                return;
            }

            // Only tags that parse to 0 or 1 change the mode. Anything else leaves the model as it
            // was, but the panel and fields are still refreshed.
            if (CbWatchPollingInactiveMode.SelectedItem is ComboBoxItem { Tag: string tag } &&
                int.TryParse(tag, NumberStyles.Integer, SyncJobEditorParsing.NumberCulture, out var modeInt) &&
                modeInt is >= 0 and <= 1)
            {
                Job.WatchPollingInactiveMode = (WatchPollingInactiveMode)modeInt;
            }

            ApplyWatchAggregatePanelForMode();

            // Switching to RunOnInactiveFiles with no quiet time and an empty box stores 60
            // seconds, so that mode starts with a usable window.
            if (Job.WatchPollingInactiveMode == WatchPollingInactiveMode.RunOnInactiveFiles &&
                Job.WatchInactiveQuietSeconds <= 0)
            {
                if (string.IsNullOrWhiteSpace(TbWatchInactiveVal?.Text))
                {
                    Job.WatchInactiveQuietSeconds = 60;
                }
            }

            PushWatchFieldsFromModel();
        }

        private void WatchInactive_OnLostFocus(object sender, RoutedEventArgs e)
        {
            if (_watchUiSilent || Job == null)
            {
                return;
            }

            // A blank box stores 0, which PushWatchFieldsFromModel shows again as an empty box
            // with seconds selected.
            if (string.IsNullOrEmpty(TbWatchInactiveVal.Text?.Trim()))
            {
                Job.WatchInactiveQuietSeconds = 0;
                PushWatchFieldsFromModel();
                return;
            }

            var unitTag = CbWatchInactiveUnit.SelectedItem is ComboBoxItem { Tag: string tag } ? tag : "s";
            Job.WatchInactiveQuietSeconds =
                SyncJobEditorParsing.ParseDurationToSeconds(TbWatchInactiveVal.Text ?? string.Empty, unitTag);
            PushWatchFieldsFromModel();
        }

        private void WatchInactiveUnit_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_watchUiSilent || Job == null)
            {
                return;
            }

            WatchInactive_OnLostFocus(sender, e);
        }

        /// <summary>
        /// Must mirror ModeCombo's item order. An unknown mode maps to index 0.
        /// </summary>
        private static int ModeToIndex(SyncMode mode) =>
            mode switch
            {
                SyncMode.OneWayBackup => 0,
                SyncMode.OneWayMirror => 1,
                SyncMode.TwoWayMerge => 2,
                SyncMode.OneWayMove => 3,
                _ => 0
            };

        /// <summary>
        /// Inverse of ModeToIndex. Any out-of-range index maps to OneWayBackup.
        /// </summary>
        private static SyncMode IndexToMode(int index) =>
            index switch
            {
                0 => SyncMode.OneWayBackup,
                1 => SyncMode.OneWayMirror,
                2 => SyncMode.TwoWayMerge,
                3 => SyncMode.OneWayMove,
                _ => SyncMode.OneWayBackup
            };

        private void ModeCombo_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedIndex is -1 while the selection is cleared, and that must not overwrite the
            // job's mode.
            if (_modeSilent || Job == null || ModeCombo.SelectedIndex < 0)
            {
                return;
            }

            Job.Mode = IndexToMode(ModeCombo.SelectedIndex);
            RefreshAuxPanels();
        }

        private void RefreshAuxPanels()
        {
            if (TwoWayMergeOptionsPanel == null)
            {
                return;
            }

            // With no job the comparison is false, so the two-way options are collapsed.
            TwoWayMergeOptionsPanel.Visibility = Job?.Mode == SyncMode.TwoWayMerge
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Selects the conflict option whose tag is the enum's integer value, under the silent
        /// flag.
        /// </summary>
        private void PushTwoWayConflictFromModel()
        {
            if (Job == null || CbTwoWayConflict == null)
            {
                return;
            }

            _twoWayUiSilent = true;
            try
            {
                SelectComboByTag(
                    CbTwoWayConflict,
                    ((int)Job.TwoWayConflictResolution).ToString(SyncJobEditorParsing.NumberCulture));
            }
            finally
            {
                _twoWayUiSilent = false;
            }
        }

        private void TwoWayConflict_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_twoWayUiSilent || Job == null || CbTwoWayConflict.SelectedItem == null)
            {
                return;
            }

            // Only tags 0..2 are accepted. Any other tag leaves the stored resolution untouched.
            if (CbTwoWayConflict.SelectedItem is not ComboBoxItem { Tag: string tag } ||
                !int.TryParse(tag, NumberStyles.Integer, SyncJobEditorParsing.NumberCulture, out var v) ||
                v is < 0 or > 2)
            {
                return;
            }

            Job.TwoWayConflictResolution = (TwoWayConflictResolution)v;
        }

        private void BtnAddScheduleRow_OnClick(object sender, RoutedEventArgs e)
        {
            // Nothing is added at the cap. The button is also disabled there after each add or
            // remove.
            if (ScheduleTimesPanel.Children.Count >= MaxScheduleRowsUi)
            {
                return;
            }

            // A new row starts at 12:00. Appending always lengthens the text, so the flush writes
            // even though it is not forced.
            AppendScheduleRow(12, 0);
            BtnAddScheduleRow!.IsEnabled = ScheduleTimesPanel.Children.Count < MaxScheduleRowsUi;
            FlushScheduleTimesToModelFromUi(writeEvenIfEquivalent: false);
        }

        /// <summary>
        /// Rebuilds the rows from the job's text under suppression, then flushes once. For example,
        /// 30 stored times become 24 rows and the shorter list is written back. A stored "9:00"
        /// comes back as "09:00" if the parser accepts it.
        /// </summary>
        private void RebuildDailyScheduleTimesUi(bool forceDefaultWhenEmpty)
        {
            var j = Job;
            if (ScheduleTimesPanel == null || j == null)
            {
                return;
            }

            _suppressScheduleWrites = true;
            ScheduleTimesPanel.Children.Clear();
            var pairs = SyncJobEditorParsing.ParseScheduleLines(j.ScheduleTimesText).ToList();
            if (pairs.Count == 0 && forceDefaultWhenEmpty)
            {
                // Only an empty parse with forceDefaultWhenEmpty set gets the 09:00 row, and the
                // flush that follows writes it into the job.
                pairs.Add((9, 0));
            }

            foreach (var tuple in pairs.Take(MaxScheduleRowsUi))
            {
                AppendScheduleRow(tuple.Hour, tuple.Minute);
            }

            BtnAddScheduleRow!.IsEnabled = ScheduleTimesPanel.Children.Count < MaxScheduleRowsUi;
            _suppressScheduleWrites = false;
            FlushScheduleTimesToModelFromUi(writeEvenIfEquivalent: false);
        }

        /// <summary>
        /// One row is hour, minute and Remove, in that order. FlushScheduleTimesToModelFromUi reads
        /// children 0 and 1 as the hour and minute boxes. Hours are clamped to 0..23 and minutes to
        /// 0..59.
        /// </summary>
        private void AppendScheduleRow(int hh, int mm)
        {
            var wrap = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };

            var hour = new ComboBox { Width = 92, Margin = new Thickness(0, 0, 8, 0) };
            hour.VerticalContentAlignment = VerticalAlignment.Center;
            for (var i = 0; i < MaxScheduleRowsUi; i++)
            {
                hour.Items.Add($"{i:D2}");
            }

            hour.SelectedIndex = Math.Clamp(hh, 0, 23);

            var min = new ComboBox { Width = 92 };
            min.VerticalContentAlignment = VerticalAlignment.Center;
            foreach (var i in Enumerable.Range(0, 60))
            {
                min.Items.Add($"{i:D2}");
            }

            min.SelectedIndex = Math.Clamp(mm, 0, 59);

            var rem = new Button { Content = "Remove", Margin = new Thickness(10, 0, 0, 0), Padding = new Thickness(14, 8, 14, 8) };
            // Uses the application's danger button style when that resource exists, and the
            // default button look otherwise.
            if (Application.Current.TryFindResource("DangerToolbarButtonStyle") is Style dangerBtn)
            {
                rem.Style = dangerBtn;
            }

            // Handlers are attached after the initial selection is set, so building a row raises
            // no flush. Later user picks force a write.
            hour.SelectionChanged += (_, _) =>
            {
                if (!_suppressScheduleWrites)
                {
                    FlushScheduleTimesToModelFromUi(writeEvenIfEquivalent: true);
                }
            };
            min.SelectionChanged += (_, _) =>
            {
                if (!_suppressScheduleWrites)
                {
                    FlushScheduleTimesToModelFromUi(writeEvenIfEquivalent: true);
                }
            };
            rem.Click += (_, _) =>
            {
                // The last row cannot be removed, so at least one time row always exists.
                if (ScheduleTimesPanel.Children.Count <= 1)
                {
                    return;
                }

                ScheduleTimesPanel.Children.Remove(wrap);
                BtnAddScheduleRow!.IsEnabled = ScheduleTimesPanel.Children.Count < MaxScheduleRowsUi;
                FlushScheduleTimesToModelFromUi(writeEvenIfEquivalent: true);
            };

            wrap.Children.Add(hour);
            wrap.Children.Add(min);
            wrap.Children.Add(rem);
            ScheduleTimesPanel.Children.Add(wrap);
        }

        /// <summary>
        /// Rebuilds the schedule text from the rows as "HH:mm" lines joined by Environment.NewLine.
        /// For example, rows 07:05 and 18:30 give "07:05\r\n18:30". Rows without a valid hour and
        /// minute are skipped, and if none remain it writes "09:00".
        /// </summary>
        private void FlushScheduleTimesToModelFromUi(bool writeEvenIfEquivalent)
        {
            var j = Job;
            if (j == null || _suppressScheduleWrites)
            {
                return;
            }

            var lines = new List<string>();
            foreach (var child in ScheduleTimesPanel.Children.OfType<StackPanel>())
            {
                if (child.Children.Count < 2)
                {
                    continue;
                }

                if (child.Children[0] is not ComboBox hourBox || child.Children[1] is not ComboBox minBox)
                {
                    continue;
                }

                var hi = hourBox.SelectedIndex;
                if (hi is < 0 or > 23)
                {
                    continue;
                }

                var mi = minBox.SelectedIndex;
                if (mi is < 0 or > 59)
                {
                    continue;
                }

                lines.Add($"{hourBox.SelectedIndex:D2}:{minBox.SelectedIndex:D2}");
            }

            var raw = lines.Count > 0 ? string.Join(Environment.NewLine, lines) : "09:00";
            // Without forcing, an unchanged text is not assigned. Forced calls assign even
            // identical text.
            if (!writeEvenIfEquivalent && raw == j.ScheduleTimesText)
            {
                return;
            }

            if (writeEvenIfEquivalent || raw != j.ScheduleTimesText)
            {
                j.ScheduleTimesText = raw;
            }
        }

        private void SwapSourceDestination_OnClick(object sender, RoutedEventArgs e)
        {
            if (IsSyncOrAnalyzeBusy || Job == null)
            {
                return;
            }

            // Both paths are read before either is assigned, so the values are exchanged and not
            // copied over each other.
            var job = Job;
            var oldDestination = job.DestinationPath;
            var oldSource = job.SourcePath;
            job.SourcePath = oldDestination;
            job.DestinationPath = oldSource;
        }

        private void BrowseSource_OnClick(object sender, RoutedEventArgs e)
        {
            if (Job == null)
            {
                return;
            }

            // A cancelled dialog yields null and leaves the path unchanged.
            var p = PickFolder("Select source folder");
            if (!string.IsNullOrEmpty(p))
            {
                Job.SourcePath = p;
            }
        }

        private void BrowseDestination_OnClick(object sender, RoutedEventArgs e)
        {
            if (Job == null)
            {
                return;
            }

            var p = PickFolder("Select destination folder");
            if (!string.IsNullOrEmpty(p))
            {
                Job.DestinationPath = p;
            }
        }

        private void ClearActivityLog_OnClick(object sender, RoutedEventArgs e)
        {
            // Clearing is refused while a sync or analyze runs, matching the button's enabled
            // rule.
            if (IsSyncOrAnalyzeBusy)
            {
                return;
            }

            Job?.ClearLogUi();
        }

        /// <summary>
        /// Uses the Windows Forms folder dialog, with the description shown as its title. The using
        /// statement disposes it, and the selected path is returned only when the user confirms
        /// with OK.
        /// </summary>
        private static string? PickFolder(string description)
        {
            using var dlg = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = description,
                UseDescriptionForTitle = true
            };
            return dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dlg.SelectedPath : null;
        }
    }
}
