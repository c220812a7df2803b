namespace QuabeLio;

/// <summary>Closes the running instances before an installer replaces the program's files.</summary>
internal static class InstallerShutdownHelper
{
	/// <summary>
	/// How long each instance gets to save its profiles and exit.
	/// </summary>
	private const int ExitWaitMilliseconds = 15_000;

	/// <summary>
	/// Asks every other instance to close its main window, the same as the user closing it, so it
	/// saves on the way out, and waits a bounded time for each to exit.
	/// </summary>
	internal static void SignalRunningInstancesToClose()
	{
		foreach (var process in SingleInstanceStartup.OtherInstances())
		{
			using (process)
			{
				try
				{
					if (!process.CloseMainWindow())
					{
						Logger.Warn($"Instance pid {process.Id} has no main window to close.");
						continue;
					}

					Logger.Info(process.WaitForExit(ExitWaitMilliseconds)
						? $"Instance pid {process.Id} closed."
						: $"Instance pid {process.Id} did not exit within {ExitWaitMilliseconds / 1000} s.");
				}
				catch (Exception ex)
				{
					Logger.Warn($"Could not close instance pid {process.Id}.", ex);
				}
			}
		}
	}
}
