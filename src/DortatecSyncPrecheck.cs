using System.IO;

namespace QuabeLio;

/// <summary>Preflight planning helpers — run on a background thread only (may <see cref="FileInfo"/> on large trees).</summary>
internal static class DortatecSyncPrecheck
{
    /// <summary>
    /// Walks the source using the same exclusion rules as the live scan and reports every regular
    /// file that is larger than the largest file the destination volume can hold (for example FAT32).
    /// Passes when the destination limit is unknown.
    /// </summary>
    internal static PrecheckResult VerifySourceAgainstDestinationQuota(
        string sourceRootNormalized,
        string destinationRootNormalized,
        IReadOnlyList<string> excludePatterns,
        bool excludeTempNamedFolders,
        IReadOnlyList<string> allowlistPatterns = null,
        bool allowlistEnabled = false,
        string reservedTrashSegment = "~TRASH~",
        string reservedManifestSegment = "~MANIFEST~")
    {
        // A null limit means the destination's maximum file size could not be determined, so the
        // check passes rather than block the copy.
        long? cap = DestinationVolumeLimits.TryGetDestinationMaxLogicalFileBytes(destinationRootNormalized);
        if (!cap.HasValue)
        {
            return PrecheckResult.Pass;
        }

        // Stays null until the first oversize file, so a clean tree allocates no list.
        List<string>? violations = null;
        foreach (string rel in DortatecSyncEngine.EnumerateRelativePathsOnly(
                     sourceRootNormalized,
                     excludePatterns,
                     excludeTempNamedFolders,
                     allowlistPatterns,
                     allowlistEnabled,
                     reservedTrashSegment,
                     reservedManifestSegment))
        {
            string full = Path.Combine(sourceRootNormalized, rel);
            long len;
            try
            {
                // Files that vanish or cannot be read between enumeration and this call are
                // skipped, not reported.
                len = new FileInfo(full).Length;
            }
            catch
            {
                continue;
            }

            // A file exactly at the limit still fits; only strictly larger files are violations.
            if (len <= cap.Value)
            {
                continue;
            }

            violations ??= new List<string>();
            violations.Add($"{rel} ({ByteFormatting.FormatBinaryIec(len)}) cannot exist on this destination (observed limit ≈ {ByteFormatting.FormatBinaryIec(cap.Value)} for filesystems like FAT32).");
        }

        // Every oversize file is collected before returning, so one result lists them all.
        return violations is not null
            ? new PrecheckResult(false, violations)
            : PrecheckResult.Pass;
    }

    internal sealed record PrecheckResult(bool Ok, IReadOnlyList<string> Reasons)
    {
        /// <summary>
        /// Shared instance for the passing case; its reasons list is always empty.
        /// </summary>
        internal static PrecheckResult Pass { get; } = new(true, Array.Empty<string>());
    }
}
