/*
 * Checks that only one caller at a time can hold the single-instance mutex: a second attempt fails
 * while it is held, and a new attempt succeeds after release.
 */
namespace QuabeLio.Tests;

public sealed class SingleInstanceStartupTests
{
	[Fact]
	public void OnlyTheFirstTakerHoldsTheMutex_UntilItReleases()
	{
		Assert.True(SingleInstanceStartup.TryEnterSingleInstanceOrBringExistingToForeground());
		try
		{
			Assert.False(SingleInstanceStartup.TryEnterSingleInstanceOrBringExistingToForeground());
		}
		finally
		{
			SingleInstanceStartup.ReleaseOwnedMutexOnExit();
		}

		Assert.True(SingleInstanceStartup.TryEnterSingleInstanceOrBringExistingToForeground());
		SingleInstanceStartup.ReleaseOwnedMutexOnExit();
	}
}
