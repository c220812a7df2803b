using System.IO;
using System.IO.Enumeration;

namespace QuabeLio;

/// <summary>The sync's scan of a source tree.</summary>
internal static class DortatecSyncEngine
{
    /// <summary>
    /// Lazily yields the path, relative to <paramref name="sourceRoot"/>, of each file that the
    /// sync would consider. Files and folders whose names match an exclude pattern are skipped, and
    /// so are temp-named folders when asked, the sync's own trash and manifest folders, files that
    /// match no allowlist pattern while the allowlist is on, and folders that cannot be read. Links
    /// to directories are not followed.
    /// </summary>
    internal static IEnumerable<string> EnumerateRelativePathsOnly(
        string sourceRoot,
        IReadOnlyList<string> excludePatterns,
        bool excludeTempNamedFolders,
        IReadOnlyList<string>? allowlistPatterns,
        bool allowlistEnabled,
        string reservedTrashSegment,
        string reservedManifestSegment)
    {
        var allowlist = (allowlistPatterns ?? Array.Empty<string>()).Select(ToAllowlistPattern).ToList();
        var pending = new Stack<DirectoryInfo>();
        pending.Push(new DirectoryInfo(sourceRoot));
        while (pending.Count > 0)
        {
            FileSystemInfo[] entries;
            try
            {
                entries = pending.Pop().GetFileSystemInfos();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                continue;
            }

            foreach (FileSystemInfo entry in entries)
            {
                if (MatchesAny(entry.Name, excludePatterns))
                {
                    continue;
                }

                if (entry is DirectoryInfo folder)
                {
                    bool skipped = folder.Attributes.HasFlag(FileAttributes.ReparsePoint)
                        || (excludeTempNamedFolders && IsNamed(folder, "temp", "tmp"))
                        || IsNamed(folder, reservedTrashSegment, reservedManifestSegment);
                    if (!skipped)
                    {
                        pending.Push(folder);
                    }
                }
                else if (!allowlistEnabled || MatchesAny(entry.Name, allowlist))
                {
                    yield return Path.GetRelativePath(sourceRoot, entry.FullName);
                }
            }
        }
    }

    /// <summary>
    /// Wildcards * and ?, without regard to case.
    /// </summary>
    private static bool MatchesAny(string name, IReadOnlyList<string> patterns) =>
        patterns.Any(p => FileSystemName.MatchesSimpleExpression(p, name, ignoreCase: true));

    private static bool IsNamed(DirectoryInfo folder, string first, string second) =>
        folder.Name.Equals(first, StringComparison.OrdinalIgnoreCase)
        || folder.Name.Equals(second, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A bare extension such as "jpg" or ".jpg" stands for "*.jpg"; other patterns stay as written.
    /// </summary>
    private static string ToAllowlistPattern(string pattern)
    {
        if (pattern.IndexOfAny(new[] { '*', '?' }) >= 0)
        {
            return pattern;
        }

        if (pattern.StartsWith('.'))
        {
            return "*" + pattern;
        }

        return pattern.Contains('.') ? pattern : "*." + pattern;
    }
}
