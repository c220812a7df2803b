/*
 * Checks the profile store end to end: the default profile when nothing is saved, a save and
 * reload of edited fields, taking a newer legacy copy into the store, setting aside a file that
 * does not parse, plain and encrypted export and import, and the import's limits on profile count.
 */
using System.Collections.ObjectModel;
using System.IO;

namespace QuabeLio.Tests;

/// <summary>
/// Each test sets the data directory through the environment, so these tests run one at a time with
/// the others of that collection.
/// </summary>
[Collection(DataDirectoryCollection.Name)]
public sealed class ProfilesPersistenceTests
{
	/// <summary>The profiles as the main window holds them.</summary>
	private static ObservableCollection<SyncJobModel> LoadJobs() =>
		new(ProfilesPersistence.LoadOrDefault().Profiles.Select(p => p.ToRuntime()));

	/// <summary>
	/// Each profile gets a fresh id and the name "Job 1", "Job 2" and so on, already turned into
	/// the runtime model that Save takes.
	/// </summary>
	private static ObservableCollection<SyncJobModel> NewJobs(int count) =>
		new(Enumerable.Range(1, count).Select(i => new DortatecSyncPersistedJob(Guid.NewGuid()) { DisplayName = "Job " + i }.ToRuntime()));

	[Fact]
	public void LoadOrDefault_WithNothingSaved_GivesOneDefaultProfile()
	{
		using var dir = new DataDirectory();

		var profile = Assert.Single(ProfilesPersistence.LoadOrDefault().Profiles);

		// An empty data directory gives one profile named "Sync 1" that is in the toolbar batch.
		Assert.Equal("Sync 1", profile.DisplayName);
		Assert.True(profile.IncludeInToolbarBatch);
	}

	[Fact]
	public void Save_ThenLoadOrDefault_GivesTheEditsBack()
	{
		using var dir = new DataDirectory();
		var jobs = LoadJobs();
		var job = jobs[0];
		job.DisplayName = "Photos";
		job.SourcePath = "/home/me/Pictures";
		job.Mode = SyncMode.TwoWayMerge;
		job.WatchEnabled = true;
		job.WatchPollingInactiveMode = WatchPollingInactiveMode.RunOnInactiveFiles;
		job.WatchInactiveQuietSeconds = 300;
		job.TwoWayConflictResolution = TwoWayConflictResolution.MoveLoserToTrashVersioned;

		// The edits are made on the runtime models, and each must come back through the saved file
		// under the same id.
		Assert.True(ProfilesPersistence.Save(jobs));
		var reloaded = Assert.Single(LoadJobs());

		Assert.Equal(job.Id, reloaded.Id);
		Assert.Equal("Photos", reloaded.DisplayName);
		Assert.Equal("/home/me/Pictures", reloaded.SourcePath);
		Assert.Equal(SyncMode.TwoWayMerge, reloaded.Mode);
		Assert.True(reloaded.WatchEnabled);
		Assert.Equal(WatchPollingInactiveMode.RunOnInactiveFiles, reloaded.WatchPollingInactiveMode);
		Assert.Equal(300, reloaded.WatchInactiveQuietSeconds);
		Assert.Equal(TwoWayConflictResolution.MoveLoserToTrashVersioned, reloaded.TwoWayConflictResolution);
	}

	[Fact]
	public void LoadOrDefault_TakesANewerCopyWithMoreProfilesIntoTheStore_ButNoOlderOne()
	{
		using var dir = new DataDirectory();
		Assert.True(ProfilesPersistence.Save(NewJobs(1)));
		// Back-dating the store by a minute makes the legacy file, written next with two profiles,
		// the newer copy.
		File.SetLastWriteTimeUtc(ProfilesPersistence.ProfilesFilePath, DateTime.UtcNow.AddMinutes(-1));
		var legacy = ProfilesPersistence.LegacyJoessyncProfilesPath;
		Directory.CreateDirectory(Path.GetDirectoryName(legacy)!);
		File.WriteAllText(legacy, ProfilesPersistence.SerializeProfilesJson(NewJobs(2)));
		try
		{
			Assert.Equal(2, ProfilesPersistence.LoadOrDefault().Profiles.Count);
			// Importing the store file itself shows that the two profiles were written into the
			// store, not only returned.
			Assert.Equal(2, ProfilesPersistence.TryImportProfilesFile(ProfilesPersistence.ProfilesFilePath, out _)!.Profiles.Count);

			// A profile deleted and saved stays deleted, though the older copy still holds it.
			Assert.True(ProfilesPersistence.Save(NewJobs(1)));
			Assert.Single(ProfilesPersistence.LoadOrDefault().Profiles);
		}
		finally
		{
			// The legacy path lies under the redirected user folders, not the test's data
			// directory, so disposing that directory would leave this file behind.
			File.Delete(legacy);
		}
	}

