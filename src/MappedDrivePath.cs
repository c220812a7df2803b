using System;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;

namespace QuabeLio
{
    /// <summary>
    /// Helps when a folder cannot be reached through a mapped drive letter by retrying with the
    /// equivalent UNC path reported by the network provider.
    /// </summary>
    internal static class MappedDrivePath
    {
        /// <summary>
        /// Win32 result codes returned by WNetGetConnection: success, and ERROR_MORE_DATA when the
        /// buffer is too small and the needed size has been written back.
        /// </summary>
        private const int NoError = 0;
        private const int ErrorMoreData = 234;

        /// <summary>
        /// Unicode marshalling keeps non-ASCII share names intact; the buffer size is counted in
        /// characters, not bytes.
        /// </summary>
        [DllImport("mpr.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int WNetGetConnection(
            string localName,
            StringBuilder remoteName,
            ref int bufferSizeChars);

        /// <summary>
        /// If <paramref name="normalizedPath"/> already targets a live directory, returns it unchanged.
        /// When missing and the path uses a mapped drive letter, expands to the equivalent UNC path
        /// if the provider reports a connection and that UNC path exists.
        /// </summary>
        internal static string ResolveForDirectoryAccess(
            string normalizedPath,
            out string? logNoteIfSubstituted)
        {
            logNoteIfSubstituted = null;
            // An existing path is returned as is, so the provider is never queried for folders
            // that already open.
            if (Directory.Exists(normalizedPath))
                return normalizedPath;

            // Any failure to expand, or a UNC target that does not exist either, falls back to the
            // original path so the caller reports the original error.
            if (!TryExpandMappedDriveToUnc(normalizedPath, out string? unc) || unc == null ||
                !Directory.Exists(unc))
                return normalizedPath;

            // Only set when a substitution actually happened; callers can treat null as "path
            // unchanged".
            logNoteIfSubstituted = "Using UNC for mapped drive: " + normalizedPath + " → " + unc;
            return unc;
        }

        /// <summary>Extra help when a drive letter path still cannot be opened after UNC retry.</summary>
        internal static string MissingMappedDriveFolderHint(string normalizedPath)
        {
            // Only paths of the form "X:..." get the hint; UNC and relative paths get an empty
            // string so the caller can append the result unconditionally.
            if (normalizedPath.Length < 2 || normalizedPath[1] != ':' || !char.IsLetter(normalizedPath[0]))
                return string.Empty;
            return Environment.NewLine + Environment.NewLine +
                   "This path uses a drive letter (Z:). If the NAS is online but IronSync still cannot see it: " +
                   "mapped drives are often hidden from elevated processes — avoid \"Run as administrator\" for IronSync, " +
                   "re-map Z: in File Explorer, or change the profile to a UNC path (\\\\server\\share\\...).";
        }

        private static bool TryExpandMappedDriveToUnc(string fullNormalizedPath, out string? uncPath)
        {
            uncPath = null;
            // The provider call is Windows-only, so other platforms never attempt expansion.
            if (!OperatingSystem.IsWindows())
                return false;

            string? root = Path.GetPathRoot(fullNormalizedPath);
            // A root shorter than three characters ("Z:" with no separator, or a relative path) is
            // skipped, because the relative part below is cut at root.Length.
            if (string.IsNullOrEmpty(root) || root.Length < 3)
                return false;

            // The provider expects the device name without a trailing separator, e.g. "Z:".
            char d = char.ToUpperInvariant(fullNormalizedPath[0]);
            string localName = $"{d}:";

            // WNetGetConnection returns the UNC of the target (includes the share folder), not the full
            // drive-root path — e.g. Z: → \\NAS\Media\Scans. Do not combine that with Path.GetPathRoot(path) (Z:\).
            var rn = new StringBuilder(1024);
            int cap = rn.Capacity;
            int rc = WNetGetConnection(localName, rn, ref cap);
            // On ERROR_MORE_DATA the call has written the required length into cap, so one retry
            // with a buffer at least that large is enough.
            if (rc == ErrorMoreData)
            {
                rn = new StringBuilder(Math.Max(cap, 1024));
                cap = rn.Capacity;
                rc = WNetGetConnection(localName, rn, ref cap);
            }

            // Any other error, such as a local drive or a disconnected mapping, means there is no
            // UNC to offer.
            if (rc != NoError)
                return false;

            // Trailing separators are trimmed so the join below never produces a doubled
            // backslash.
            string uncTarget = rn.ToString().TrimEnd('\\');
            // Only a result starting with "\\" is accepted as a network path.
            if (string.IsNullOrEmpty(uncTarget) || !uncTarget.StartsWith("\\\\", StringComparison.Ordinal))
                return false;

            // e.g. fullNormalizedPath "Z:\sub\x" with root "Z:\" → rel "sub\x"; uncTarget "\\server\share".
            ReadOnlySpan<char> rel = fullNormalizedPath.AsSpan()[root.Length..].TrimStart('\\');
            string relStr = rel.ToString();
            // A drive-root path maps to the share itself; e.g. "Z:\" gives "\\server\share".
            uncPath = string.IsNullOrEmpty(relStr) ? uncTarget : uncTarget + "\\" + relStr;
            return true;
        }
    }
}
