/*
 * Holds the process-wide settings in memory behind a lock and persists them as indented JSON in
 * the profile store directory. Load falls back to defaults when the file is missing, unreadable or
 * deserializes to null, and normalizes whatever it publishes. Readers get clones through Current,
 * so a caller changes settings by editing a copy, passing it to ReplaceAll and then calling Save.
 * Save writes a .tmp file and swaps it in, keeping the previous file as .prev.bak.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuabeLio;

/// <summary>Settings persistence — read/write <c>settings.json</c> in the store directory (+ <c>.prev.bak</c> on replace).</summary>
internal static class AppSettingsStore
{
	internal const string SettingsFileName = "settings.json";

	internal static string SettingsFilePath =>
		Path.Combine(ProfilesPersistence.StoreDirectory, SettingsFileName);

	/// <summary>
	/// The string enum converter writes enums such as the theme by name rather than by number.
	/// </summary>
	private static readonly JsonSerializerOptions JsonOptions = new()
	{
		WriteIndented = true,
		// WindowLeft and WindowTop are NaN until a position is saved.
		NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
		Converters = { new JsonStringEnumConverter() },
	};

	private static readonly object Gate = new();
	private static AppSettingsData _current = new();

	internal static AppSettingsData Current
	{
		get
		{
			// A clone is returned so callers cannot change the shared instance except through
			// ReplaceAll.
			lock (Gate)
				return _current.Clone();
		}
	}

	internal static bool IsVerboseFileLogging
	{
		get
		{
			lock (Gate)
				return _current.VerboseFileLogging;
		}
	}

	internal static void ReplaceAll(AppSettingsData next)
	{
		// Normalize changes the caller's object outside the lock; the stored value is a separate
		// clone, so later edits to next do not reach it.
		next.Normalize();
		lock (Gate)
			_current = next.Clone();
	}

	internal static void Load()
	{
		try
		{
			if (!File.Exists(SettingsFilePath))
			{
				ReplaceAll(new AppSettingsData());
				return;
			}

			var json = File.ReadAllText(SettingsFilePath);
			var loaded = JsonSerializer.Deserialize<AppSettingsData>(json, JsonOptions);
			if (loaded is null)
			{
				Logger.Warn(
					"Settings file '" + SettingsFilePath +
					"' deserialized to null; using defaults.", null);
				ReplaceAll(new AppSettingsData());
				return;
			}
			loaded.Normalize();

			// The freshly deserialized object is referenced nowhere else, so it is stored without
			// cloning.
			lock (Gate)
				_current = loaded;
		}
		catch (Exception ex)
		{
			Logger.Warn(
				"Failed loading settings from '" + SettingsFilePath + "'.",
				ex);
			ReplaceAll(new AppSettingsData());
		}
	}

	internal static bool Save()
	{
		try
		{
			Directory.CreateDirectory(ProfilesPersistence.StoreDirectory);

			AppSettingsData snapshot;
			lock (Gate)
			{
				_current.Normalize();
				snapshot = _current.Clone();
			}

			var tmp = SettingsFilePath + ".tmp";
			File.WriteAllText(tmp, JsonSerializer.Serialize(snapshot, JsonOptions));
			// File.Replace needs an existing destination, so the first save moves the temporary
			// file into place instead.
			if (!File.Exists(SettingsFilePath))
				File.Move(tmp, SettingsFilePath);
			else
				File.Replace(tmp, SettingsFilePath, SettingsFilePath + ".prev.bak", ignoreMetadataErrors: true);
			return true;
		}
		catch (Exception ex)
		{
			Logger.Warn(
				"Saving settings to '" + SettingsFilePath + "' failed.",
				ex);
			// Failures are logged and reported as false rather than thrown.
			return false;
		}
	}
}