	[Fact]
	public void LoadOrDefault_QuarantinesAMalformedFile()
	{
		using var dir = new DataDirectory();
		File.WriteAllText(ProfilesPersistence.ProfilesFilePath, "{ \"Profiles\": [ oops");

		// The broken file still gives one default profile, and it is moved into the data directory
		// under a profiles.broken- name with its text unchanged.
		Assert.Single(ProfilesPersistence.LoadOrDefault().Profiles);

		Assert.False(File.Exists(ProfilesPersistence.ProfilesFilePath));
		var quarantined = Assert.Single(Directory.GetFiles(dir.Path, "profiles.broken-*.json"));
		Assert.Equal("{ \"Profiles\": [ oops", File.ReadAllText(quarantined));
	}

	[Fact]
	public void ExportedFile_ImportsBackTheSameProfiles()
	{
		using var dir = new DataDirectory();
		var jobs = NewJobs(2);
		// The backup folder does not exist yet, so the export has to create it.
		var path = Path.Combine(dir.Path, "backup", "profiles-export.json");

		Assert.True(ProfilesPersistence.TryExportProfilesFile(jobs, path, out var exportError), exportError);
		var imported = ProfilesPersistence.TryImportProfilesFile(path, out var importError);

		Assert.Null(importError);
		// Ids and names must match pair by pair, in the order they were exported.
		Assert.Equal(jobs.Select(j => (j.Id, j.DisplayName)), imported!.Profiles.Select(p => (p.Id, p.DisplayName)));
	}

	[Theory]
	[InlineData(0, "That file contains zero profiles.")]
	[InlineData(21, "That file lists more than 20 profiles.")]
	public void Import_RefusesFilesWithoutProfilesOrWithMoreThanTwenty(int count, string expectedError)
	{
		using var dir = new DataDirectory();
		var path = Path.Combine(dir.Path, "export.json");
		// Exporting 0 or 21 profiles succeeds; only the import refuses them, with the messages
		// given above.
		Assert.True(ProfilesPersistence.TryExportProfilesFile(NewJobs(count), path, out _));

		Assert.Null(ProfilesPersistence.TryImportProfilesFile(path, out var error));
		Assert.Equal(expectedError, error);
	}

	[Fact]
	public void EncryptedExport_ImportsWithItsPasswordOnly()
	{
		using var dir = new DataDirectory();
		var jobs = NewJobs(3);
		var path = Path.Combine(dir.Path, "profiles" + ProfileExportEncryption.FileExtension);
		Assert.True(ProfileExportEncryption.TryEncryptUtf8ToFile(ProfilesPersistence.SerializeProfilesJson(jobs), path, "correct horse", out _));

		// A wrong password gives the same message as a damaged file.
		Assert.False(ProfileExportEncryption.TryDecryptUtf8FromFile(path, "wrong", out _, out var wrongPasswordError));
		Assert.Equal("Could not decrypt (wrong password or file is damaged).", wrongPasswordError);

		Assert.True(ProfileExportEncryption.LooksLikeEncryptedExport(path));
		Assert.True(ProfileExportEncryption.TryDecryptUtf8FromFile(path, "correct horse", out var json, out _));
		// The decrypted text goes through the plain JSON import, with the file path passed
		// alongside it.
		var imported = ProfilesPersistence.TryImportProfilesJson(json, path, out _);
		Assert.Equal(jobs.Select(j => j.Id), imported!.Profiles.Select(p => p.Id));
	}
}
