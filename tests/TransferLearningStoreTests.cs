/*
 * Tests the transfer learning store in a scratch data directory. Recorded outcomes raise or lower
 * the concurrency start suggested for a route, and a concurrency or buffer size set by the user
 * bypasses that hint. Entries persist across a reload under a retention limit, and Reset deletes
 * both the learning file and the diagnostics file.
 */
using System.IO;

namespace QuabeLio.Tests;

/// <summary>
/// Tests in one xUnit collection do not run in parallel, so these tests never share the data
/// directory with another test in that collection at the same time.
/// </summary>
[Collection(DataDirectoryCollection.Name)]
public sealed class TransferLearningStoreTests
{
	private static readonly SyncOptions LearningOn = new() { TransferLearningEnabled = true };

	/// <summary>
	/// This is the baseline the hints start from; when no hint applies, ApplyLearnedHint returns
	/// this same instance.
	/// </summary>
	private static readonly CopyTuning Tuning = new() { MaxConcurrentFileCopies = 4, DynamicThrottleCeiling = 16, SummaryLine = "auto" };

	private static TransferLearningKey Route(string source) =>
		new(source, "/backup", SyncMode.OneWayBackup, StorageTuningClass.Network, CopyWorkloadClass.Mixed);

	/// <summary>
	/// Only start, final, retry reductions and success vary between cases; all other arguments are
	/// fixed so that they do not affect the hint.
	/// </summary>
	private static TransferLearningOutcome Outcome(TransferLearningKey key, int start, int final, int retryReductions = 0, bool success = true) =>
		new(key, start, 16, final, Math.Max(start, final), 1, retryReductions, 0, 0, 500_000_000, 40, TimeSpan.FromSeconds(10), success, false, 0);

	[Fact]
	public void CleanRunRaisesTheLearnedStart_PressuredOrFailedRunLowersIt()
	{
		using var dir = new DataDirectory();
		var route = Route("/data/Photos/");
		// The same route, written with another case and without the trailing separator.
		var sameRoute = Route("/DATA/photos");

		// A clean run that starts at 4 and ends at 8 raises the hint to 8, and that hint also
		// matches the route spelled with different case and no trailing separator.
		TransferLearningStore.RecordOutcome(Outcome(route, start: 4, final: 8), learn: true, writeDiagnostics: false, retentionLimit: 200);
		var raised = TransferLearningStore.ApplyLearnedHint(Tuning, sameRoute, LearningOn);
		Assert.Equal(8, raised.MaxConcurrentFileCopies);
		Assert.Equal("auto; learned higher start 8 from 1 prior run(s)", raised.SummaryLine);

		TransferLearningStore.RecordOutcome(Outcome(route, start: 8, final: 6, retryReductions: 1), true, false, 200);
		// After a run that ended at 6 with one retry reduction, the hint falls to 5.
		Assert.Equal(5, TransferLearningStore.ApplyLearnedHint(Tuning, route, LearningOn).MaxConcurrentFileCopies);

		TransferLearningStore.RecordOutcome(Outcome(route, start: 5, final: 5, success: false), true, false, 200);
		// A failed run drops the hint to 4, below the 8 passed in, and the summary counts all
		// three recorded runs.
		var lowered = TransferLearningStore.ApplyLearnedHint(Tuning with { MaxConcurrentFileCopies = 8 }, route, LearningOn);
		Assert.Equal(4, lowered.MaxConcurrentFileCopies);
		Assert.EndsWith("learned lower start 4 from 3 prior run(s)", lowered.SummaryLine);

		Assert.Same(Tuning, TransferLearningStore.ApplyLearnedHint(Tuning, Route("/data/Music"), LearningOn));
	}

	[Fact]
	public void ConcurrencyOrBufferPinnedByTheUser_WinsOverTheHint()
	{
		using var dir = new DataDirectory();
		var route = Route("/data/Pinned");
		TransferLearningStore.RecordOutcome(Outcome(route, start: 4, final: 12), true, false, 200);

		// Setting either the concurrency or the buffer size in the options is enough to skip the
		// learned hint.
		Assert.Same(Tuning, TransferLearningStore.ApplyLearnedHint(Tuning, route, new SyncOptions { TransferLearningEnabled = true, MaxConcurrentFileCopies = 2 }));
		Assert.Same(Tuning, TransferLearningStore.ApplyLearnedHint(Tuning, route, new SyncOptions { TransferLearningEnabled = true, CopyBufferSizeBytes = 65536 }));
	}

	[Fact]
	public void Entries_SurviveAReload_AndPastTheRetentionLimitTheNewestAreKept()
	{
		using var dir = new DataDirectory();
		// Reset clears any learned state before the entries are counted.
		TransferLearningStore.Reset();
		var routes = Enumerable.Range(0, 12).Select(i => Route("/data/" + i)).ToList();

		foreach (var route in routes)
			TransferLearningStore.RecordOutcome(Outcome(route, 4, 6), true, false, retentionLimit: 1);

		var kept = TransferLearningStore.Load().Entries.Select(e => e.Key).ToList();
		// Even with a retention limit of 1, ten of the twelve entries are kept, and the two routes
		// recorded first are the ones dropped.
		Assert.Equal(10, kept.Count);
		Assert.Equal(routes.Skip(2).OrderBy(r => r.SourceRoot), kept.OrderBy(r => r.SourceRoot));
	}

	[Fact]
	public void Reset_RemovesTheLearningFileAndTheDiagnostics()
	{
		using var dir = new DataDirectory();
		TransferLearningStore.RecordOutcome(Outcome(Route("/data/Reset"), 4, 6), true, writeDiagnostics: true, 200);
		Assert.True(File.Exists(TransferLearningStore.LearningFilePath));
		Assert.True(File.Exists(TransferLearningStore.DiagnosticsFilePath));

		TransferLearningStore.Reset();

		Assert.False(File.Exists(TransferLearningStore.LearningFilePath));
		Assert.False(File.Exists(TransferLearningStore.DiagnosticsFilePath));
	}
}
