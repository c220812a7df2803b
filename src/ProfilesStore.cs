/*
 * Defines the JSON shape of saved sync profiles: a root with a schema number and a list of jobs,
 * and a flat job record whose properties mirror the runtime view-model. FromRuntime copies a live
 * model into this shape for saving. ToRuntime hands the record to the model's constructor, which
 * clamps and defaults the loaded values.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuabeLio
{
    public sealed class DortatecSyncPersistedRoot
    {
        public int Schema { get; set; } = 4;
        public List<DortatecSyncPersistedJob> Profiles { get; set; } = new();

        /// <summary>
        /// Builds a fresh root holding one profile with a new random id, explicitly included in the
        /// toolbar batch.
        /// </summary>
        internal static DortatecSyncPersistedRoot CreateDefaultSingleProfile()
        {
            var r = new DortatecSyncPersistedRoot { Schema = 4 };
            r.Profiles.Add(new DortatecSyncPersistedJob(Guid.NewGuid()) { IncludeInToolbarBatch = true });
            return r;
        }

        /// <summary>
        /// Adds one default profile only when the list is empty and leaves a non-empty list
        /// untouched, so callers can rely on at least one entry.
        /// </summary>
        internal void EnsureAtLeastOne()
        {
            if (Profiles.Count == 0)
                Profiles.Add(new DortatecSyncPersistedJob(Guid.NewGuid()));
        }
    }

    public sealed class DortatecSyncPersistedJob
    {
        public Guid Id { get; set; }
        public string DisplayName { get; set; } = "Sync 1";
        public string SourcePath { get; set; } = string.Empty;
        public string DestinationPath { get; set; } = string.Empty;
        public SyncMode Mode { get; set; }
        public string ExcludePatternsText { get; set; } =
            "node_modules\r\n.git\r\nbin\r\nobj\r\n*.tmp\r\nThumbs.db";
        /// <summary>
        /// Nullable so that a save without this value deserializes as null; the runtime constructor
        /// reads null as true.
        /// </summary>
        public bool? ExcludeTempNamedFolders { get; set; }
        public bool WatchEnabled { get; set; }
        /// <summary>
        /// Legacy interval in seconds. The runtime model reads it only when WatchPollMinutes is 0
        /// or less, dividing by 60 with a floor of one minute, so 90 becomes 1 and 0 also becomes
        /// 1.
        /// </summary>
        public int WatchIntervalSeconds { get; set; } = 120;

        /// <summary>1–1440. When &gt; 0, preferred over <see cref="WatchIntervalSeconds"/> (older saves omit this).</summary>
        public int WatchPollMinutes { get; set; }

        public long WatchMinChangeBytes { get; set; }
        public int WatchInactiveQuietSeconds { get; set; }
        public WatchPollingInactiveMode WatchPollingInactiveMode { get; set; }
        public bool AutomationRunOnlyWhenIdleEnabled { get; set; }
        /// <summary>0 indicates unset (defaults to 120 on load).</summary>
        public int AutomationMinUserIdleSeconds { get; set; } = 120;
        public int AutomationDeferCpuMaxPercent { get; set; }
        public bool ScheduleEnabled { get; set; }
        public string ScheduleTimesText { get; set; } = "09:00\r\n18:00";

        public bool ManualDeferRecentSourceWrites { get; set; }

        public int ManualDeferRecentWriteSeconds { get; set; }
        public TwoWayConflictResolution TwoWayConflictResolution { get; set; }
        public string TwoWayTrashFolderName { get; set; } = "~TRASH~";
        public bool AllowlistExtensionsEnabled { get; set; }
        public string AllowlistPatternsText { get; set; } = string.Empty;
        public bool PostSyncIntegrityManifestEnabled { get; set; }
        public string PostSyncIntegrityManifestFolderName { get; set; } = "~MANIFEST~";

        /// <summary>Default true for older saves; new profiles default to included.</summary>
        public bool IncludeInToolbarBatch { get; set; } = true;

        /// <summary>
        /// The JSON serializer uses this constructor and matches the id parameter to Id. It then
        /// sets the remaining properties from the JSON, and any that are missing keep the
        /// initializer defaults above.
        /// </summary>
        [JsonConstructor]
        public DortatecSyncPersistedJob(Guid id) => Id = id;

        public SyncJobModel ToRuntime() => new SyncJobModel(this);

        /// <summary>
        /// Copies every setting from the runtime model, writing both interval fields.
        /// WatchIntervalSeconds is derived as minutes times 60, so 5 minutes gives 300 and the two
        /// fields agree. Runtime-only state such as the log and the watch baseline is not copied.
        /// </summary>
        public static DortatecSyncPersistedJob FromRuntime(SyncJobModel m)
        {
            return new DortatecSyncPersistedJob(m.Id)
            {
                DisplayName = m.DisplayName,
                SourcePath = m.SourcePath,
                DestinationPath = m.DestinationPath,
                Mode = m.Mode,
                ExcludePatternsText = m.ExcludePatternsText,
                ExcludeTempNamedFolders = m.ExcludeTempNamedFolders,
                WatchEnabled = m.WatchEnabled,
                WatchIntervalSeconds = m.WatchPollMinutes * 60,
                WatchPollMinutes = m.WatchPollMinutes,
                WatchMinChangeBytes = m.WatchMinChangeBytes,
                WatchInactiveQuietSeconds = m.WatchInactiveQuietSeconds,
                WatchPollingInactiveMode = m.WatchPollingInactiveMode,
                AutomationRunOnlyWhenIdleEnabled = m.AutomationRunOnlyWhenIdleEnabled,
                AutomationMinUserIdleSeconds = m.AutomationMinUserIdleSeconds,
                AutomationDeferCpuMaxPercent = m.AutomationDeferCpuMaxPercent,
                ScheduleEnabled = m.ScheduleEnabled,
                ScheduleTimesText = m.ScheduleTimesText,
                ManualDeferRecentSourceWrites = m.ManualDeferRecentSourceWrites,
                ManualDeferRecentWriteSeconds = m.ManualDeferRecentWriteSeconds,
                TwoWayConflictResolution = m.TwoWayConflictResolution,
                TwoWayTrashFolderName = m.TwoWayTrashFolderName,
                AllowlistExtensionsEnabled = m.AllowlistExtensionsEnabled,
                AllowlistPatternsText = m.AllowlistPatternsText,
                PostSyncIntegrityManifestEnabled = m.PostSyncIntegrityManifestEnabled,
                PostSyncIntegrityManifestFolderName = m.PostSyncIntegrityManifestFolderName,
                IncludeInToolbarBatch = m.IncludeInToolbarBatch
            };
        }
    }
}
