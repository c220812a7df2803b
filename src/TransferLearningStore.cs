/*
 * Keeps one learned starting-concurrency hint per transfer key in a JSON database, and can append
 * one JSON line per run to a diagnostics log for each machine that rotates by size. RecordOutcome
 * holds Gate while it loads the database, finds or creates the entry whose key StableId matches,
 * folds the run in through ApplyOutcome, trims old entries and saves through a temp file.
 * ApplyLearnedHint reads that entry on a later run and swaps the tuning's starting concurrency for
 * the recommendation, clamped to the tuning's floor and ceiling. Reset deletes the database and
 * every diagnostics file. Load and Save skip the lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace QuabeLio
{
    /// <summary>
    /// Statistics of one finished run, consumed by ApplyOutcome and written out as a diagnostics
    /// line.
    /// </summary>
    internal sealed record TransferLearningOutcome(
    TransferLearningKey Key,
    int StartConcurrency,
    int CeilingConcurrency,
    int FinalConcurrency,
    int PeakConcurrency,
    int RampUps,
    int RetryReductions,
    int ThroughputReductions,
    double BestBytesPerSecond,
    long BytesTransferred,
    int FilesTransferred,
    TimeSpan Duration,
    bool Success,
    bool Stopped,
    int ErrorCount);
    /// <summary>
    /// Persisted state per key: the Last* fields copy the latest outcome, while
    /// RecommendedStartConcurrency and RollingBytesPerSecond blend across runs.
    /// </summary>
    internal sealed class TransferLearningEntry
    {
        public TransferLearningKey Key { get; set; } = new TransferLearningKey("", "", SyncMode.OneWayBackup, StorageTuningClass.LocalUnknown, CopyWorkloadClass.Mixed);
        public int Observations { get; set; }
        /// <summary>
        /// Zero or less means no recommendation yet, so ApplyLearnedHint ignores the entry and
        /// ApplyOutcome seeds the value instead of blending it.
        /// </summary>
        public int RecommendedStartConcurrency { get; set; }
        public int LastStartConcurrency { get; set; }
        public int LastCeilingConcurrency { get; set; }
        public int LastFinalConcurrency { get; set; }
        public int LastPeakConcurrency { get; set; }
        public int LastRampUps { get; set; }
        public int LastRetryReductions { get; set; }
        public int LastThroughputReductions { get; set; }
        /// <summary>
        /// Moving average where zero means no sample yet.
        /// </summary>
        public double RollingBytesPerSecond { get; set; }
        public double LastBytesPerSecond { get; set; }
        public long LastBytesTransferred { get; set; }
        public int LastFilesTransferred { get; set; }
        public string LastStatus { get; set; } = "unknown";
        public DateTime LastSeenUtc { get; set; }
    }
    internal sealed class TransferLearningDatabase
    {
        public int Schema { get; set; } = 1;
        public List<TransferLearningEntry> Entries { get; set; } = new List<TransferLearningEntry>();
    }
    internal static class TransferLearningStore
    {
        internal static readonly string LearningFilePath = Path.Combine(ProfilesPersistence.StoreDirectory, "transfer-learning.json");
        /// <summary>
        /// Recomputed on each access and includes the machine label, giving each machine its own
        /// file that still matches Reset's pattern.
        /// </summary>
        internal static string DiagnosticsFilePath => Path.Combine(Logger.LogDirectory, "tuning-learning-" + DiagnosticsMachineIdentity.GetOrCreateLabel() + ".jsonl");
        private const int MaxDiagnosticsBytes = 2097152;
        /// <summary>
        /// Serializes RecordOutcome and Reset within this process.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Enums are stored as names, indented for the database and compact in
        /// DiagnosticsJsonOptions so each record stays on one line.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };
        private static readonly JsonSerializerOptions DiagnosticsJsonOptions = new JsonSerializerOptions { WriteIndented = false, Converters = { new JsonStringEnumConverter() } };
        internal static CopyTuning ApplyLearnedHint(CopyTuning tuning, TransferLearningKey key, SyncOptions opt, string? learningPath = null)
        {
            // An explicit concurrency or buffer size from the user wins, so no hint is applied.
            if (!opt.TransferLearningEnabled || opt.MaxConcurrentFileCopies != null || opt.CopyBufferSizeBytes != null) return tuning;
            var db = Load(learningPath);
            var entry = FindEntry(db, key);
            // With no entry or no positive recommendation, the tuning is returned unchanged.
            if (entry == null || entry.Observations <= 0 || entry.RecommendedStartConcurrency <= 0) return tuning;
            int floor = Math.Clamp(tuning.DynamicThrottleFloor ?? 1, 1, 32);
            // Example: with no ceiling and MaxConcurrentFileCopies 8, a recommendation of 12
            // clamps to 8 and the next check returns the tuning unchanged. Math.Clamp throws
            // ArgumentException if the floor exceeds the ceiling.
            int ceiling = Math.Clamp(tuning.DynamicThrottleCeiling ?? tuning.MaxConcurrentFileCopies, 1, 32);
            int baselineStart = Math.Clamp(entry.RecommendedStartConcurrency, floor, ceiling);
            if (baselineStart == tuning.MaxConcurrentFileCopies) return tuning;
            string direction = baselineStart > tuning.MaxConcurrentFileCopies ? "learned higher start" : "learned lower start";
            // The with-expression builds a new record and appends text such as "; learned higher
            // start 12 from 3 prior run(s)".
            return tuning with
            {
                MaxConcurrentFileCopies = baselineStart,
                SummaryLine = tuning.SummaryLine + "; " + direction + " " + baselineStart + " from " + entry.Observations + " prior run(s)"
            };
        }
        /// <summary>
        /// Any exception is logged as a warning and swallowed, so the caller never sees a failure
        /// here.
        /// </summary>
        internal static void RecordOutcome(TransferLearningOutcome outcome, bool learn, bool writeDiagnostics, int retentionLimit)
        {
            try
            {
                lock (Gate)
                {
                    if (!learn)
                    {
                        if (writeDiagnostics)
                        {
                            // When learning is off, a fresh entry lets the diagnostics line show
                            // what a first run would recommend, and the database is not touched.
                            var standalone = new TransferLearningEntry { Key = outcome.Key };
                            ApplyOutcome(standalone, outcome);
                            AppendDiagnosticsUnlocked(outcome, standalone);
                        }
                        return;
                    }
                    // Load, modify and save all happen under Gate, so two recorders in this
                    // process cannot overwrite each other's update.
                    var db = LoadUnlocked(LearningFilePath);
                    var entry = FindEntry(db, outcome.Key);
                    if (entry == null)
                    {
                        entry = new TransferLearningEntry { Key = outcome.Key };
                        db.Entries.Add(entry);
                    }
                    ApplyOutcome(entry, outcome);
                    Trim(db, retentionLimit);
                    SaveUnlocked(LearningFilePath, db);
                    // Written after the save so RecommendedNextStart reflects this run.
                    if (writeDiagnostics) AppendDiagnosticsUnlocked(outcome, entry);
                }
            }
            catch (Exception ex) { Logger.Warn("Transfer learning update failed.", ex); }
        }
        internal static void Reset()
        {
            try
            {
                lock (Gate)
                {
                    if (File.Exists(LearningFilePath)) File.Delete(LearningFilePath);
                    // The pattern also matches the ".1" rotation backups.
                    foreach (var file in Directory.EnumerateFiles(Logger.LogDirectory, "tuning-learning-*.jsonl*")) File.Delete(file);
                }
            }
            catch (Exception ex) { Logger.Warn("Transfer learning reset failed.", ex); }
        }
        internal static TransferLearningDatabase Load(string? path = null) => LoadUnlocked(path ?? LearningFilePath);
        internal static void Save(string path, TransferLearningDatabase db) => SaveUnlocked(path, db);
        internal static void ApplyOutcome(TransferLearningEntry entry, TransferLearningOutcome outcome)
        {
            // A floor of 1 ms avoids dividing by zero when the duration is zero.
            var seconds = Math.Max(0.001, outcome.Duration.TotalSeconds);
            // Takes the larger of the average and the best rate: 100 MB over 10 s gives 10 MB/s,
            // so a best rate of 15 MB/s wins.
            var bps = Math.Max(outcome.BytesTransferred / seconds, outcome.BestBytesPerSecond);
            bool clean = outcome.Success && !outcome.Stopped && outcome.ErrorCount == 0 && outcome.BytesTransferred > 0;
            // Any retry reduction counts as pressure. Throughput reductions count only above
            // max(1, RampUps), so 2 ramp-ups with 2 reductions is not pressured but 3 reductions
            // is.
            bool pressured = outcome.RetryReductions > 0 || outcome.ThroughputReductions > Math.Max(1, outcome.RampUps);
            entry.Observations++;
            entry.LastStartConcurrency = outcome.StartConcurrency;
            entry.LastCeilingConcurrency = outcome.CeilingConcurrency;
            entry.LastFinalConcurrency = outcome.FinalConcurrency;
            entry.LastPeakConcurrency = outcome.PeakConcurrency;
            entry.LastRampUps = outcome.RampUps;
            entry.LastRetryReductions = outcome.RetryReductions;
            entry.LastThroughputReductions = outcome.ThroughputReductions;
            entry.LastBytesPerSecond = bps;
            // Weights 0.72 and 0.28: a prior 10 and a new 20 give 12.8.
            entry.RollingBytesPerSecond = entry.RollingBytesPerSecond <= 0 ? bps : (entry.RollingBytesPerSecond * 0.72 + bps * 0.28);
            entry.LastBytesTransferred = outcome.BytesTransferred;
            entry.LastFilesTransferred = outcome.FilesTransferred;
            // Stopped takes precedence over Success.
            entry.LastStatus = outcome.Stopped ? "stopped" : outcome.Success ? "success" : "error";
            entry.LastSeenUtc = DateTime.UtcNow;
            if (clean && !pressured)
            {
                // Successful runs that also stepped up successfully should start higher next time.
                int success = Math.Max(outcome.StartConcurrency, Math.Max(outcome.FinalConcurrency, outcome.PeakConcurrency));
                // Example: a recommendation of 4 and a success value of 10 give round(2.6 + 3.5) =
                // 6. The first clean run takes the success value directly.
                entry.RecommendedStartConcurrency = entry.RecommendedStartConcurrency <= 0 ? success : (int)Math.Round(entry.RecommendedStartConcurrency * 0.65 + success * 0.35);
            }
            else
            {
                int baseline = entry.RecommendedStartConcurrency > 0 ? entry.RecommendedStartConcurrency : outcome.StartConcurrency;
                // Backs off below the lower of the baseline and the final level: baseline 6 and
                // final 4 give 3, never below 1.
                entry.RecommendedStartConcurrency = Math.Max(1, Math.Min(baseline, outcome.FinalConcurrency) - 1);
            }
        }
        /// <summary>
        /// Matches on StableId only; if there are duplicates, the first one wins.
        /// </summary>
        private static TransferLearningEntry? FindEntry(TransferLearningDatabase db, TransferLearningKey key) => db.Entries.FirstOrDefault(e => e.Key.StableId == key.StableId);
        private static TransferLearningDatabase LoadUnlocked(string path)
        {
            try
            {
                // A missing, unreadable or null-deserializing file yields an empty database, and
                // the next save overwrites it.
                if (!File.Exists(path)) return new TransferLearningDatabase();
                return JsonSerializer.Deserialize<TransferLearningDatabase>(File.ReadAllText(path), JsonOptions) ?? new TransferLearningDatabase();
            }
            catch { return new TransferLearningDatabase(); }
        }
        private static void SaveUnlocked(string path, TransferLearningDatabase db)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var tmp = path + ".tmp";
            // Writing to a temp file first keeps partial JSON out of the real path. File.Replace
            // keeps the previous file as ".prev.bak".
            File.WriteAllText(tmp, JsonSerializer.Serialize(db, JsonOptions));
            if (File.Exists(path)) File.Replace(tmp, path, path + ".prev.bak", true);
            else File.Move(tmp, path);
        }
        private static void Trim(TransferLearningDatabase db, int retentionLimit)
        {
            // A limit of 0, for example, still keeps 10 entries.
            retentionLimit = Math.Clamp(retentionLimit, 10, 1000);
            if (db.Entries.Count <= retentionLimit) return;
            // Keeps the most recently seen entries, so the entry just updated always survives.
            db.Entries = db.Entries.OrderByDescending(e => e.LastSeenUtc).Take(retentionLimit).ToList();
        }
        private static void AppendDiagnosticsUnlocked(TransferLearningOutcome outcome, TransferLearningEntry entry)
        {
            Directory.CreateDirectory(Logger.LogDirectory);
            // Rotation happens before the append, so the file can pass the cap by one line.
            RotateDiagnosticsIfNeeded();
            // The anonymous members become the JSON property names. RollingMiBPerSec converts
            // bytes per second to MiB per second.
            var line = JsonSerializer.Serialize(new
            {
                UtcTime = DateTime.UtcNow,
                outcome.Key.SourceRoot,
                outcome.Key.DestinationRoot,
                outcome.Key.Mode,
                outcome.Key.StorageClass,
                outcome.Key.WorkloadClass,
                outcome.StartConcurrency,
                outcome.CeilingConcurrency,
                outcome.FinalConcurrency,
                outcome.PeakConcurrency,
                outcome.RampUps,
                outcome.RetryReductions,
                outcome.ThroughputReductions,
                outcome.BytesTransferred,
                outcome.FilesTransferred,
                DurationMs = (long)outcome.Duration.TotalMilliseconds,
                outcome.Success,
                outcome.Stopped,
                outcome.ErrorCount,
                RecommendedNextStart = entry.RecommendedStartConcurrency,
                RollingMiBPerSec = entry.RollingBytesPerSecond / 1024d / 1024d
            }, DiagnosticsJsonOptions);
            File.AppendAllText(DiagnosticsFilePath, line + Environment.NewLine);
        }
        private static void RotateDiagnosticsIfNeeded()
        {
            // Rolling 2 MB ceiling per machine: when the line file reaches
            // the cap, keep exactly one backup (.1) and start a fresh
            // line file. There is never more than one backup, so the total
            // never exceeds ~4 MB per machine.
            try
            {
                var info = new FileInfo(DiagnosticsFilePath);
                if (!info.Exists || info.Length < MaxDiagnosticsBytes) return;
                string backup = DiagnosticsFilePath + ".1";
                // File.Move does not overwrite, so the old backup must be deleted first. Failures
                // are swallowed and appending continues to the current file.
                if (File.Exists(backup)) File.Delete(backup);
                File.Move(DiagnosticsFilePath, backup);
            }
            catch { }
        }
    }
}
