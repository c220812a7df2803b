using System.Text.Json.Serialization;

namespace QuabeLio;

/// <summary>Persisted under <c>storage/settings.json</c> — user-visible toggles only.</summary>
public sealed class AppSettingsData
{
	/// <summary>
	/// New objects start at 1 so Normalize runs every upgrade step; saved files keep their stored
	/// schema.
	/// </summary>
	public int Schema { get; set; } = 1;

	public UiThemePreference Theme { get; set; }

	/// <summary>Master switch for hardware-aware copy tuning; disabling forces conservative fixed defaults regardless of the advanced override fields.</summary>
	public bool TransferUseAutoTuning { get; set; } = true;

	/// <summary>When true and the concurrent-copy override is unset, <see cref="AdaptiveCopyThrottle"/> adjusts how many files copy in parallel.</summary>
	public bool TransferDynamicThrottleEnabled { get; set; } = true;
	/// <summary>Local transfer learning/apply layer enabled.</summary>
	public bool TransferLearningEnabled { get; set; } = true;
	/// <summary>Local transfer learning diagnostics verbosity for logs/CSV.</summary>
	public bool TransferLearningDiagnosticsEnabled { get; set; } = true;
	/// <summary>Max retained run samples per learning route.</summary>
	public int TransferLearningRetentionRuns { get; set; } = 200;
	public int TransferMaxConcurrentFiles { get; set; } = 8;
	public int TransferBufferSizeKb { get; set; } = 1024;
	public bool TransferBandwidthCapEnabled { get; set; }
	public double TransferBandwidthCapMibPerSecond { get; set; } = 25;
	/// <summary>Opt-in CPU pressure reducer for copy workers (normal thread priority when false).</summary>
	public bool CopyThreadLowPriorityEnabled { get; set; }

	public bool EncryptProfileExports { get; set; }

	/// <summary>Show confirmation before Mirror or Move (destructive) for the Manual tab.</summary>
	public bool ConfirmMirrorAndMoveManualSync { get; set; } = true;

	/// <summary>Show confirmation before Two-way sync for the Manual tab.</summary>
	public bool ConfirmTwoWayManualSync { get; set; } = true;

	/// <summary>Play a short system sound when a sync or batch finishes (success or completion with per-file errors).</summary>
	public bool PlaySoundOnSyncComplete { get; set; }

	/// <summary>When true, verbose mirror delete traces are also written to the log file (lifecycle messages always go to the in-app Log tab).</summary>
	public bool VerboseFileLogging { get; set; }

	/// <summary>Restore main window size, location, and maximized state on launch.</summary>
	public bool RememberWindowPlacement { get; set; } = true;

	/// <summary>Normal windowed size and position (device-independent pixels), updated while the window is not maximized.</summary>
	public double WindowWidth { get; set; }

	public double WindowHeight { get; set; }

	/// <summary>
	/// NaN means no saved position.
	/// </summary>
	public double WindowLeft { get; set; } = double.NaN;

	public double WindowTop { get; set; } = double.NaN;

	/// <summary><see cref="System.Windows.WindowState"/> name: Normal or Maximized.</summary>
	public string WindowPlacementState { get; set; } = "Normal";

	internal void Normalize()
	{
		// Each schema step runs once, in order, and bumps Schema so it is not applied again on
		// later loads.
		if (Schema < 2)
		{
			// Upgrading from schema 1 turns the throttle on only for users who had auto-tuning
			// enabled.
			if (TransferUseAutoTuning)
				TransferDynamicThrottleEnabled = true;
			Schema = 2;
		}

		if (Schema < 3)
		{
			TransferLearningEnabled = true;
			TransferLearningDiagnosticsEnabled = true;
			TransferLearningRetentionRuns = 200;
			Schema = 3;
		}

		TransferMaxConcurrentFiles = Math.Clamp(TransferMaxConcurrentFiles, 1, 32);
		TransferBufferSizeKb = Math.Clamp(TransferBufferSizeKb, 256, 4096);
		TransferBandwidthCapMibPerSecond = Math.Clamp(TransferBandwidthCapMibPerSecond, 0.25, 4096);
		TransferLearningRetentionRuns = Math.Clamp(TransferLearningRetentionRuns, 10, 1000);

		// Widths under 400 or NaN become 0, which marks the saved size as unusable; the same goes
		// for heights under 300.
		if (WindowWidth is < 400 or Double.NaN)
			WindowWidth = 0;
		if (WindowHeight is < 300 or Double.NaN)
			WindowHeight = 0;
	}

	/// <summary>
	/// Every property must be listed here; one that is left out resets to its default on each read
	/// of Current and on each save.
	/// </summary>
	internal AppSettingsData Clone() => new()
	{
		Schema = Schema,
		Theme = Theme,
		TransferUseAutoTuning = TransferUseAutoTuning,
		TransferDynamicThrottleEnabled = TransferDynamicThrottleEnabled,
		TransferLearningEnabled = TransferLearningEnabled,
		TransferLearningDiagnosticsEnabled = TransferLearningDiagnosticsEnabled,
		TransferLearningRetentionRuns = TransferLearningRetentionRuns,
		TransferMaxConcurrentFiles = TransferMaxConcurrentFiles,
		TransferBufferSizeKb = TransferBufferSizeKb,
		TransferBandwidthCapEnabled = TransferBandwidthCapEnabled,
		TransferBandwidthCapMibPerSecond = TransferBandwidthCapMibPerSecond,
		CopyThreadLowPriorityEnabled = CopyThreadLowPriorityEnabled,
		EncryptProfileExports = EncryptProfileExports,
		ConfirmMirrorAndMoveManualSync = ConfirmMirrorAndMoveManualSync,
		ConfirmTwoWayManualSync = ConfirmTwoWayManualSync,
		PlaySoundOnSyncComplete = PlaySoundOnSyncComplete,
		VerboseFileLogging = VerboseFileLogging,
		RememberWindowPlacement = RememberWindowPlacement,
		WindowWidth = WindowWidth,
		WindowHeight = WindowHeight,
		WindowLeft = WindowLeft,
		WindowTop = WindowTop,
		WindowPlacementState = WindowPlacementState,
	};
}
