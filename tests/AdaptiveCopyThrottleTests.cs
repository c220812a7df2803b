/*
 * Checks the adaptive copy throttle through its public calls: which start limit and ceiling
 * TryCreate derives, when it gives no throttle at all, that Enter blocks at the limit, and that
 * retries lower the limit no further than its floor.
 */
namespace QuabeLio.Tests;

public sealed class AdaptiveCopyThrottleTests
{
	private static SyncOptions ThrottleOn() => new() { TransferDynamicThrottleEnabled = true };

	[Fact]
	public void TryCreate_DerivesStartAndCeiling_AndStaysOffWhenPinnedOrDisabled()
	{
		// A start of 8 with no ceiling set gives a ceiling of 12, a ceiling below the start is
		// raised to the start, and a start of 40 is cut to 32 along with its ceiling.
		var derived = AdaptiveCopyThrottle.TryCreate(ThrottleOn(), new CopyTuning { MaxConcurrentFileCopies = 8 })!.GetMetricsSnapshot();
		Assert.Equal((8, 12), (derived.StartLimit, derived.Ceiling));

		var raisedCeiling = AdaptiveCopyThrottle.TryCreate(ThrottleOn(), new CopyTuning { MaxConcurrentFileCopies = 8, DynamicThrottleCeiling = 4 })!;
		Assert.Equal(8, raisedCeiling.CeilingSnapshot);

		var capped = AdaptiveCopyThrottle.TryCreate(ThrottleOn(), new CopyTuning { MaxConcurrentFileCopies = 40 })!.GetMetricsSnapshot();
		Assert.Equal((32, 32), (capped.StartLimit, capped.Ceiling));

		// A copy count pinned in the options, or the throttle switched off, gives null.
		var pinned = new SyncOptions { TransferDynamicThrottleEnabled = true, MaxConcurrentFileCopies = 4 };
		Assert.Null(AdaptiveCopyThrottle.TryCreate(pinned, new CopyTuning { MaxConcurrentFileCopies = 4 }));
		Assert.Null(AdaptiveCopyThrottle.TryCreate(new SyncOptions(), new CopyTuning { MaxConcurrentFileCopies = 4 }));
	}

	[Fact]
	public async Task Enter_BlocksAtTheLimitUntilACopyExits()
	{
		var throttle = AdaptiveCopyThrottle.TryCreate(ThrottleOn(), new CopyTuning { MaxConcurrentFileCopies = 2 })!;
		throttle.Enter();
		throttle.Enter();

		var third = Task.Run(throttle.Enter);
		// The 200 ms pause gives a third Enter that did not block time to finish; the five-second
		// wait below fails the test instead of hanging it.
		await Task.Delay(200);
		Assert.False(third.IsCompleted);

		throttle.Exit();
		await third.WaitAsync(TimeSpan.FromSeconds(5));
	}

	[Fact]
	public void NotifyCopyRetry_LowersTheLimitDownToTheFloorAndNoFurther()
	{
		// A floor at or above the start is lowered to one below it.
		var throttle = AdaptiveCopyThrottle.TryCreate(ThrottleOn(), new CopyTuning { MaxConcurrentFileCopies = 3, DynamicThrottleFloor = 5 })!;

		throttle.NotifyCopyRetry();
		Assert.Equal(2, throttle.CurrentLimitSnapshot);

		// Past the cool-down between retry-driven changes.
		Thread.Sleep(1700);
		throttle.NotifyCopyRetry();

		// Start 3 gives a floor of 2, so this second retry leaves the limit at 2 and the count of
		// reductions at 1.
		Assert.Equal(2, throttle.CurrentLimitSnapshot);
		Assert.Equal(1, throttle.GetMetricsSnapshot().RetryReductions);
	}
}
