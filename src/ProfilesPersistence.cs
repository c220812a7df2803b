/*
 * Keeps the list of sync profiles in one JSON file under StoreDirectory and brings in older copies
 * from earlier data folders. The two migration methods act only while the current file is absent.
 * LoadOrDefault then reads every known location, picks one copy, normalizes it and writes it back
 * to the current path if it came from elsewhere. Every write of the current file goes through
 * WriteRootAtomic, which writes a temp file and swaps it in with retries, while import, export and
 * serialization convert between the runtime job collection and the same persisted root with the
 * shared JsonOptions. StoreDirectory is recomputed on each access, so every path follows the
 * environment override.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;


namespace QuabeLio;

/// <summary>
/// Reads and writes <c>profiles.json</c> at <see cref="StoreDirectory"/> (schema 4; imports accept up to 20 profiles).
/// Optional env var <c>IRONSYNC_DATA_DIR</c> overrides data directory (testing / portable).
/// </summary>
public sealed class ProfilesPersistence
{
    /// <summary>Legacy Folder Sync per-user data root under Local AppData (migrated into <see cref="StoreDirectory"/>).</summary>
    internal static readonly string LegacyFolderSyncLocalRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Folder Sync");

    /// <summary>
    /// Local AppData root of an older data folder; TryMigrateLegacyJoessyncToIronSync copies its
    /// profiles, settings, logs and learning file, and its profiles file stays a LoadOrDefault
    /// candidate.
    /// </summary>
    internal static readonly string LegacyJoessyncLocalRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "joessync");

    /// <summary>Folder Sync Local AppData profiles file (migrated to <see cref="StoreDirectory"/> on first run).</summary>
    internal static readonly string LegacyFolderSyncLocalProfilesPath = Path.Combine(LegacyFolderSyncLocalRoot, "profiles.json");

    /// <summary>Dortatec's Sync Local AppData profiles file (migrated to <see cref="StoreDirectory"/>).</summary>
    internal static readonly string LegacyJoessyncProfilesPath = Path.Combine(LegacyJoessyncLocalRoot, "profiles.json");

    /// <summary>Legacy <c>%AppData%\Folder Sync</c> store (migrated into <see cref="StoreDirectory"/> on first run).</summary>
    internal static readonly string LegacyStoreDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Folder Sync");

    /// <summary>Legacy <c>profiles.json</c> under roaming AppData (still used by <see cref="LoadOrDefault"/> candidates).</summary>
    internal static readonly string LegacyProfilesFilePath = Path.Combine(LegacyStoreDirectory, "profiles.json");

    /// <summary>Legacy per-user install folder under <c>%LocalAppData%\Programs</c>.</summary>
    internal static readonly string LegacyPerUserInstallProfilesPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs",
        "Folder Sync",
        "profiles.json");

    /// <summary>
    /// Second spelling of the per-user install folder, without the space; it is read only as a
    /// LoadOrDefault candidate.
    /// </summary>
    internal static readonly string LegacyPerUserInstallProfilesPathAlt = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs",
        "FolderSync",
        "profiles.json");

    /// <summary>Current file name under the IronSync data root (and legacy pre-rebrand names).</summary>
    internal const string ProfilesFileName = "profiles.json";

    /// <summary>Optional override for tests or portable mode (single directory for profiles).</summary>
    internal const string DataDirEnvironmentVariable = "IRONSYNC_DATA_DIR";

    internal static string StoreDirectory
    {
        get
        {
            var o = Environment.GetEnvironmentVariable(DataDirEnvironmentVariable);
            // An override that is empty or only whitespace is ignored; any other value is trimmed
            // and used as given, with no check that the folder exists.
            if (!string.IsNullOrWhiteSpace(o))
            {
                return o.Trim();
            }

            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IronSync");
        }
    }

    internal static string ProfilesFilePath => Path.Combine(StoreDirectory, ProfilesFileName);

    /// <summary>
    /// Carries profiles from the Folder Sync Local folder to <see cref="StoreDirectory"/> when the latter has no
    /// <c>profiles.json</c> yet. Run once per process before profile load; safe if nothing exists under Folder Sync.
    /// </summary>
    internal static void TryMigrateLegacyFolderSyncLocalToIronSync()
    {
        try
        {
            // Runs only when a legacy file exists and the store has none, so profiles already in
            // the store are never overwritten.
            if (!File.Exists(LegacyFolderSyncLocalProfilesPath))
            {
                return;
            }

            if (File.Exists(ProfilesFilePath))
            {
                return;
            }

            Directory.CreateDirectory(StoreDirectory);

            DortatecSyncPersistedRoot? root;
            // Copies the shared options and adds case-insensitive property matching, so legacy
            // files whose property names differ only in case still bind.
            var opt = new JsonSerializerOptions(JsonOptions)
            {
                PropertyNameCaseInsensitive = true
            };

            try
            {
                root = JsonSerializer.Deserialize<DortatecSyncPersistedRoot>(File.ReadAllText(LegacyFolderSyncLocalProfilesPath), opt);
            }
            catch (JsonException ex)
            {
                // On a parse failure the legacy file stays untouched and a copy is kept beside the
                // current profiles path; overwrite false makes the copy throw if that backup
                // already exists, and the throw is swallowed before the warning is logged.
                var bak = ProfilesFilePath + ".migration-parse-failed.bak.json";
                try
                {
                    File.Copy(LegacyFolderSyncLocalProfilesPath, bak, overwrite: false);
                    Logger.Warn($"Could not parse legacy profiles at '{LegacyFolderSyncLocalProfilesPath}'. Copy saved to '{bak}'.", ex);
                }
                catch
                {
                }
                return;
            }

            if (root is null)
            {
                return;
            }

            if (root.Profiles is null)
            {
                root.Profiles = new List<DortatecSyncPersistedJob>();
            }

            // A legacy file with no profiles migrates nothing and is left in place.
            if (root.Profiles.Count == 0)
            {
                return;
            }

            root.EnsureAtLeastOne();
            NormalizeMigratedProfilesForIronSync(root);
            // If the write gives up after its retries, the legacy file is kept, so the next run
            // tries again.
            if (!WriteRootAtomic(root))
            {
                return;
            }

            // The legacy profiles file is deleted only after a successful write, so at every step
            // the profiles exist in at least one place.
            TryDeleteQuiet(LegacyFolderSyncLocalProfilesPath);

            var settingsDestPath = AppSettingsStore.SettingsFilePath;
            var legacySettings = Path.Combine(LegacyFolderSyncLocalRoot, "settings.json");
            if (!File.Exists(settingsDestPath) && File.Exists(legacySettings))
            {
                try
                {
                    // Move rather than copy: the legacy root may be deleted below, so the settings
                    // file has to leave it first.
                    File.Move(legacySettings, settingsDestPath);
                }
                catch
                {
                }
            }

            var legacyLogs = Path.Combine(LegacyFolderSyncLocalRoot, "logs");
            var logsDest = Logger.LogDirectory;
            if (Directory.Exists(legacyLogs))
            {
                Directory.CreateDirectory(logsDest);
                foreach (var file in new DirectoryInfo(legacyLogs).EnumerateFiles())
                {
                    try
                    {
                        var dest = Path.Combine(logsDest, file.Name);
                        if (File.Exists(dest))
                        {
                            // A log whose name already exists at the destination is skipped rather
                            // than overwritten.
                            continue;
                        }

                        file.MoveTo(dest);
                    }
                    catch
                    {
                    }
                }
            }

            // If the settings file is still there, its move failed and the whole legacy root is
            // kept; otherwise the root is deleted recursively, which also removes any logs that
            // were skipped.
            if (File.Exists(legacySettings))
            {
                Logger.Warn($"Legacy '{legacySettings}' could not be migrated; leaving '{LegacyFolderSyncLocalRoot}' in place so you can resolve a lock or copy manually.", null);
            }
            else
            {
                TryDeleteRecursiveBestEffort(LegacyFolderSyncLocalRoot);
            }

            Logger.Info($"Migrated Folder Sync profiles and supporting files from '{LegacyFolderSyncLocalRoot}' to '{StoreDirectory}'.");
        }
        catch (Exception ex)
        {
            // Unexpected failures are only logged, so startup continues and LoadOrDefault can
            // still find the legacy file.
            Logger.Warn("Legacy Folder Sync → IronSync migration failed (non-fatal).", ex);
        }
    }

    /// <summary>
    /// Carries profiles (and settings/logs/learning where present) from <c>%LocalAppData%\joessync</c> to
    /// <see cref="StoreDirectory"/> when the current store has no <c>profiles.json</c> yet.
    /// </summary>
    internal static void TryMigrateLegacyJoessyncToIronSync()
    {
        try
        {
            // Same guard as the other migration with the checks in reverse order; since both stop
            // once the current file exists, whichever writes it first wins and the other then does
            // nothing.
            if (File.Exists(ProfilesFilePath))
            {
                return;
            }

            if (!File.Exists(LegacyJoessyncProfilesPath))
            {
                return;
            }

            Directory.CreateDirectory(StoreDirectory);

            DortatecSyncPersistedRoot? root;
            var opt = new JsonSerializerOptions(JsonOptions)
            {
                PropertyNameCaseInsensitive = true
            };

            try
            {
                root = JsonSerializer.Deserialize<DortatecSyncPersistedRoot>(File.ReadAllText(LegacyJoessyncProfilesPath), opt);
            }
            catch (JsonException ex)
            {
                // A separate backup name keeps a parse failure here from colliding with the other
                // migration's backup.
                var bak = ProfilesFilePath + ".joessync-migration-parse-failed.bak.json";
                try
                {
                    File.Copy(LegacyJoessyncProfilesPath, bak, overwrite: false);
                    Logger.Warn($"Could not parse Dortatec'sSync profiles at '{LegacyJoessyncProfilesPath}'. Copy saved to '{bak}'.", ex);
                }
                catch
                {
                }
                return;
            }

            if (root is null)
            {
                return;
            }

            if (root.Profiles is null)
            {
                root.Profiles = new List<DortatecSyncPersistedJob>();
            }

            if (root.Profiles.Count == 0)
            {
                return;
            }

            root.EnsureAtLeastOne();
            NormalizeMigratedProfilesForIronSync(root);
            // This migration never deletes its legacy profiles file, so it stays a LoadOrDefault
            // candidate; the freshly written current file still wins unless the legacy copy is
            // modified later.
            if (!WriteRootAtomic(root))
            {
                return;
            }

            var settingsDest = AppSettingsStore.SettingsFilePath;
            var legacySettings = Path.Combine(LegacyJoessyncLocalRoot, "settings.json");
            if (!File.Exists(settingsDest) && File.Exists(legacySettings))
            {
                try
                {
                    // Copies rather than moves, leaving every source file in the legacy folder.
                    File.Copy(legacySettings, settingsDest);
                }
                catch
                {
                }
            }

            var legacyLogs = Path.Combine(LegacyJoessyncLocalRoot, "logs");
            var logsDest = Logger.LogDirectory;
            if (Directory.Exists(legacyLogs))
            {
                Directory.CreateDirectory(logsDest);
                foreach (var file in new DirectoryInfo(legacyLogs).EnumerateFiles())
                {
                    try
                    {
                        // File names containing the old log name get the current one; a name
                        // already present at the destination is skipped.
                        var renamed = file.Name.Replace("joessync.log", "ironsync.log", StringComparison.OrdinalIgnoreCase);
                        var dest = Path.Combine(logsDest, renamed);
                        if (File.Exists(dest))
                        {
                            continue;
                        }

                        file.CopyTo(dest);
                    }
                    catch
                    {
                    }
                }
            }

            // The transfer-learning file is carried over only by this migration and never replaces
            // one already in the store.
            var legacyLearn = Path.Combine(LegacyJoessyncLocalRoot, "transfer-learning.json");
            var learnDest = Path.Combine(StoreDirectory, "transfer-learning.json");
            if (!File.Exists(learnDest) && File.Exists(legacyLearn))
            {
                try
                {
                    File.Copy(legacyLearn, learnDest);
                }
                catch
                {
                }
            }

            Logger.Info($"Migrated Dortatec'sSync profiles and supporting files from '{LegacyJoessyncLocalRoot}' to '{StoreDirectory}'.");
        }
        catch (Exception ex)
        {
            Logger.Warn("Legacy Dortatec'sSync → IronSync migration failed (non-fatal).", ex);
        }
    }

    /// <summary>
    /// Brings a root to schema 4 and rewrites display names; migration, import, load and the
    /// default profile all pass through it, so it also runs on files already at schema 4.
    /// </summary>
    private static void NormalizeMigratedProfilesForIronSync(DortatecSyncPersistedRoot root)
    {
        // A schema below 1 is treated as 3, so the next step still runs.
        if (root.Schema < 1)
        {
            root.Schema = 3;
        }

        // Below schema 4 the toolbar batch flag is reset so only the first profile is included; a
        // schema 2 file with three profiles ends with true, false, false and schema 4. Files
        // already at 4 keep their flags.
        if (root.Schema < 4)
        {
            for (var i = 0; i < root.Profiles.Count; i++)
            {
                root.Profiles[i].IncludeInToolbarBatch = i == 0;
            }

            root.Schema = 4;
        }

        // Blank names are skipped; in each other name the older name spellings are replaced
        // case-insensitively, then the result is trimmed again.
        foreach (var j in root.Profiles.Where(j => !string.IsNullOrWhiteSpace(j.DisplayName)))
        {
            var t = j.DisplayName.Trim();
            t = t.Replace("Folder Sync", "IronSync", StringComparison.OrdinalIgnoreCase);
            t = t.Replace("FolderSync", "IronSync", StringComparison.OrdinalIgnoreCase);
            t = t.Replace("Dortatec'sSync", "IronSync", StringComparison.OrdinalIgnoreCase);
            t = t.Replace("JoesSync", "IronSync", StringComparison.OrdinalIgnoreCase);
            t = t.Replace("DortatecSync", "IronSync", StringComparison.OrdinalIgnoreCase);
            j.DisplayName = t.Trim();
        }
    }

    private static void TryDeleteRecursiveBestEffort(string directoryPath)
    {
        // Every failure is swallowed, so a locked file can leave part or all of the folder in
        // place without error.
        try
        {
            if (Directory.Exists(directoryPath))
            {
                Directory.Delete(directoryPath, recursive: true);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Reads every known profiles location (current store, legacy Local/Roaming folders, per-user install folders and,
    /// outside Program Files, the EXE folder) and picks the copy with the most profiles, then the newest write time;
    /// a copy no newer than the current store never wins over it.
    /// </summary>
    internal static DortatecSyncPersistedRoot LoadOrDefault()
    {
        // Each entry keeps its path, so the winner can be compared with the current store, and its
        // write time for the tie-break.
        List<(string Path, DortatecSyncPersistedRoot Root, DateTime LastWriteUtc)> candidates = new();

        void TryAdd(string path)
        {
            if (TryReadProfiles(path, out var root, out var lwt))
            {
                candidates.Add((path, root, lwt));
            }
        }

        // The current store is added first, so it starts as best and IsBetterCandidate's no-newer
        // rule applies for as long as it stays best.
        TryAdd(ProfilesFilePath);
        TryAdd(LegacyJoessyncProfilesPath);
        TryAdd(LegacyFolderSyncLocalProfilesPath);
        TryAdd(LegacyProfilesFilePath);
        TryAdd(LegacyPerUserInstallProfilesPath);
        TryAdd(LegacyPerUserInstallProfilesPathAlt);

        // Portable / exe in folder outside %ProgramFiles%: profiles often next to the EXE until the user saves again.
        var beside = TryProfilesPathNextToExeWhenNotUnderProgramFiles();
        if (beside != null)
        {
            TryAdd(beside);
        }

        // With no readable, non-empty file anywhere, a default single profile is normalized and
        // returned without being written.
        if (candidates.Count == 0)
        {
            var def = DortatecSyncPersistedRoot.CreateDefaultSingleProfile();
            NormalizeMigratedProfilesForIronSync(def);
            return def;
        }

        var best = candidates[0];
        // The winner of each comparison is carried forward; the newer-time check is strict, so on
        // equal count and time the earlier-added entry keeps its place.
        foreach (var c in candidates.Skip(1))
        {
            if (IsBetterCandidate(c, best))
            {
                best = c;
            }
        }

        best.Root.EnsureAtLeastOne();
        NormalizeMigratedProfilesForIronSync(best.Root);

        // After picking another copy (e.g. super old Roaming), refresh the primary store so later saves stay on one path.
        if (!string.Equals(best.Path, ProfilesFilePath, StringComparison.OrdinalIgnoreCase))
        {
            // The write result is discarded; a failed write still returns the loaded profiles, and
            // the next load makes the same choice again.
            _ = WriteRootAtomic(best.Root);
        }

        return best.Root;
    }

    /// <summary>
    /// A copy no newer than the current store never replaces it, so profiles deleted there stay
    /// deleted. Otherwise more profiles wins first, and only on an equal count does the newer
    /// write time win, so a stale legacy copy with 5 profiles beats a fresh one with 3.
    /// </summary>
    private static bool IsBetterCandidate(
        (string Path, DortatecSyncPersistedRoot Root, DateTime LastWriteUtc) candidate,
        (string Path, DortatecSyncPersistedRoot Root, DateTime LastWriteUtc) current)
    {
        // Example: the store holds 3 profiles written at time T and a legacy copy holds 5 written
        // before T; the legacy copy is not newer and loses despite its count. Written after T, it
        // would win on count.
        if (string.Equals(current.Path, ProfilesFilePath, StringComparison.OrdinalIgnoreCase) &&
            candidate.LastWriteUtc <= current.LastWriteUtc)
        {
            return false;
        }

        var nc = candidate.Root.Profiles.Count;
        var ncur = current.Root.Profiles.Count;
        if (nc != ncur)
        {
            return nc > ncur;
        }

        // Equal counts fall to write time, and equal times keep the current best.
        return candidate.LastWriteUtc > current.LastWriteUtc;
    }

    /// <summary>
    /// When the app is not under Program Files, also check <c>&lt;exe folder&gt;\profiles.json</c> (same name/format as Local AppData copies).
    /// </summary>
    private static string? TryProfilesPathNextToExeWhenNotUnderProgramFiles()
    {
        try
        {
            string? dir = null;
            // ProcessPath is tried first; AppContext.BaseDirectory is the fallback, with trailing
            // separators removed before GetFullPath.
            var proc = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(proc))
            {
                dir = Path.GetDirectoryName(proc);
            }

            if (string.IsNullOrEmpty(dir))
            {
                var baseDir = AppContext.BaseDirectory;
                if (!string.IsNullOrEmpty(baseDir))
                {
                    dir = Path.GetFullPath(baseDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                }
            }

            if (string.IsNullOrEmpty(dir))
            {
                return null;
            }

            var full = Path.GetFullPath(dir);
            // The roots end in a separator, so a folder such as C:\Program Files Extra\App does
            // not match the root C:\Program Files\.
            foreach (var root in ProgramFilesRoots())
            {
                if (full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
            }

            return Path.Combine(dir, ProfilesFileName);
        }
        catch
        {
            // Any failure while resolving the folder drops this candidate instead of failing the
            // load.
            return null;
        }
    }

    private static IEnumerable<string> ProgramFilesRoots()
    {
        var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        if (!string.IsNullOrEmpty(pf))
        {
            // Trimming and then appending one separator gives each root exactly one trailing
            // separator, whether or not the system value had one.
            yield return Path.TrimEndingDirectorySeparator(pf) + Path.DirectorySeparatorChar;
        }

        var pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        if (!string.IsNullOrEmpty(pf86))
        {
            yield return Path.TrimEndingDirectorySeparator(pf86) + Path.DirectorySeparatorChar;
        }
    }

    internal static bool Save(ObservableCollection<SyncJobModel> jobs)
    {
        // Writes the runtime jobs as a fresh schema 4 root and returns WriteRootAtomic's result.
        var root = new DortatecSyncPersistedRoot
        {
            Schema = 4,
            Profiles = jobs.Select(DortatecSyncPersistedJob.FromRuntime).ToList()
        };
        return WriteRootAtomic(root);
    }

    private static bool TryReadProfiles(string path, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out DortatecSyncPersistedRoot? root, out DateTime lastWriteUtc)
    {
        root = null;
        lastWriteUtc = DateTime.MinValue;
        try
        {
            // A missing file is not an error and is not logged.
            if (!File.Exists(path)) return false;
            lastWriteUtc = File.GetLastWriteTimeUtc(path);
            var text = File.ReadAllText(path);
            var parsed = JsonSerializer.Deserialize<DortatecSyncPersistedRoot>(text, JsonOptions);
            if (parsed is null) return false;
            if (parsed.Profiles is null) parsed.Profiles = new List<DortatecSyncPersistedJob>();
            // An empty profile list makes the file no candidate, so an empty current store cannot
            // hide a legacy copy.
            if (parsed.Profiles.Count == 0) return false;
            parsed.EnsureAtLeastOne();
            root = parsed;
            return true;
        }
        catch (JsonException ex)
        {
            // Malformed JSON is moved aside wherever it was found, legacy folders included, so it
            // is not parsed again on the next load.
            Logger.Warn("Profiles JSON at '" + path + "' is malformed; quarantining.", ex);
            TryQuarantine(path);
            return false;
        }
        catch (Exception ex)
        {
            // IO or permission failures only skip this location and leave the file where it is.
            Logger.Warn("Failed reading profiles file '" + path + "'.", ex);
            return false;
        }
    }

    private static void TryQuarantine(string corruptPath)
    {
        try
        {
            if (!File.Exists(corruptPath)) return;
            // A UTC stamp to the millisecond keeps successive quarantines in one folder apart; the
            // new name starts with profiles.broken whatever the original was called.
            var stamp = DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff");
            var dir = Path.GetDirectoryName(corruptPath)!;
            var dest = Path.Combine(dir, $"profiles.broken-{stamp}.json");
            File.Move(corruptPath, dest);
            Logger.Info($"Quarantined corrupt profiles file: '{corruptPath}' → '{dest}'.");
        }
        catch (Exception ex)
        {
            Logger.Warn("Could not quarantine corrupt profiles file '" + corruptPath + "'.", ex);
        }
    }

    /// <summary>
    /// Writes to a temp file then atomically replaces the target, with retries for transient IO/lock errors
    /// (common on networked folders or when antivirus briefly holds the file).
    /// </summary>
    private static bool WriteRootAtomic(DortatecSyncPersistedRoot root)
    {
        // Creating the directory and serializing happen once, outside the retry loop, so failures
        // there reach the caller as exceptions.
        Directory.CreateDirectory(StoreDirectory);
        var tmp = ProfilesFilePath + ".tmp";
        var json = JsonSerializer.Serialize(root, JsonOptions);
        var delayMs = 50;
        Exception? last = null;
        // Up to 12 attempts. The filters let attempts 0 to 10 back off, waiting 50, 100, 200 and
        // 400 ms and then 650 ms each, about 5.3 s in all, while a failure on the last attempt
        // falls to the general catch and ends the loop.
        for (var attempt = 0; attempt < 12; attempt++)
        {
            try
            {
                File.WriteAllText(tmp, json);
                // A first save has no target to replace, and File.Replace needs an existing one,
                // so the temp file is simply renamed.
                if (!File.Exists(ProfilesFilePath))
                {
                    File.Move(tmp, ProfilesFilePath);
                    return true;
                }

                // Native backup beside profiles.json — easy copy/recover even if another tool touched the JSON.
                File.Replace(tmp, ProfilesFilePath, ProfilesFilePath + ".prev.bak", ignoreMetadataErrors: true);
                // Once Replace has moved the temp file into place, this delete finds nothing.
                TryDeleteQuiet(tmp);
                return true;
            }
            catch (UnauthorizedAccessException ex) when (attempt < 11)
            {
                // An access-denied error keeps the temp file, which the next attempt overwrites.
                last = ex;
                Thread.Sleep(delayMs);
                delayMs = Math.Min(delayMs * 2, 650);
            }
            catch (IOException ex) when (attempt < 11)
            {
                last = ex;
                Thread.Sleep(delayMs);
                delayMs = Math.Min(delayMs * 2, 650);
                // IO errors also remove the temp file before the next try.
                TryDeleteQuiet(tmp);
            }
            catch (Exception ex)
            {
                // Any other exception type is retried at once, with no delay.
                last = ex;
                TryDeleteQuiet(tmp);
            }
        }

        Logger.Error("Saving profiles to '" + ProfilesFilePath + "' failed after retries. Check disk space and folder permissions.", last);
        return false;
    }

    private static void TryDeleteQuiet(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
        }
    }

    /// <summary>Parses a user-chosen file; returns normalized root or null with <paramref name="errorMessage"/> set.</summary>
    internal static DortatecSyncPersistedRoot? TryImportProfilesFile(string path, out string? errorMessage)
    {
        errorMessage = null;
        // A missing file is reported before any read, with a message meant for the user.
        if (!File.Exists(path))
        {
            errorMessage = "That file does not exist.";
            return null;
        }

        try
        {
            var json = File.ReadAllText(path);
            // The path is passed on only for log messages.
            return TryImportProfilesJson(json, path, out errorMessage);
        }
        catch (Exception ex)
        {
            Logger.Warn("Importing profiles backup '" + path + "' failed.", ex);
            errorMessage = ex.Message;
            return null;
        }
    }

    internal static DortatecSyncPersistedRoot? TryImportProfilesJson(string json, string? logPathForErrors, out string? errorMessage)
    {
        errorMessage = null;
        try
        {
            // Uses the shared options without case-insensitive matching, unlike the migrations, so
            // property names must match exactly.
            var root = JsonSerializer.Deserialize<DortatecSyncPersistedRoot>(json, JsonOptions);
            if (root is null)
            {
                errorMessage = "File is not valid profiles JSON.";
                return null;
            }

            if (root.Profiles is null) root.Profiles = new List<DortatecSyncPersistedJob>();
            if (root.Profiles.Count == 0)
            {
                errorMessage = "That file contains zero profiles.";
                return null;
            }

            // Imports are capped: 0 profiles or 21 and more are refused, 1 to 20 pass.
            if (root.Profiles.Count > 20)
            {
                errorMessage = "That file lists more than 20 profiles.";
                return null;
            }

            root.EnsureAtLeastOne();
            NormalizeMigratedProfilesForIronSync(root);
            return root;
        }
        catch (JsonException ex)
        {
            var p = logPathForErrors ?? "(inline)";
            Logger.Warn("Profiles JSON parse failed for '" + p + "'.", ex);
            // Parse errors get a fixed message, while other failures pass the runtime message
            // through.
            errorMessage = "File is not valid profiles JSON.";
            return null;
        }
        catch (Exception ex)
        {
            var p = logPathForErrors ?? "(inline)";
            Logger.Warn("Importing profiles from '" + p + "' failed.", ex);
            errorMessage = ex.Message;
            return null;
        }
    }

    internal static string SerializeProfilesJson(ObservableCollection<SyncJobModel> jobs)
    {
        // Builds the same schema 4 root as Save, so TryImportProfilesJson can read the text back.
        var root = new DortatecSyncPersistedRoot
        {
            Schema = 4,
            Profiles = jobs.Select(DortatecSyncPersistedJob.FromRuntime).ToList()
        };
        return JsonSerializer.Serialize(root, JsonOptions);
    }

    internal static bool TryExportProfilesFile(ObservableCollection<SyncJobModel> jobs, string path, out string? errorMessage)
    {
        errorMessage = null;
        try
        {
            var full = Path.GetFullPath(path);
            var dir = Path.GetDirectoryName(full);
            // Parent folders are created first, so an export into a new folder succeeds.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            var json = SerializeProfilesJson(jobs);
            // The temp file sits beside the target, and an existing target is replaced without
            // keeping a backup, unlike the profiles store.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, json);
            if (!File.Exists(path))
            {
                File.Move(tmp, path);
            }
            else
            {
                File.Replace(tmp, path, null, ignoreMetadataErrors: true);
            }

            return true;
        }
        catch (Exception ex)
        {
            Logger.Warn("Exporting profiles to '" + path + "' failed.", ex);
            errorMessage = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Shared by every read and write here; enums are written as names rather than numbers, and
    /// indented output keeps the files readable.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };
}
