using System.IO;

namespace QuabeLio;

/// <summary>Largest file that a destination's volume can hold, for the destination pre-check.</summary>
internal static class DestinationVolumeLimits
{
    /// <summary>
    /// FAT32 stores a file's size in 32 bits, so a file is at most 4 GiB less one byte.
    /// </summary>
    private const long FatMaxFileBytes = 4_294_967_295;

    /// <summary>
    /// The limit of the mounted volume whose root is the longest prefix of the full destination
    /// path, or null when that volume is not known to be limited.
    /// </summary>
    internal static long? TryGetDestinationMaxLogicalFileBytes(string destinationRoot)
    {
        try
        {
            string full = Path.GetFullPath(destinationRoot);
            DriveInfo? volume = null;
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                string root = drive.RootDirectory.FullName;
                if (IsSameOrBelow(full, root) &&
                    (volume is null || root.Length > volume.RootDirectory.FullName.Length))
                {
                    volume = drive;
                }
            }

            return volume?.DriveFormat.ToUpperInvariant() switch
            {
                "FAT32" or "FAT" or "VFAT" or "MSDOS" => FatMaxFileBytes,
                _ => null,
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // A volume that is not ready or cannot be read counts as unknown, which lets the copy go on.
            return null;
        }
    }

    /// <summary>
    /// Compares whole path segments, so the root "/mnt/usb" does not hold "/mnt/usb2".
    /// </summary>
    private static bool IsSameOrBelow(string path, string root)
    {
        if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return path.Length == root.Length
            || Path.EndsInDirectorySeparator(root)
            || path[root.Length] == Path.DirectorySeparatorChar
            || path[root.Length] == Path.AltDirectorySeparatorChar;
    }
}
