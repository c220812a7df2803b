namespace QuabeLio;

/// <summary>The kind of storage a copy route runs on, which sets how fast the copy throttle ramps.</summary>
internal enum StorageTuningClass
{
	LocalUnknown,
	Network,
	LocalLowSeekPenalty,
}

/// <summary>The shape of a copy workload by file size.</summary>
internal enum CopyWorkloadClass
{
	Mixed,
	TinyFiles,
	LargeSequential,
}

/// <summary>Copy concurrency chosen for one run, with the throttle bounds and a line for the run summary.</summary>
internal sealed record CopyTuning
{
	public int MaxConcurrentFileCopies { get; init; }

	/// <summary>Null lets the throttle derive its floor from the start value.</summary>
	public int? DynamicThrottleFloor { get; init; }

	/// <summary>Null lets the throttle derive its ceiling from the start value.</summary>
	public int? DynamicThrottleCeiling { get; init; }

	public CopyWorkloadClass WorkloadClass { get; init; }

	public StorageTuningClass StorageClass { get; init; }

	public string SummaryLine { get; init; } = string.Empty;
}
