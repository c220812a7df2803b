/*
 * Checks that app settings come back unchanged after a save and load, and that loading a file of
 * an old schema upgrades it and clamps values that are out of range.
 */
using System.IO;

namespace QuabeLio.Tests;

/// <summary>
/// Each test points the store at its own temp folder through the environment, so these tests run
/// one at a time with the rest of that collection.
/// </summary>
[Collection(DataDirectoryCollection.Name)]
public sealed class AppSettingsStoreTests
{
	[Fact]
	public void Save_ThenLoad_KeepsTheValues()
	{
		using var dir = new DataDirectory();
		AppSettingsStore.ReplaceAll(new AppSettingsData
		{
			Theme = UiThemePreference.Dark,
			TransferMaxConcurrentFiles = 4,
			EncryptProfileExports = true,
			WindowLeft = 120,
			WindowPlacementState = "Maximized",
		});

		Assert.True(AppSettingsStore.Save());
		// Resetting to defaults first means every value checked below has to come from the saved
		// file.
		AppSettingsStore.ReplaceAll(new AppSettingsData());
		AppSettingsStore.Load();

		var loaded = AppSettingsStore.Current;
		Assert.Equal(UiThemePreference.Dark, loaded.Theme);
		Assert.Equal(4, loaded.TransferMaxConcurrentFiles);
		Assert.True(loaded.EncryptProfileExports);
		Assert.Equal(120, loaded.WindowLeft);
		// A window position that was never set reads back as NaN.
		Assert.True(double.IsNaN(loaded.WindowTop));
		Assert.Equal("Maximized", loaded.WindowPlacementState);
	}

	[Fact]
	public void Load_UpgradesOldSchemasOnceAndClampsValues()
	{
		using var dir = new DataDirectory();
		File.WriteAllText(AppSettingsStore.SettingsFilePath, """
			{ "Schema": 1, "TransferDynamicThrottleEnabled": false, "TransferLearningEnabled": false,
			  "TransferMaxConcurrentFiles": 99, "TransferBufferSizeKb": 1, "TransferLearningRetentionRuns": 5,
			  "WindowWidth": 300, "WindowHeight": 500 }
			""");

		AppSettingsStore.Load();
		var upgraded = AppSettingsStore.Current;

		// Schema 1 is raised to 3 with both transfer switches turned on and retention set to 200;
		// 99 copies clamp to 32, a 1 KB buffer to 256 and a width of 300 to 0, while a height of
		// 500 is kept.
		Assert.Equal(3, upgraded.Schema);
		Assert.True(upgraded.TransferDynamicThrottleEnabled);
		Assert.True(upgraded.TransferLearningEnabled);
		Assert.Equal(200, upgraded.TransferLearningRetentionRuns);
		Assert.Equal(32, upgraded.TransferMaxConcurrentFiles);
		Assert.Equal(256, upgraded.TransferBufferSizeKb);
		Assert.Equal(0, upgraded.WindowWidth);
		Assert.Equal(500, upgraded.WindowHeight);

		File.WriteAllText(AppSettingsStore.SettingsFilePath, """{ "Schema": 3, "TransferLearningEnabled": false, "TransferLearningRetentionRuns": 5 }""");
		AppSettingsStore.Load();

		Assert.False(AppSettingsStore.Current.TransferLearningEnabled);
		// At schema 3 the learning switch stays off, yet a retention of 5 is still clamped up to
		// 10.
		Assert.Equal(10, AppSettingsStore.Current.TransferLearningRetentionRuns);
	}
}
