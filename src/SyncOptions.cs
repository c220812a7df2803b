namespace QuabeLio;

/// <summary>Severity of a progress line reported during a sync.</summary>
internal enum LogLevel
{
	Info,
}

/// <summary>Options of one sync run.</summary>
internal sealed class SyncOptions
{
	public bool TransferLearningEnabled { get; set; }

	public bool TransferDynamicThrottleEnabled { get; set; }

	/// <summary>Null means the user did not pin the number of parallel file copies.</summary>
	public int? MaxConcurrentFileCopies { get; set; }

	/// <summary>Null means the user did not pin the copy buffer size.</summary>
	public int? CopyBufferSizeBytes { get; set; }

	public IProgress<(string, LogLevel)>? Progress { get; set; }
}
