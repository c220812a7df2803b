using System.Globalization;

namespace QuabeLio;

internal static class ByteFormatting
{
	/// <summary>
	/// Formats a byte count using 1024 divisions and units B / KB / MB / GB / TB.
	/// For values below 1 KB the numeric part is a whole number with thousands separators, never fractional.
	/// </summary>
	internal static string FormatDecimal1024(long bytes)
	{
		if (bytes < 0)
			bytes = 0;

		double v = bytes;
		var units = new[] { "B", "KB", "MB", "GB", "TB" };
		int i = 0;
		// Stops at TB, so larger values show as thousands of TB. Example: 1536 → "1.5 KB".
		while (v >= 1024 && i < units.Length - 1)
		{
			v /= 1024;
			i++;
		}

		// Under 1 KB the original integer is formatted, so "N0" adds group separators, e.g. "1,000
		// B".
		return i == 0
			? (bytes.ToString("N0", CultureInfo.CurrentCulture) + " B")
			: (v.ToString("0.##", CultureInfo.CurrentCulture) + " " + units[i]);
	}

	/// <summary>Formats a byte count using IEC 1024 divisions and KiB / MiB / GiB / TiB (e.g. network throughput).</summary>
	internal static string FormatBinaryIec(long bytes)
	{
		if (bytes < 1024)
			return $"{bytes} B";

		double v = bytes;
		var units = new[] { "KiB", "MiB", "GiB", "TiB" };
		int i = -1;
		while (i < units.Length - 1 && v >= 1024)
		{
			v /= 1024;
			i++;
		}

		// i is always at least 0 here because bytes ≥ 1024 runs the loop at least once. Example:
		// 1536 → "1.5KiB" with no space.
		return i >= 0 ? $"{v:F1}{units[i]}" : $"{bytes} B";
	}
}
