using System;
using System.Collections.Generic;

namespace QuabeLio;

/// <summary>
/// Outcome of one sync run; counters start at zero and are set by the caller, so a run that copies
/// or deletes nothing leaves them at zero.
/// </summary>
public sealed class SyncResult
{
    public int CopiedSourceToDestination { get; set; }
    public int CopiedDestinationToSource { get; set; }
    public int DeletedOnDestination { get; set; }
    public int DeletedFromSource { get; set; }
    /// <summary>Sum of file sizes for copies that completed.</summary>
    public long BytesCopiedSourceToDestination { get; set; }
    /// <summary>
    /// Sum of file sizes for destination-to-source copies that completed.
    /// </summary>
    public long BytesCopiedDestinationToSource { get; set; }
    /// <summary>Bytes freed from destination (orphan removal).</summary>
    public long BytesRemovedOnDestination { get; set; }
    /// <summary>Bytes freed from source (orphan removal when mirroring).</summary>
    public long BytesRemovedFromSource { get; set; }
    /// <summary>Optional pre-sync snapshot for the activity feed.</summary>
    public int? SourceSideFileCount { get; set; }
    /// <summary>
    /// Null means no snapshot was taken, which differs from zero files.
    /// </summary>
    public int? DestinationSideFileCount { get; set; }

    public TimeSpan Duration { get; set; }
    /// <summary>
    /// Get-only and created empty, so callers add errors rather than replace the list.
    /// </summary>
    public List<string> Errors { get; } = new();

    /// <summary>Sync cancelled before starting because the user was working on the active PC.</summary>
    public int SkippedDueToManualActiveSource { get; set; }

    /// <summary>
    /// The sync was stopped, but the transfers already in flight completed cleanly.
    /// </summary>
    public bool StoppedGracefullyAfterTransfer { get; set; }
}
