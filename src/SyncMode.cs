namespace QuabeLio;

/// <summary>How a profile moves files; the order matches the editor's mode combo.</summary>
public enum SyncMode
{
	OneWayBackup,
	OneWayMirror,
	TwoWayMerge,
	OneWayMove,
}

/// <summary>What two-way merge does with the losing copy of a conflict; the values are the editor's combo tags 0 to 2.</summary>
public enum TwoWayConflictResolution
{
	Overwrite,
	MoveLoserToTrash,
	MoveLoserToTrashVersioned,
}

/// <summary>How folder watch treats files that are still changing; the values are the editor's combo tags 0 and 1.</summary>
public enum WatchPollingInactiveMode
{
	WaitUntilRequirementsMet,
	RunOnInactiveFiles,
}

/// <summary>The theme chosen in settings; <see cref="System"/> follows the Windows app theme.</summary>
public enum UiThemePreference
{
	System,
	Light,
	Dark,
}
