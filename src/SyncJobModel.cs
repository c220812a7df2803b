/*
 * Holds one sync job's editable settings and its activity log as a bindable view-model. The
 * constructor takes a persisted record and clamps or defaults each value. Every setter goes
 * through SetField, which raises PropertyChanged only on a real change, and several setters
 * reapply the constructor's clamps. Watch and schedule automation are kept mutually exclusive from
 * both sides. The log is built in a StringBuilder, throttled during bursts of per-file lines,
 * trimmed from the front when it grows too large, and republished as LogText after each append.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text;

namespace QuabeLio
{
    /// <summary>View-model for one sync job plus runtime UI state.</summary>
    public sealed class SyncJobModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Set only at construction with no setter, so the id passes through FromRuntime unchanged.
        /// </summary>
        public Guid Id { get; }

        private string _displayName;
        private string _sourcePath;
        private string _destinationPath;
        private SyncMode _mode;
        private string _excludePatternsText;
        private bool _excludeTempNamedFolders = true;
        private bool _watchEnabled;
        private int _watchPollMinutes;
        private bool _scheduleEnabled;
        private string _scheduleTimesText;
        /// <summary>
        /// The first counter counts every high-volume line since the last ClearLogUi, whether shown
        /// or not; the second counts only those hidden since the last summary line.
        /// </summary>
        private int _highVolumeLogLinesSeen;
        private int _highVolumeLogLinesSuppressedSinceSummary;
        private string _logText = string.Empty;
        private readonly StringBuilder _logBuilder = new StringBuilder();
        /// <summary>
        /// Runtime state with no change notification and no persisted counterpart. FromRuntime does
        /// not copy it, so it starts fresh whenever a model is built from a record.
        /// </summary>
        internal DateTime LastWatchFireUtc = DateTime.MinValue;
        internal HashSet<string> ScheduleFireKeys = new HashSet<string>();
        internal Dictionary<string, (long Length, DateTime LastWriteTimeUtc)>? WatchBaselineSnapshot;
        private long _watchMinChangeBytes;
        private int _watchInactiveQuietSeconds;
        private WatchPollingInactiveMode _watchPollingInactiveMode;
        private bool _automationRunOnlyWhenIdleEnabled;
        private int _automationMinUserIdleSeconds = 120;
        private int _automationDeferCpuMaxPercent;
        private bool _manualDeferRecentSourceWrites;
        private int _manualDeferRecentWriteSeconds;
        private TwoWayConflictResolution _twoWayConflictResolution;
        private string _twoWayTrashFolderName = "~TRASH~";
        private bool _allowlistExtensionsEnabled;
        private string _allowlistPatternsText = string.Empty;
        private bool _postSyncIntegrityManifestEnabled;
        private string _postSyncIntegrityManifestFolderName = "~MANIFEST~";
        private bool _includeInToolbarBatch = true;

        public SyncJobModel(DortatecSyncPersistedJob j)
        {
            Id = j.Id;
            _displayName = j.DisplayName;
            _sourcePath = j.SourcePath;
            _destinationPath = j.DestinationPath;
            _mode = j.Mode;
            _excludePatternsText = j.ExcludePatternsText;
            _excludeTempNamedFolders = j.ExcludeTempNamedFolders ?? true;
            _watchEnabled = j.WatchEnabled;
            // Uses the minutes field when it is positive and otherwise converts the legacy
            // seconds. For example, minutes 0 with seconds 120 gives 2, and minutes 5000 is
            // clamped to 1440.
            _watchPollMinutes = j.WatchPollMinutes > 0
                ? Math.Clamp(j.WatchPollMinutes, 1, 1440)
                : Math.Clamp(Math.Max(1, j.WatchIntervalSeconds / 60), 1, 1440);
            _watchMinChangeBytes = j.WatchMinChangeBytes < 0 ? 0L : j.WatchMinChangeBytes;
            _watchInactiveQuietSeconds = Math.Clamp(j.WatchInactiveQuietSeconds, 0, 864000);
            _watchPollingInactiveMode = j.WatchPollingInactiveMode;
            _automationRunOnlyWhenIdleEnabled = j.AutomationRunOnlyWhenIdleEnabled;
            // `AutomationMinUserIdleSeconds` defaults to 120 for older deserialized profiles that omitted this setting.
            _automationMinUserIdleSeconds = j.AutomationMinUserIdleSeconds <= 0
                ? 120
                : Math.Clamp(j.AutomationMinUserIdleSeconds, 1, 86400);
            _automationDeferCpuMaxPercent = Math.Clamp(j.AutomationDeferCpuMaxPercent, 0, 99);
            _scheduleEnabled = j.ScheduleEnabled;
            _scheduleTimesText = j.ScheduleTimesText;
            _manualDeferRecentSourceWrites = j.ManualDeferRecentSourceWrites;
            _manualDeferRecentWriteSeconds = Math.Clamp(j.ManualDeferRecentWriteSeconds, 0, 864000);
            _twoWayConflictResolution = j.TwoWayConflictResolution;
            // A blank or whitespace-only trash folder name falls back to "~TRASH~" and any other
            // name is trimmed, so " Bin " becomes "Bin"; the manifest folder name follows the same
            // rule.
            _twoWayTrashFolderName = string.IsNullOrWhiteSpace(j.TwoWayTrashFolderName)
                ? "~TRASH~"
                : j.TwoWayTrashFolderName.Trim();
            _allowlistExtensionsEnabled = j.AllowlistExtensionsEnabled;
            _allowlistPatternsText = j.AllowlistPatternsText ?? string.Empty;
            _postSyncIntegrityManifestEnabled = j.PostSyncIntegrityManifestEnabled;
            _postSyncIntegrityManifestFolderName = string.IsNullOrWhiteSpace(j.PostSyncIntegrityManifestFolderName)
                ? "~MANIFEST~"
                : j.PostSyncIntegrityManifestFolderName.Trim();
            _includeInToolbarBatch = j.IncludeInToolbarBatch;
            // A record with both schedule and watch enabled loads with watching off, so schedule
            // wins. Fields are assigned directly here, so no events fire.
            if (_scheduleEnabled && _watchEnabled)
                _watchEnabled = false;
        }

        public string DisplayName
        {
            get => _displayName;
            set => SetField(ref _displayName, value);
        }

        public string SourcePath
        {
            get => _sourcePath;
            set => SetField(ref _sourcePath, value);
        }

        public string DestinationPath
        {
            get => _destinationPath;
            set => SetField(ref _destinationPath, value);
        }

        public SyncMode Mode
        {
            get => _mode;
            set => SetField(ref _mode, value);
        }

        public string ExcludePatternsText
        {
            get => _excludePatternsText;
            set => SetField(ref _excludePatternsText, value);
        }

        public bool ExcludeTempNamedFolders
        {
            get => _excludeTempNamedFolders;
            set => SetField(ref _excludeTempNamedFolders, value);
        }

        public bool WatchEnabled
        {
            get => _watchEnabled;
            // The early return on an unchanged value is what ends the mutual toggling. Enabling
            // watch while schedule is on sets ScheduleEnabled to false, whose setter then stops
            // because it is turning off. Disabling watch leaves schedule as it is.
            set
            {
                if (!SetField(ref _watchEnabled, value))
                    return;
                if (value && _scheduleEnabled)
                    ScheduleEnabled = false;
            }
        }

        /// <summary>Between 1 and 1440 inclusive.</summary>
        public int WatchPollMinutes
        {
            get => _watchPollMinutes;
            set
            {
                // Out-of-range input is clamped rather than rejected, so 0 stores 1 and 2000
                // stores 1440.
                int clamped = Math.Clamp(value, 1, 1440);
                SetField(ref _watchPollMinutes, clamped);
            }
        }

        /// <summary>
        /// Computed over WatchPollMinutes with no backing field. Writing floors seconds to whole
        /// minutes, so 150 sets 2 minutes and reads back as 120. Change notifications use the
        /// WatchPollMinutes name, not this one.
        /// </summary>
        public int WatchIntervalSeconds
        {
            get => Math.Clamp(WatchPollMinutes * 60, 60, 86400);
            set => WatchPollMinutes = Math.Clamp(Math.Max(1, value / 60), 1, 1440);
        }

        /// <summary>Non-negative.</summary>
        public long WatchMinChangeBytes
        {
            get => _watchMinChangeBytes;
            set => SetField(ref _watchMinChangeBytes, value < 0 ? 0L : value);
        }

        /// <summary>0–864000 seconds.</summary>
        public int WatchInactiveQuietSeconds
        {
            get => _watchInactiveQuietSeconds;
            set => SetField(ref _watchInactiveQuietSeconds, Math.Clamp(value, 0, 864000));
        }

        public WatchPollingInactiveMode WatchPollingInactiveMode
        {
            get => _watchPollingInactiveMode;
            set => SetField(ref _watchPollingInactiveMode, value);
        }

        public bool AutomationRunOnlyWhenIdleEnabled
        {
            get => _automationRunOnlyWhenIdleEnabled;
            set => SetField(ref _automationRunOnlyWhenIdleEnabled, value);
        }

        public int AutomationMinUserIdleSeconds
        {
            get => _automationMinUserIdleSeconds;
            // Unlike the constructor, which maps 0 or less to 120, this setter clamps 0 to 1.
            set => SetField(ref _automationMinUserIdleSeconds, Math.Clamp(value, 1, 86400));
        }

        public int AutomationDeferCpuMaxPercent
        {
            get => _automationDeferCpuMaxPercent;
            set => SetField(ref _automationDeferCpuMaxPercent, Math.Clamp(value, 0, 99));
        }

        public bool ScheduleEnabled
        {
            get => _scheduleEnabled;
            // Mirrors WatchEnabled: enabling the schedule turns watching off, and the nested
            // setter stops because it is set to false.
            set
            {
                if (!SetField(ref _scheduleEnabled, value))
                    return;
                if (value && _watchEnabled)
                    WatchEnabled = false;
            }
        }

        public string ScheduleTimesText
        {
            get => _scheduleTimesText;
            set => SetField(ref _scheduleTimesText, value);
        }

        public bool ManualDeferRecentSourceWrites
        {
            get => _manualDeferRecentSourceWrites;
            set => SetField(ref _manualDeferRecentSourceWrites, value);
        }

        public int ManualDeferRecentWriteSeconds
        {
            get => _manualDeferRecentWriteSeconds;
            set => SetField(ref _manualDeferRecentWriteSeconds, Math.Clamp(value, 0, 864000));
        }

        public TwoWayConflictResolution TwoWayConflictResolution
        {
            get => _twoWayConflictResolution;
            set => SetField(ref _twoWayConflictResolution, value);
        }

        public string TwoWayTrashFolderName
        {
            get => _twoWayTrashFolderName;
            set => SetField(ref _twoWayTrashFolderName, string.IsNullOrWhiteSpace(value) ? "~TRASH~" : value.Trim());
        }

        public bool AllowlistExtensionsEnabled
        {
            get => _allowlistExtensionsEnabled;
            set => SetField(ref _allowlistExtensionsEnabled, value);
        }

        public string AllowlistPatternsText
        {
            get => _allowlistPatternsText;
            set => SetField(ref _allowlistPatternsText, value);
        }

        public bool PostSyncIntegrityManifestEnabled
        {
            get => _postSyncIntegrityManifestEnabled;
            set => SetField(ref _postSyncIntegrityManifestEnabled, value);
        }

        public string PostSyncIntegrityManifestFolderName
        {
            get => _postSyncIntegrityManifestFolderName;
            set => SetField(ref _postSyncIntegrityManifestFolderName, string.IsNullOrWhiteSpace(value) ? "~MANIFEST~" : value.Trim());
        }

        public bool IncludeInToolbarBatch
        {
            get => _includeInToolbarBatch;
            set => SetField(ref _includeInToolbarBatch, value);
        }

        /// <summary>Bound activity log for this profile.</summary>
        public string LogText
        {
            get => _logText;
            // The append and clear methods write _logText directly and raise the event themselves
            // instead of using this setter.
            internal set => SetField(ref _logText, value);
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Writes any pending hidden-line summary first, so the count appears before the next
        /// regular entry.
        /// </summary>
        internal void AppendLogUi(string fullLine)
        {
            FlushSuppressedHighVolumeLogSummary();
            AppendLogLineCore(fullLine);
        }

        /// <summary>
        /// Shows the first 25 high-volume lines after a clear and counts each later one as hidden.
        /// A summary is written whenever the running total reaches a multiple of 1000: at 1000 it
        /// reports 975, and at 2000 it reports 1000.
        /// </summary>
        internal void AppendHighVolumeLogUi(string fullLine)
        {
            _highVolumeLogLinesSeen++;
            if (_highVolumeLogLinesSeen <= 25)
            {
                AppendLogLineCore(fullLine);
                return;
            }

            _highVolumeLogLinesSuppressedSinceSummary++;
            if (_highVolumeLogLinesSeen % 1000 != 0)
                return;

            FlushSuppressedHighVolumeLogSummary();
        }

        private void FlushSuppressedHighVolumeLogSummary()
        {
            // Writes nothing when no lines are hidden, so regular appends add no empty summaries.
            if (_highVolumeLogLinesSuppressedSinceSummary <= 0)
                return;
            AppendLogLineCore(
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} I ... {_highVolumeLogLinesSuppressedSinceSummary:N0} repetitive per-file log line(s) hidden to keep the UI responsive.");
            _highVolumeLogLinesSuppressedSinceSummary = 0;
        }

        private void AppendLogLineCore(string fullLine)
        {
            // Rebuilds the whole string after each append and notifies LogText; compaction keeps
            // that string bounded.
            _logBuilder.AppendLine(fullLine);
            CompactLogIfNeeded();
            _logText = _logBuilder.ToString();
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LogText)));
        }

        /// <summary>
        /// Once the log passes 620,000 characters, only the last 220,000 are kept after a marker
        /// line. For example, at 620,100 characters the cut falls at 400,100. The cut is by
        /// character count, so the kept tail can begin mid-line.
        /// </summary>
        private void CompactLogIfNeeded()
        {
            const int maxChars = 620_000;
            const int keepChars = 220_000;
            if (_logBuilder.Length <= maxChars)
                return;

            int cut = Math.Max(0, _logBuilder.Length - keepChars);
            string tail = _logBuilder.ToString(cut, _logBuilder.Length - cut);
            _logBuilder.Clear();
            _logBuilder.AppendLine("...[older activity log lines truncated to keep the UI responsive]...");
            _logBuilder.Append(tail);
        }

        /// <summary>
        /// Resets the log and both throttle counters, so the next high-volume burst again shows its
        /// first 25 lines.
        /// </summary>
        internal void ClearLogUi()
        {
            _logBuilder.Clear();
            _highVolumeLogLinesSeen = 0;
            _highVolumeLogLinesSuppressedSinceSummary = 0;
            _logText = string.Empty;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LogText)));
        }

        /// <summary>
        /// Compares with the default equality comparer, which is ordinal for strings, and raises
        /// PropertyChanged with the calling property's name. It returns whether the field changed.
        /// </summary>
        private bool SetField<T>(ref T field, T value, [CallerMemberName] string? prop = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            if (prop != null)
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
            return true;
        }
    }
}
