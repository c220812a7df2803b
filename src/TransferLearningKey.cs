using System.Text.Json.Serialization;

namespace QuabeLio;

/// <summary>A copy route and its workload, the unit that transfer learning keeps one entry for.</summary>
internal sealed record TransferLearningKey(
	string SourceRoot,
	string DestinationRoot,
	SyncMode Mode,
	StorageTuningClass StorageClass,
	CopyWorkloadClass WorkloadClass)
{
	/// <summary>
	/// The same for roots that differ only in case or trailing separators; computed, so it is not
	/// written to transfer-learning.json.
	/// </summary>
	[JsonIgnore]
	public string StableId => string.Join(
		'\u001F',
		NormalizeRoot(SourceRoot),
		NormalizeRoot(DestinationRoot),
		Mode,
		StorageClass,
		WorkloadClass);

	private static string NormalizeRoot(string root) => root.TrimEnd('\\', '/').ToUpperInvariant();
}
