/*
 * Tests the runtime sync job: watching and scheduling switch each other off, and the high-volume
 * log keeps its first lines and replaces the rest with summary lines.
 */
namespace QuabeLio.Tests;

public sealed class SyncJobModelTests
{
	[Fact]
	public void WatchAndSchedule_ExcludeEachOther()
	{
		// When a saved job has both flags set, the runtime job keeps the schedule and drops
		// watching.
		var saved = new DortatecSyncPersistedJob(Guid.NewGuid()) { WatchEnabled = true, ScheduleEnabled = true };
		var job = saved.ToRuntime();
		Assert.True(job.ScheduleEnabled);
		Assert.False(job.WatchEnabled);

		job.WatchEnabled = true;
		Assert.False(job.ScheduleEnabled);

		job.ScheduleEnabled = true;
		Assert.False(job.WatchEnabled);
	}

	[Fact]
	public void HighVolumeLog_KeepsTwentyFiveLinesThenSummarizes()
	{
		var job = new DortatecSyncPersistedJob(Guid.NewGuid()).ToRuntime();

		for (var i = 1; i <= 1003; i++)
			job.AppendHighVolumeLogUi("copied file " + i);
		job.AppendLogUi("done");

		var lines = job.LogText.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
		// The 978 hidden lines are reported as 975 and then 3; with the 25 kept lines and "done",
		// that makes 28 lines.
		Assert.Equal(28, lines.Length);
		Assert.Equal("copied file 25", lines[24]);
		Assert.EndsWith("975 repetitive per-file log line(s) hidden to keep the UI responsive.", lines[25]);
		Assert.EndsWith(" 3 repetitive per-file log line(s) hidden to keep the UI responsive.", lines[26]);
		Assert.Equal("done", lines[27]);
	}
}
